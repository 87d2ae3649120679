/*
 * Sends hints to the room's hint viewers (and a light hint's scenes to its scene controllers)
 * through the core and shows the sent hint in the operator window for RoomManager.HintDuration.
 */
using Calvavio.ErcCoreWebClient;
using Calvavio.ErcGameHost.CoreConnection;
using Calvavio.ErcGameHost.Models;
using Serilog;

namespace Calvavio.ErcGameHost.Services;

internal class HintService
{
    internal static HintService Instance { get; } = new();

    private HintModel? _appliedHint;
    private int _showVersion;

    public HintModel? LastHint { get; private set; }

    private static HintPanelViewModel Panel => RoomManager.Instance.Model.HintPanelViewModel;

    /// <summary>
    /// Makes a predefined hint the one that ShowHint() sends.
    /// </summary>
    public void ApplyPredefinedHint(HintModel hint)
    {
        _appliedHint = hint;
        Panel.ActualHintInfoText = hint.InfoText ?? "";
        RoomManager.Instance.Model.CloseHintListPanel();
    }

    public void ShowHint()
    {
        if (_appliedHint != null)
            ShowHint(_appliedHint);
    }

    public void ShowLastHint()
    {
        if (LastHint != null)
            ShowHint(LastHint);
    }

    public void ShowCustomHint(string text)
    {
        if (!string.IsNullOrWhiteSpace(text))
            ShowHint(new HintModel(text));
    }

    public async void ShowHint(HintModel hint)
    {
        LastHint = hint;
        int version = ++_showVersion;
        Panel.ActualHintInfoText = hint.InfoText ?? "";
        Panel.ActualHintVisible = true;
        await SendAsync(new DtoHint
        {
            Text = hint.GetLanguageBasedText() ?? "",
            AudioFile = hint.AudioFile,
            ImageFile = hint.ImageFile,
            VideoFile = hint.VideoFile,
            LightScenes = hint.LightScenes
        });
        await Task.Delay(RoomManager.Instance.HintDuration);
        if (version == _showVersion)
            RoomManager.Instance.Post(HideHint);
    }

    public void HideHint()
    {
        ++_showVersion;
        Panel.ActualHintVisible = false;
    }

    public void ClearHintText()
    {
        _appliedHint = null;
        Panel.ActualHintInfoText = "";
    }

    private static async Task SendAsync(DtoHint hint)
    {
        try
        {
            if (ConnectionService.Instance.ErcCoreApi is { } api)
                await api.ShowHintAsync(hint);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "The hint could not be sent.");
        }
    }
}
