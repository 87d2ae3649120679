using Calvavio.ErcDesigner.CoreConnection;
using Calvavio.ErcDesigner.DataModels;

namespace Calvavio.ErcDesigner.UserControls
{
    /// <summary>
    /// Shows a scene light's value on the real light while the test setup is loaded: the light's
    /// test edit (a single-light click) or its stored scene value (a whole-scene preview).
    /// </summary>
    internal static class DmxScenePreview
    {
        internal static Task ApplyAsync(DmxSceneLightModel light, bool useTestValue, CancellationToken cancellationToken)
        {
            var editor = useTestValue ? light.GetTestEditor() : light.CreateSettingsEditor();
            var hub = ConnectionService.Instance.HubConnector;
            if (editor is null || light.Light is null || hub is null)
                return Task.CompletedTask;
            cancellationToken.ThrowIfCancellationRequested();
            return light.Light.SendTestSettingsAsync(hub, LightSettingsModel.FromCommand(editor));
        }
    }
}
