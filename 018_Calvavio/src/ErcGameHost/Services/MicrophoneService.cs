/*
 * Keeps one shared list of the microphone destinations usable right now, built from the configured
 * destinations and the open presentation groups in game info, and sends routing commands to the
 * hub connector. Load resets state from configuration, Update refreshes it from each game info
 * snapshot and raises Changed only when something differs, and SendAsync runs commands one at a
 * time through a semaphore.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Calvavio.ErcBasics.Config;
using Calvavio.ErcBasics.Dtos;
using Calvavio.ErcGameHost.CoreConnection;

namespace Calvavio.ErcGameHost.Services;

internal sealed class MicrophoneService
{
    internal static MicrophoneService Instance { get; } = new();
    internal CfgMicrophoneDestination[] Available { get; private set; } = [];
    internal string? ActiveDestinationId { get; private set; }
    internal event Action? Changed;

    private CfgMicrophoneDestination[] _destinations = [];
    private CfgRoomGroup[] _groups = [];
    private readonly SemaphoreSlim _commands = new(1, 1); private bool _hasInput;
    internal bool IsConfigured => _destinations.Length != 0;

    internal void Load(LogicConfiguration? configuration)
    {
        _destinations = configuration?.MicrophoneDestinations ?? Array.Empty<CfgMicrophoneDestination>();
        _groups = configuration?.PresentationGroups ?? Array.Empty<CfgRoomGroup>();
        _hasInput = !string.IsNullOrEmpty(configuration?.MicrophoneAudioInputId);
        ActiveDestinationId = null;
        // With no group states yet, only ungrouped destinations are offered until the first
        // Update.
        Available = GetAvailableDestinations(Array.Empty<DtoPresentationGroupState>());
        Changed?.Invoke();
    }

    internal void Update(DtoGameInfo? info)
    {
        var available = info is null ? Array.Empty<CfgMicrophoneDestination>()
            : GetAvailableDestinations(info.GroupStates ?? Array.Empty<DtoPresentationGroupState>());
        // Skips the Changed event when neither the active id nor the ordered list differs.
        if (ActiveDestinationId == info?.ActiveMicrophoneDestinationId && Available.SequenceEqual(available)) return;
        ActiveDestinationId = info?.ActiveMicrophoneDestinationId;
        Available = available;
        Changed?.Invoke();
    }

    /// <summary>
    /// Open groups come newest activation first, then the appended empty id gathers ungrouped
    /// destinations last, and entries without an audio channel drop out. Example: A (order 1) and B
    /// (order 3) open gives B's destinations, then A's, then general ones.
    /// </summary>
    private CfgMicrophoneDestination[] GetAvailableDestinations(DtoPresentationGroupState[] groups) =>
        !_hasInput ? Array.Empty<CfgMicrophoneDestination>() : groups.Where(group => !string.IsNullOrEmpty(group.GroupId) && group.State == Calvavio.ErcBasics.Types.PresentationGroupState.Active).OrderByDescending(group => group.ActivationOrder)
            .Select(group => group.GroupId).Append("")
            .SelectMany(groupId => _destinations.Where(destination => (destination.GroupId ?? "") == groupId && !string.IsNullOrEmpty(destination.AudioPlayerChannel))).ToArray();

    internal string GroupName(CfgMicrophoneDestination destination) =>
        _groups.FirstOrDefault(item => item.Id == destination.GroupId)?.Name ?? "General";

    internal async Task SendAsync(string? destinationId, bool open, string? pressId = null)
    {
        var connector = ConnectionService.Instance.ConnectionHubConnector;
        if (connector?.IsConnected != true) return;
        await _commands.WaitAsync();
        try
        {
            // Checked again after the wait, since the connector may have been swapped or
            // disconnected while queued; the command is then dropped.
            if (ReferenceEquals(connector, ConnectionService.Instance.ConnectionHubConnector) &&
                connector.IsConnected)
            {
                await connector.SetMicrophoneAsync(pressId, destinationId, open);
            }
        }
        finally { _commands.Release(); }
    }
}
