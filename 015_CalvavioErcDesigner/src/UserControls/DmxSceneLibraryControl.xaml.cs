/*
 * Lists the current room's DMX scenes and the lights of the selected scene, edits them through
 * modal dialogs, and drives live previews on the test setup. Row clicks go through
 * PreviewRow_MouseUp to PreviewScene or PreviewLight, which queue one cancellable request per
 * light in _previews. Each request yields to the dispatcher, checks again that preview is still
 * allowed, then calls the injected apply delegate. StopPreviews cancels all of them when the scene
 * selection changes, the workspace goes inactive or the test setup stops being ready. Edit
 * handlers test CanEdit first and test the room and selection again after a dialog closes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Calvavio.ErcDesigner.DataModels;
using Calvavio.ErcDesigner.EditorDialogs;
using Calvavio.ErcDesigner.Helpers;
using Calvavio.ErcDesigner.Services;
using Calvavio.ErcDesigner.ViewModels;
using Serilog;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;

namespace Calvavio.ErcDesigner.UserControls
{
    /// <summary>
    /// DMX scene definitions for the current room.
    /// </summary>
    public partial class DmxSceneLibraryControl : UserControl
    {
        /// <summary>
        /// Bound two-way to lightsGrid.SelectedItem in the XAML, so DeleteLight_Click reads the
        /// light grid's selection through this property.
        /// </summary>
        public static readonly DependencyProperty SelectedLightProperty = DependencyProperty.Register(
            nameof(SelectedLight),
            typeof(DmxSceneLightModel),
            typeof(DmxSceneLibraryControl));

        /// <summary>
        /// Called with the light, true for a single-light click or false for a whole-scene preview,
        /// and the request's token.
        /// </summary>
        private readonly Func<DmxSceneLightModel, bool, CancellationToken, Task> _applyPreview;
        /// <summary>
        /// At most one running request per light; ApplyPreviewAsync removes its own entry only if
        /// no newer request has replaced it.
        /// </summary>
        private readonly Dictionary<DmxSceneLightModel, CancellationTokenSource> _previews = new Dictionary<DmxSceneLightModel, CancellationTokenSource>();
        /// <summary>
        /// Starts false, so nothing is previewed until SetWorkspaceActive(true) is called.
        /// </summary>
        private bool _workspaceActive;

        public DmxSceneLightModel SelectedLight
        {
            get { return (DmxSceneLightModel)GetValue(SelectedLightProperty); }
            set { SetValue(SelectedLightProperty, value); }
        }

        public DmxSceneLibraryControl()
            : this(DmxScenePreview.ApplyAsync)
        {
        }

        internal DmxSceneLibraryControl(
            Func<DmxSceneLightModel, bool, CancellationToken, Task> applyPreview)
        {
            _applyPreview = applyPreview;
            InitializeComponent();
            // Weak subscription to the static connection model, filtered to
            // TestSetupReadyForPreview, so the static source does not keep this control alive.
            System.ComponentModel.PropertyChangedEventManager.AddHandler(
                RoomDirector.ConnectionModel,
                PreviewReadinessChanged,
                "TestSetupReadyForPreview");
        }

        private RoomDirector? Director => DataContext as RoomDirector;

        private DmxSceneModel? Scene => scenesGrid?.SelectedItem as DmxSceneModel;

        /// <summary>
        /// When this is true Director is non-null, which the edit handlers rely on when they use
        /// Director without a null check.
        /// </summary>
        private bool CanEdit =>
            (Director?.CurrentRoom != null) && Director.ResourceEditEnabled && Director.ProjectContentEditingEnabled;

        /// <summary>
        /// A true result also guarantees Scene is non-null, which backs the null-forgiving Scene!
        /// uses below.
        /// </summary>
        private bool CanPreview =>
            _workspaceActive
            && RoomDirector.ConnectionModel.TestSetupReadyForPreview
            && (Scene is not null);

        internal void SetWorkspaceActive(bool active)
        {
            _workspaceActive = active;
            if (!active)
                StopPreviews();
        }

        private void PreviewReadinessChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Losing readiness cancels running previews; regaining it starts nothing until the
            // user clicks again.
            if (!CanPreview)
                StopPreviews();
        }

        private void PreviewRow_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // Walks up from the clicked element to its GridViewRow, stopping at the grid.
            // Non-visual elements such as text runs have only a logical parent, so the walk
            // switches helpers. Clicks on headers or empty space find no row and do nothing.
            DependencyObject? origin = e.OriginalSource as DependencyObject;
            while (origin != null && origin != sender && origin is not GridViewRow)
                origin = origin is System.Windows.Media.Visual
                    ? System.Windows.Media.VisualTreeHelper.GetParent(origin)
                    : LogicalTreeHelper.GetParent(origin);

            if (origin is not GridViewRow row)
                return;

            if (sender == scenesGrid
                && row.Item is DmxSceneModel scene)
            {
                PreviewScene(scene);
            }
            else if (sender == lightsGrid
                && row.Item is DmxSceneLightModel light)
            {
                PreviewLight(light);
            }
        }

        internal void PreviewScene(DmxSceneModel scene)
        {
            // Only the currently selected scene is previewed.
            if (!CanPreview || Scene != scene)
                return;

            // A scene preview replaces all running previews and sends scene values (false) for
            // every assigned light; lights without an assignment are skipped.
            StopPreviews();
            foreach (DmxSceneLightModel light in scene.Lights)
            {
                if (light.HasAssignment)
                    QueuePreview(light, false);
            }
        }

        private void StopPreviews()
        {
            // Snapshot and clear before cancelling, so the loop never enumerates _previews while
            // it is being changed, and later finally blocks find no entry to remove.
            CancellationTokenSource[] requests = _previews.Values.ToArray();
            _previews.Clear();
            foreach (CancellationTokenSource request in requests)
                request.Cancel();
        }

        internal void PreviewLight(DmxSceneLightModel light)
        {
            if (!CanPreview || !Scene!.Lights.Contains(light))
                return;

            QueuePreview(light, true);
        }

        private void QueuePreview(DmxSceneLightModel light, bool useTestValue)
        {
            // Cancelling the earlier request first also frees the key, so Add below never meets a
            // duplicate.
            StopPreviewLight(light);
            var request = new CancellationTokenSource();
            _previews.Add(light, request);
            // Fire-and-forget; ApplyPreviewAsync catches and logs its own failures.
            _ = ApplyPreviewAsync(light, useTestValue, request);
        }

        internal void StopPreviewLight(DmxSceneLightModel light)
        {
            if (_previews.Remove(light, out CancellationTokenSource? request))
                request.Cancel();
        }

        private async Task ApplyPreviewAsync(
            DmxSceneLightModel light,
            bool useTestValue,
            CancellationTokenSource request)
        {
            try
            {
                // Background priority lets pending input and selection changes run first, so a
                // quick reselect can cancel this request before anything is sent; the conditions
                // are then checked again.
                await System.Windows.Threading.Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.Background);
                if (!request.IsCancellationRequested
                    && CanPreview
                    && Scene!.Lights.Contains(light))
                {
                    await _applyPreview(light, useTestValue, request.Token);
                }
            }
            catch (OperationCanceledException) when (request.IsCancellationRequested)
            {
            }
            catch (Exception ex)
            {
                // Any other failure, including a cancellation this request did not ask for, is
                // logged and goes no further.
                Log.Warning(ex, "Could not preview DMX scene light {ObjectId}", light.ObjectId);
            }
            finally
            {
                // Checks identity so that a request superseded by QueuePreview leaves the newer
                // entry in place; this request is disposed in every case.
                if (_previews.GetValueOrDefault(light) == request)
                    _previews.Remove(light);
                request.Dispose();
            }
        }

        internal void RefreshTargets()
        {
            if (Scene == null || Director == null)
                return;

            // Case-insensitive lookup of scene-capable lights by Id; ToDictionary throws if two
            // such lights have Ids that differ only in case.
            Dictionary<string, LightModel> lights = Director.LightViewModel.ItemCollection
                .Where(DmxSceneLightModel.IsSceneLight)
                .ToDictionary(light => light.Id, StringComparer.OrdinalIgnoreCase);
            // Entries with no matching light, or a null ObjectId looked up as an empty key, are
            // resolved with null.
            foreach (DmxSceneLightModel entry in Scene.Lights)
                entry.Resolve(lights.GetValueOrDefault(entry.ObjectId ?? string.Empty));
        }

        private void Scene_SelectionChanged(object sender, SelectionChangeEventArgs e)
        {
            // Previews of the old scene stop before the new scene's lights are resolved.
            StopPreviews();
            RefreshTargets();
        }

        private void NewScene_Click(object sender, RoutedEventArgs e)
        {
            if (CanEdit)
                CreateScene(null);
        }

        private void DuplicateScene_Click(object sender, RoutedEventArgs e)
        {
            if (!CanEdit)
                return;
            if (Scene is DmxSceneModel scene)
                CreateScene(scene);
        }

        /// <summary>
        /// With a null source an empty scene is created under an empty suggested name; otherwise
        /// the source is duplicated under a suggested name. The room and library are captured first
        /// so the callback can detect that the library changed while the dialog was open.
        /// </summary>
        private void CreateScene(DmxSceneModel? source)
        {
            RoomModel? room = Director.CurrentRoom;
            DmxSceneLibraryViewModel library = Director.DmxSceneLibrary;
            string title = source == null ? "New Scene" : "Duplicate Scene";
            string suggestion = source == null ? "" : library.SuggestDuplicateName(source);
            var dialog = new RoomOrganizationNameDialog(title, suggestion, name =>
            {
                if (!CanEdit
                    || Director.CurrentRoom != room
                    || (source != null && !library.Scenes.Contains(source)))
                    throw new InvalidOperationException("The scene library has changed.");
                // The new scene becomes the selection, which loads its lights into the light grid.
                scenesGrid.SelectedItem = library.Add(name, source);
            })
            {
                // Falls back to the main window when the control is not hosted in a window.
                Owner = Window.GetWindow(this) ?? Application.Current?.MainWindow
            };
            dialog.ShowDialog();
        }

        private void DeleteScene_Click(object sender, RoutedEventArgs e)
        {
            if (!CanEdit || Scene is not DmxSceneModel scene)
                return;
            // Effect-sequence references are checked by scene.Reference and hint references by
            // scene.SceneKey.
            if (Director.LogicComponentViewModel.ReferencesDmxScene(scene.Reference)
                || Director.HintViewModel.ReferencesScene(scene.SceneKey))
            {
                RadMessageBox.Show("This scene is used in an effect sequence or hint. "
                    + "Remove those references before deleting it.");
                return;
            }

            if (RadMessageBox.Show("Delete DMX scene '" + scene.Name + "'?",
                MessageBoxButton.OKCancel) == MessageBoxResult.OK)
            {
                Director.DmxSceneLibrary.Scenes.Remove(scene);
            }
        }

        private void RenameScene_Click(object sender, RoutedEventArgs e)
        {
            if (!CanEdit || Scene is not DmxSceneModel scene)
                return;

            var dialog = new RoomOrganizationNameDialog("Rename Scene", scene.Name, name =>
            {
                // Refuses the rename if edit rights were lost or another scene was selected while
                // the dialog was open.
                if (!CanEdit || Scene != scene)
                    throw new InvalidOperationException("The selected scene has changed.");
                Director.DmxSceneLibrary.Rename(scene, name);
            })
            {
                Owner = Window.GetWindow(this) ?? Application.Current?.MainWindow
            };
            dialog.ShowDialog();
        }

        private void NewLight_Click(object sender, RoutedEventArgs e)
        {
            if (!CanEdit || Scene is not DmxSceneModel scene)
                return;

            RoomModel? room = Director.CurrentRoom;
            // Only scene-capable lights not already in the scene are offered; for example, if the
            // scene holds "L1", a room light with Id "l1" is excluded.
            HashSet<string> existing = scene.Lights.Select(entry => entry.ObjectId)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            LightModel[] choices = Director.LightViewModel.ItemCollection
                .Where(light => DmxSceneLightModel.IsSceneLight(light) && !existing.Contains(light.Id))
                .ToArray();
            if (choices.Length == 0)
            {
                RadMessageBox.Show("There are no additional DMX light objects available for this scene.");
                return;
            }

            string groupPath = string.IsNullOrEmpty(scene.GroupName) ? "(General)" : scene.GroupName;
            var dialog = new AddDmxSceneLightDialog(choices, scene.Group, groupPath)
            {
                Owner = Window.GetWindow(this) ?? Application.Current?.MainWindow
            };
            // Stops if the dialog was cancelled or the rights, room or selected scene changed
            // while it was open.
            if (dialog.ShowDialog() != true
                || !CanEdit
                || Director.CurrentRoom != room
                || Scene != scene)
            {
                return;
            }

            // Rebuilt because the scene's lights may have changed during the dialog. existing.Add
            // both tests and records each Id, so a light chosen twice is added once, and lights no
            // longer in the room are skipped.
            existing = scene.Lights.Select(entry => entry.ObjectId)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            DmxSceneLightModel? firstAdded = null;
            foreach (LightModel light in dialog.SelectedLights)
            {
                if (!Director.LightViewModel.ItemCollection.Contains(light)
                    || !DmxSceneLightModel.IsSceneLight(light)
                    || !existing.Add(light.Id))
                {
                    continue;
                }

                // New entries start without a scene value and are resolved right away, without
                // waiting for RefreshTargets.
                var entry = new DmxSceneLightModel(new Calvavio.ErcBasics.Config.CfgDmxSceneLight
                {
                    ObjectId = light.Id,
                    HasSceneValue = false
                });
                entry.Resolve(light);
                scene.Lights.Add(entry);
                firstAdded ??= entry;
            }

            // Selecting the first added light brings the new rows into view for the user.
            if (firstAdded is not null)
                lightsGrid.SelectedItem = firstAdded;
        }

        private void DeleteLight_Click(object sender, RoutedEventArgs e)
        {
            // Does nothing when no light or no scene is selected.
            if (CanEdit && SelectedLight is DmxSceneLightModel light)
                Scene?.Lights.Remove(light);
        }
    }
}
