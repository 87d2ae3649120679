/*
 * Builds the per-controller light-scene pickers for a hint. Each time the handler fires for a
 * visible light-scene hint, it makes one SceneSelector per scene-capable external controller, plus
 * one per stored scene whose controller is gone, and binds them as the ItemsSource. Each selector
 * reads and writes its scene through the hint itself.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Calvavio.ErcDesigner.DataModels;

namespace Calvavio.ErcDesigner.UserControls.PropertiesViews
{
  public partial class HintPropertiesView : UserControl
  {
    private HintModel SelectedHint => RoomDirector.Instance.HintViewModel.SelectedItem;

    public HintPropertiesView()
    {
      InitializeComponent();
    }

    private void ClearRelatedTask_Click(object sender, RoutedEventArgs? e)
    {
      if (SelectedHint != null)
      {
        SelectedHint.RelatedTask = null;
      }
    }

    /// <summary>
    /// Leaves the list untouched unless the sender is a visible ItemsControl bound to a light-scene
    /// hint, so hidden panels and other hint types are not rebuilt.
    /// </summary>
    private void SceneSelectors_Changed(object sender, DependencyPropertyChangedEventArgs e)
    {
      if (sender is not ItemsControl itemsControl ||
          !itemsControl.IsVisible ||
          itemsControl.DataContext is not HintModel hint ||
          hint.Type != Calvavio.ErcBasics.Types.HintType.Light)
      {
        return;
      }

      var room = RoomDirector.Instance;
      // Only DMX scene controllers or controllers with scene defaults get a selector, and the
      // selectors are sorted by controller name.
      var controllers = room.ExternalObjectViewModel.ItemCollection
        .Where(controller => controller.IsDmxSceneController || controller.HasSceneDefaults)
        .OrderBy(controller => controller.Name)
        .ToArray();

      var selectors = new System.Collections.Generic.List<SceneSelector>();
      foreach (var controller in controllers)
      {
        // DMX controllers all share the room's DMX scene library. Other controllers offer their
        // device's Hue scenes, or nothing if the channel or device is absent.
        var scenes = controller.IsDmxSceneController
          ? room.DmxSceneLibrary.Scenes.Select(scene => new SceneChoice(scene.SceneKey, scene.Name))
          : (controller.DeviceChannel?.Device?.HueScenes ?? System.Array.Empty<HueSceneModel>())
            .Select(scene => new SceneChoice(scene.Id, scene.Name));
        selectors.Add(new SceneSelector(hint, controller.Id, controller.Name, scenes));
      }

      // A stored scene whose controller id matches no listed controller, compared
      // case-insensitively, still gets a selector with no scene choices, so its stored value stays
      // visible.
      foreach (var storedScene in hint.GetLightScenes().Where(scene =>
        !controllers.Any(controller => string.Equals(controller.Id, scene.ControllerId, System.StringComparison.OrdinalIgnoreCase))))
      {
        selectors.Add(new SceneSelector(hint, storedScene.ControllerId, $"{storedScene.ControllerId} (missing controller)", System.Array.Empty<SceneChoice>()));
      }

      itemsControl.ItemsSource = selectors;
    }

    private sealed record SceneChoice(System.Guid Id, string Name);

    private sealed class SceneSelector
    {
      private readonly HintModel _hint;
      private readonly string _controllerId;

      public SceneSelector(
        HintModel hint,
        string controllerId,
        string label,
        System.Collections.Generic.IEnumerable<SceneChoice> scenes)
      {
        _hint = hint;
        _controllerId = controllerId;
        Label = label;
        var choices = new System.Collections.Generic.List<SceneChoice>
        {
          new SceneChoice(System.Guid.Empty, "None")
        };

        choices.AddRange(scenes
          .Where(scene => scene.Id != System.Guid.Empty)
          .OrderBy(scene => scene.Name));

        // A stored id not in the list, such as a deleted scene, gets a trailing "Missing scene"
        // entry so the picker can still show it. Guid.Empty already matches "None".
        if (!choices.Any(choice => choice.Id == SelectedScene))
        {
          choices.Add(new SceneChoice(SelectedScene, "Missing scene"));
        }

        Choices = choices;
      }

      public string Label { get; }
      public System.Collections.Generic.IReadOnlyList<SceneChoice> Choices { get; }

      public System.Guid SelectedScene
      {
        get => _hint.GetScene(_controllerId);
        set => _hint.SetScene(_controllerId, value);
      }
    }

    private void ClearVideo_Click(object sender, RoutedEventArgs e)
    {
      if (SelectedHint != null)
      {
        SelectedHint.VideoFileName = null;
      }
    }

    private void ClearImage_Click(object sender, RoutedEventArgs e)
    {
      if (SelectedHint != null)
      {
        SelectedHint.ImageFileName = null;
      }
    }

    private void ClearAudio_Click(object sender, RoutedEventArgs e)
    {
      if (SelectedHint != null)
      {
        SelectedHint.AudioFileName = null;
      }
    }
  }
}
