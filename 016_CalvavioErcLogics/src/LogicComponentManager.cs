/*
 * Holds one shared registry of logic components built from configuration, plus a narrower set of
 * "tasks" that leaves out task groups and operational switches. Tasks form a dependency graph, and
 * route methods use it to decide which tasks can still be reached from a root or from a chosen
 * start task. UpdateTaskReadyStates turns unready or resettable components into conditions and
 * pushes them to clients only when that list changes. Start must run before the task queries and
 * route searches, and Stop disposes every component and publishes an empty condition list. The
 * group-state helper reads component task states through lookups supplied here.
 */
using Calvavio.Logging;
using Calvavio.ErcBasics.Config;
using Calvavio.ErcBasics.Dtos;
using Calvavio.ErcBasics.Types;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Calvavio.ErcLogics
{
    public class LogicComponentManager
    {
        #region Members
        /// <summary>
        /// Every component by id, including groups and switches; filled by Start and emptied by
        /// Stop.
        /// </summary>
        private readonly Dictionary<string, LogicComponent> _logicComponents = new Dictionary<string, LogicComponent>();
        /// <summary>
        /// Null until the first Start and an empty dictionary after Stop; route checks that test
        /// for null count every component as on route before Start.
        /// </summary>
        private Dictionary<string, LogicComponent> _tasks;
        /// <summary>
        /// The last published conditions, kept so that an unchanged recomputation sends no
        /// notification.
        /// </summary>
        private readonly List<DtoUnreadyCondition> _unreadyConditions = new List<DtoUnreadyCondition>();
        /// <summary>
        /// When set, a route search succeeds on reaching this task, and tasks without dependencies
        /// stop counting as roots.
        /// </summary>
        private string _startFromTaskId;
        /// <summary>
        /// Null before Start and after Stop, so the group methods then do nothing or return an
        /// empty array.
        /// </summary>
        private PresentationGroupStates _groupStates;
        #endregion

        /// <summary>
        /// Created on the first read of Instance; the private constructor keeps other code from
        /// making more.
        /// </summary>
        private static LogicComponentManager _instance;
        private LogicComponentManager() { }

        /// <summary>
        /// Records the activation of a component for the activation order of its presentation group.
        /// </summary>
        internal void ObserveGroupActivation(string id)
        {
            // The lookup gives null for an id with no component, so the group state is not handed
            // a missing entry.
            _groupStates?.Observe(id, componentId => _logicComponents.TryGetValue(componentId, out var component) ? component.TaskState : null);
        }

        internal DtoPresentationGroupState[] GetGroupStates()
        {
            return _groupStates?.Snapshot(id => _logicComponents.TryGetValue(id, out var component) ? component.TaskState : null)
                ?? [];
        }

        internal static LogicComponentManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new LogicComponentManager();
                }
                return _instance;
            }
        }

        /// <summary>
        /// Reflects the result of the last UpdateTaskReadyStates call, not the live component
        /// states.
        /// </summary>
        public bool AnyUnreadyTasks
        {
            get
            {
                return _unreadyConditions.Count > 0;
            }
        }

        #region Init Start/Stop
        internal void Start(LogicConfiguration logicConfiguration)
        {
            TraceLog.Info("Start LogicComponentManager");

            // Start does not clear the registry, so it expects an empty one, as after construction
            // or Stop; a repeated id throws after the components before it were added.
            var logicComponents = logicConfiguration.LogicComponents.Select(lc => new LogicComponent(lc)).ToList();
            foreach (var component in logicComponents)
            {
                if (!_logicComponents.TryAdd(component.Id, component))
                {
                    throw new Exception("Duplicate LogicComponent in config. LogicComponent: " + component.Id);
                }
            }

            // Ids are already known to be unique here, so ToDictionary cannot fail on a duplicate
            // key.
            _tasks = logicComponents
                .Where(component => component.PresentationType != PresentationType.TaskGroup
                    && component.PresentationType != PresentationType.OperationalSwitch)
                .ToDictionary(task => task.Id);

            _groupStates = new PresentationGroupStates(logicConfiguration);
            _unreadyConditions.Clear();
            _startFromTaskId = null;
        }

        internal void Stop()
        {
            TraceLog.Info("Stop LogicComponentManager");

            foreach (var logicComponent in _logicComponents.Values)
            {
                logicComponent.Dispose();
            }

            _groupStates = null;
            _logicComponents.Clear();
            // An empty dictionary rather than null keeps route checks treating every component as
            // off the task graph after a stop.
            _tasks = new Dictionary<string, LogicComponent>();
            _unreadyConditions.Clear();

            // Publishes the now empty list so clients drop any condition they still show.
            NotifyUnreadyStates(null);
        }
        #endregion

        public void UpdateTaskReadyStates()
        {
            var newConditions = new List<DtoUnreadyCondition>();

            // A missing setting named "Player Count" gives the id "GameSettings.PlayerCount" and
            // the title "Player Count must be set".
            newConditions.AddRange(
                    GameController.Instance.MissingGameSettings().Select(name => new DtoUnreadyCondition()
                    {
                        Id = "GameSettings." + name.Replace(" ", ""),
                        Title = name + " must be set",
                        PresentationType = PresentationType.EditableDialog,
                    })
             );
            foreach (var component in _logicComponents.Values)
            {
                // The state is refreshed first so the checks below read the current value.
                component.UpdateTaskReadyState();

                // While component tests are allowed, an active or completed component that
                // supports test start is listed so it can be reset.
                var isTestTask = GameController.Instance switch
                {
                    { CanStartComponentTest: true } when component.SupportsTestStart =>
                        component.TaskState is TaskState.Active or TaskState.Completed,
                    _ =>
                        false
                };

                // Unready components on a branch the route can no longer reach are left out.
                if ((component.TaskState == TaskState.Unready || isTestTask) && IsOnPlayableRoute(component))
                {
                    var unreadyCondition = new DtoUnreadyCondition()
                    {
                        Id = component.Id,
                        Title = component.Title,
                        PresentationType = component.PresentationType,
                    };
                    if (isTestTask)
                    {
                        unreadyCondition.VisualTaskAction = ActionType.ResetTask;
                        unreadyCondition.ActionName = "Reset";
                    }

                    // These assignments come after the Reset action, so a switch or light shows
                    // its own action even when it is also a test task.
                    if (component.PresentationType == PresentationType.OperationalSwitch)
                    {
                        if (component.IsOn)
                        {
                            unreadyCondition.VisualTaskAction = ActionType.OsUnlock;
                            unreadyCondition.ActionName = "Unlock";
                        }
                        else
                        {
                            unreadyCondition.VisualTaskAction = ActionType.OsLock;
                            unreadyCondition.ActionName = "Lock";
                        }
                    }
                    if (component.PresentationType == PresentationType.Light)
                    {
                        if (component.IsOn)
                        {
                            unreadyCondition.VisualTaskAction = ActionType.OlOff;
                            unreadyCondition.ActionName = "Off";
                        }
                        else
                        {
                            unreadyCondition.VisualTaskAction = ActionType.OlOn;
                            unreadyCondition.ActionName = "On";
                        }
                    }

                    newConditions.Add(unreadyCondition);
                }
            }
            // The comparison is ordered and looks only at id, action and action name, so a changed
            // title alone sends nothing, while the same conditions in another order do notify.
            if (!_unreadyConditions.Select(uc => (uc.Id, uc.VisualTaskAction, uc.ActionName)).SequenceEqual(newConditions.Select(uc => (uc.Id, uc.VisualTaskAction, uc.ActionName))))
            {
                _unreadyConditions.Clear();
                _unreadyConditions.AddRange(newConditions);
                NotifyUnreadyStates();
            }
        }

        internal void NotifyUnreadyStates(string connectionId = null)
        {
            // The sort key joins the presentation type name with the runtime type name; LINQ
            // ordering is stable, so ties keep their build order.
            var res = (from lc in _unreadyConditions
                       orderby lc.PresentationType.ToString() + lc.GetType().Name
                       select lc).ToArray();
            LogicMaster.Instance.EventNotifier.NotifyUnreadyConditions(res, connectionId);
        }

        internal LogicComponent GetLogicComponent(string id)
        {
            // Gives null for an unknown id instead of throwing.
            if (_logicComponents.TryGetValue(id, out var value))
            {
                return value;
            }
            return null;
        }

        internal IEnumerable<LogicComponent> GetLogicComponentsByTaskName(string taskName, PresentationType presentationType)
        {
            // The query is lazy, so it is evaluated against the registry as it stands when
            // enumerated; titles must match exactly.
            return _logicComponents.Values.Where(x => x.Title == taskName && x.PresentationType == presentationType);
        }

        internal LogicComponent[] GetAllLogicComponents()
        {
            return _logicComponents.Values.ToArray();
        }

        internal LogicComponent GetTask(string id)
        {
            // Needs Start to have run, since the dictionary is null before it.
            if (_tasks.TryGetValue(id, out var value))
            {
                return value;
            }
            return null;
        }

        internal LogicComponent[] GetAllTasks()
        {
            return _tasks.Values.ToArray();
        }

        internal bool IsOnPlayableRoute(LogicComponent task)
        {
            // Active or completed tasks and components outside the task graph are always on route;
            // only the rest need a path search.
            return task.TaskState is TaskState.Active or TaskState.Completed
                || _tasks == null
                || !_tasks.ContainsKey(task.Id)
                || HasApplicablePath(task);
        }

        internal void NotifyPlayableRoute()
        {
            if (_tasks == null)
            {
                return;
            }

            foreach (var task in _tasks.Values)
            {
                task.NotifyTaskState();
            }
        }

        internal void ResetRouteChoices()
        {
            _startFromTaskId = null;
            if (_tasks == null)
            {
                return;
            }

            // Clears the route choice on every dependency of every task.
            foreach (var dependency in _tasks.Values.SelectMany(task => task.TaskDependencies))
            {
                dependency.ResetRoute();
            }
        }

        internal void PrepareForGameStart(LogicComponent startTask)
        {
            ResetRouteChoices();
            // "RoomStart" counts as no start task, so tasks without dependencies stay roots.
            _startFromTaskId = startTask?.Id == "RoomStart"
                ? null
                : startTask?.Id;

            foreach (var logicComponent in _logicComponents.Values)
            {
                logicComponent.PrepareForGameStart();
            }
            // Runs after every component is prepared, so each task reports its state under the new
            // route.
            NotifyPlayableRoute();
        }

        /// <summary>
        /// Returns false for non-tasks; otherwise reports whether any Commit changed a dependency.
        /// </summary>
        internal bool CommitIncomingPaths(LogicComponent task)
        {
            if (_tasks == null || !_tasks.ContainsKey(task.Id))
            {
                return false;
            }

            var changed = false;
            var visited = new HashSet<string>();

            // Walks upward through applicable dependencies whose parent is reachable; for each
            // such parent it commits every dependency in the graph that points to it, then
            // continues from that parent.
            void CommitParents(LogicComponent child)
            {
                // Stops repeat work when parents are shared or the graph loops.
                if (!visited.Add(child.Id))
                {
                    return;
                }

                foreach (var dependency in child.TaskDependencies.Where(dependency => dependency.IsApplicable))
                {
                    if (_tasks.TryGetValue(dependency.TaskId, out var parent) && HasApplicablePath(parent))
                    {
                        foreach (var parentDependency in _tasks.Values.SelectMany(node => node.TaskDependencies).Where(dependency => dependency.TaskId == parent.Id))
                        {
                            changed |= parentDependency.Commit();
                        }

                        CommitParents(parent);
                    }
                }
            }

            CommitParents(task);
            return changed;
        }

        internal bool HasApplicablePath(LogicComponent task)
        {
            return HasApplicablePath(task, new HashSet<string>());
        }

        private bool HasApplicablePath(LogicComponent task, HashSet<string> visiting)
        {
            // The start task counts as reachable even if its own dependencies are not.
            if (_startFromTaskId != null && task.Id == _startFromTaskId)
            {
                return true;
            }

            // The set holds only the current search path, so a cycle fails that branch alone.
            if (!visiting.Add(task.Id))
            {
                return false;
            }

            try
            {
                // Because && binds tighter than ||, a task with no dependencies is a root only
                // when no start task is set.
                return _startFromTaskId == null && task.TaskDependencies.Length == 0
                    || task.TaskDependencies.Any(dependency => dependency.IsApplicable && _tasks.TryGetValue(dependency.TaskId, out var parent) && HasApplicablePath(parent, visiting));
            }
            finally
            {
                // Removing the id on the way out lets a node shared by two branches, as in A to B
                // to D and A to C to D, be searched again from the second branch.
                visiting.Remove(task.Id);
            }
        }

        internal LogicComponent[] GetHardRelatedParentTasks(LogicComponent childTask)
        {
            var parentTasks = new List<LogicComponent>();
            if (childTask.TaskDependencies != null)
            {
                // Parents that are not reachable are skipped without a log entry.
                foreach (var td in childTask.TaskDependencies.Where(td => td.IsApplicable))
                {
                    if (_tasks.TryGetValue(td.TaskId, out var parent))
                    {
                        if (HasApplicablePath(parent))
                        {
                            // A Standard dependency yields its parent; any other type passes
                            // through to that parent's own hard parents, so C depending implicitly
                            // on B, which depends standard on A, yields A.
                            if (td.DependencyType == DependencyType.Standard)
                            {
                                parentTasks.Add(parent);
                            }
                            else
                            {
                                parentTasks.AddRange(GetHardRelatedParentTasks(parent));
                            }
                        }
                    }
                    else
                    {
                        // A dependency on an unknown task is logged and ignored rather than
                        // thrown.
                        TraceLog.Error(string.Format("GetHardRelatedParentTasks {0} relates to parent {1}, but parent is not found", childTask.Id, td.TaskId));
                    }
                }
            }

            return parentTasks.ToArray();
        }

        internal LogicComponent[] GetSoftRelatedParentTasks(LogicComponent childTask)
        {
            // Keeps only applicable Implicit dependencies whose parent exists and is reachable;
            // null dependencies give an empty array.
            var parentTasks = childTask.TaskDependencies?
                .Where(td => td.IsApplicable
                    && td.DependencyType == DependencyType.Implicit).Select(td => _tasks.GetValueOrDefault(td.TaskId))
                .Where(parent => parent != null && HasApplicablePath(parent)) ?? [];
            return parentTasks.ToArray();
        }

        internal void OnEvent(string objectId)
        {
            // Every component is checked, groups and switches included, but only active ones
            // receive the event.
            foreach (var task in _logicComponents.Values)
            {
                if (task.TaskState == TaskState.Active)
                {
                    task.OnEvent(objectId);
                }
            }
        }
    }

    /// <summary>
    /// An exception type that carries only a message.
    /// </summary>
    class LogicException : Exception
    {
        public LogicException(string message) : base(message) { }
    }
}
