/*
 * Edits one DMX scene light's assigned light value or effect pattern and raises preview events so
 * a host can light or clear its bulb. The scene light model is the DataContext, and its test
 * editor, a CommandModel, becomes the DataContext of the lightSettings panel. Both are watched
 * through weak all-properties subscriptions that move whenever either object is replaced. Light
 * edits preview at once, while a pattern only previews when Set commits it or a click on the
 * readout reopens it.
 */
using Calvavio.ErcDesigner.DataModels;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Calvavio.ErcDesigner.UserControls.PropertiesViews
{
  public partial class DmxSceneLightPropertiesView : UserControl
  {
    public string ModeGroupName { get; } = $"sceneLightMode_{System.Guid.NewGuid():N}"; // one group per control so the radios don't mingle when the editor is reused

    public DmxSceneLightPropertiesView()
    {
      InitializeComponent();
    }

    // the scene preview: preview requested when this pixel's effect is opened or set; cleared when
    // its preview is undone
    internal event System.Action<DmxSceneLightModel> PreviewRequested;
    internal event System.Action<DmxSceneLightModel> PreviewCleared;

    /// <summary>
    /// Moves the subscription from the old model to the new one and reloads the editor. A
    /// DataContext that is not a scene light passes null, which unhooks and empties the editor.
    /// </summary>
    private void SceneLightChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
      if (e.OldValue is DmxSceneLightModel oldSceneLight)
      {
        PropertyChangedEventManager.RemoveHandler(oldSceneLight, SceneLightSettingChanged, string.Empty);
      }

      if (e.NewValue is DmxSceneLightModel newSceneLight)
      {
        PropertyChangedEventManager.AddHandler(newSceneLight, SceneLightSettingChanged, string.Empty);
      }

      SetEditor((e.NewValue as DmxSceneLightModel)?.GetTestEditor());
    }

    // the model swapped its Light
    private void SceneLightSettingChanged(object sender, PropertyChangedEventArgs e)
    {
      // Other property changes are ignored. Only a Light change fetches a fresh editor from
      // GetTestEditor and rewires it.
      if (e.PropertyName == nameof(DmxSceneLightModel.Light))
      {
        SetEditor(((DmxSceneLightModel)sender).GetTestEditor());
      }
    }

    // a single editor serves both modes: a new target is handed in by swapping its DataContext
    // and watching the new one for changes
    private void SetEditor(CommandModel command)
    {
      // Unhooking the previous editor first keeps a replaced CommandModel from raising previews
      // for this scene light.
      if (lightSettings.DataContext is CommandModel old)
      {
        PropertyChangedEventManager.RemoveHandler(old, TestValueChanged, string.Empty);
      }

      lightSettings.DataContext = command;

      if (command != null)
      {
        PropertyChangedEventManager.AddHandler(command, TestValueChanged, string.Empty);
      }
    }

    // a value edit or a type flip lights the bulb in place. Patterns preview on assignment,
    // not on each param edit.
    private void TestValueChanged(object sender, PropertyChangedEventArgs e)
    {
      // Previews are suppressed while the view is hidden or the editor panel is disabled, so a
      // change made then lights nothing.
      var sceneLight = IsVisible && lightSettings.IsEnabled ? DataContext as DmxSceneLightModel : null;
      // Example: clicking the White radio sets RgbCctModeIsColor to false, which arrives here and
      // raises PreviewRequested. In pattern mode the same change is ignored.
      if (sceneLight != null && !sceneLight.EditPattern
        && e.PropertyName is nameof(CommandModel.ByteValue) or nameof(CommandModel.PercentageAttribute)
        or nameof(CommandModel.ColorAttribute) or nameof(CommandModel.TemperatureAttribute)
        or nameof(CommandModel.UseByteValue) or nameof(CommandModel.RgbCctModeIsColor))
      {
        PreviewRequested?.Invoke(sceneLight);
      }
    }

    private void SetSceneValue_Click(object sender, RoutedEventArgs e)
    {
      // Set, Clear and the readout click share this guard: nothing happens while the editor panel
      // is disabled or the DataContext is not a scene light.
      if (!lightSettings.IsEnabled || DataContext is not DmxSceneLightModel sceneLight)
      {
        return;
      }

      if (sceneLight.EditPattern)
      {
        // Only a draft whose name ends in .rxeffect, compared case-insensitively, is set. A null
        // draft or any other extension returns silently, with no preview.
        if (sceneLight.DraftPatternFile is not string draft || !draft.EndsWith(".rxeffect", System.StringComparison.OrdinalIgnoreCase))
        {
          return;
        }

        sceneLight.SetPattern(draft);
      }
      else
      {
        if (lightSettings.DataContext is not CommandModel editor)
        {
          return;
        }

        sceneLight.SetSceneValue(editor);
      }

      PreviewRequested?.Invoke(sceneLight); // the bulb lights the new assignment in place
    }

    private void ClearSceneValue_Click(object sender, RoutedEventArgs e)
    {
      if (!lightSettings.IsEnabled || DataContext is not DmxSceneLightModel sceneLight)
      {
        return;
      }

      sceneLight.ClearSceneValue();
      // The clear runs first, then the draft is reset, and only then is PreviewCleared raised, so
      // listeners see the cleared state.
      sceneLight.RestorePatternDraft(); // discard a not-yet-set pattern draft

      PreviewCleared?.Invoke(sceneLight);
    }

    private void SceneValue_MouseDown(object sender, MouseButtonEventArgs e) // click the value to reopen an assignment for adjustment
    {
      if (e.ChangedButton != MouseButton.Left || !lightSettings.IsEnabled
        || DataContext is not DmxSceneLightModel sceneLight || !sceneLight.HasAssignment)
      {
        return;
      }

      // A stored PatternFile reopens pattern mode. Otherwise light mode reopens with the editor
      // from RestoreTestEditor, wired through SetEditor so its later edits preview.
      sceneLight.EditPattern = sceneLight.PatternFile != null;
      sceneLight.RestorePatternDraft(); // the draft follows whichever assignment opens
      if (!sceneLight.EditPattern)
      {
        SetEditor(sceneLight.RestoreTestEditor());
      }

      PreviewRequested?.Invoke(sceneLight); // bring the bulb back for the editor it reopened
    }

    private void Mode_Click(object sender, RoutedEventArgs e)
    {
      if (DataContext is not DmxSceneLightModel sceneLight)
      {
        return;
      }

      // Pattern selects pattern editing, Light sets RgbCctModeIsColor to true, and White sets it
      // to false. Unlike the buttons, this does not check lightSettings.IsEnabled.
      sceneLight.EditPattern = sender == patternMode;
      if (!sceneLight.EditPattern && lightSettings.DataContext is CommandModel editor)
      {
        editor.RgbCctModeIsColor = sender != whiteMode; // each pixel picks its own RGB/CCT
      }
    }
  }
}
