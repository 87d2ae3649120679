namespace Calvavio.ErcLogics
{
    using System;
    using ErcBasics.Config;
    using ErcBasics.Types;
    using Logging;

    /// <summary>
    /// Provides runtime data about the dependency/task to which it points.
    /// </summary>
    internal class TaskDependency
    {
        #region Fields

        /// <summary>
        /// The task (if any) to which the dependency belongs (may be null).
        /// </summary>
        private readonly string _taskId;

        /// <summary>
        /// The dependency configuration.
        /// </summary>
        private readonly CfgDependency _configuration;

        /// <summary>
        /// Whether the dependency was applicable when its route was last committed.
        /// </summary>
        private bool? _committedApplicability;

        #endregion Fields

        #region Internal Properties

        /// <summary>
        /// Gets a value indicating whether the dependency is currently applicable.
        /// </summary>
        /// <remarks>
        /// Once the dependency has been committed, this is the state captured at the moment
        /// of the commit; otherwise it is evaluated live.
        /// </remarks>
        internal bool IsApplicable
        {
            get => this._committedApplicability ?? GameController.Instance.IsDependencyApplicable(this._configuration);
        }

        /// <summary>
        /// Commits the dependency's current applicability.
        /// </summary>
        /// <returns>True if the dependency was not already committed; otherwise false.</returns>
        internal bool Commit()
        {
            if (this._committedApplicability != null)
            {
                return false;
            }

            this._committedApplicability = GameController.Instance.IsDependencyApplicable(this._configuration);
            return true;
        }


        /// <summary>
        /// Clears the committed state so the next evaluation is done afresh.
        /// </summary>
        internal void ResetRoute()
        {
            this._committedApplicability = null;
        }

        internal string TaskId
        {
            get => this._taskId;
        }


        #endregion Internal Properties

        private DependencyType? _dependencyType;
        internal DependencyType DependencyType
        {
            get
            {
                try
                {
                    if (this._dependencyType == null)
                    {
                        var task = LogicComponentManager.Instance.GetTask(this._taskId);
                        if (task.ManualCompletion || task.HasSolvedConditions || task.UseCustomScript || task.PresentationType == PresentationType.Process)
                        {
                            this._dependencyType = DependencyType.Standard;
                        }
                        else
                        {
                            this._dependencyType = DependencyType.Implicit;
                        }
                    }
                    return (DependencyType)this._dependencyType;
                }
                catch (Exception)
                {
                    TraceLog.Error($"Error locating task {this._taskId}");
                }
                return DependencyType.Implicit;
            }
        }

        internal TaskDependency(CfgDependency configuration)
        {
            this._configuration = configuration;
            this._taskId = configuration.ReferenceId;
        }
    }
}
