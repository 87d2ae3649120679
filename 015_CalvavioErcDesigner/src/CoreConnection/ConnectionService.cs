/*
 * Keeps the designer's link to one Core server and routes every command to it. UDP discovery
 * supplies servers; ConnectAsync probes the HTTP status and client compatibility, then opens an
 * event hub whose state changes drive the shared ConnectionModel.TestMode. Most commands check the
 * hub state, obtain the API through GetConnectedCoreApi, and report failures through the log and
 * usually a message box. Effect-sequence edits are debounced into whole logic-configuration
 * uploads, and changed media files are debounced into single file uploads. Both kinds of upload,
 * LoadGameAsync and UnloadGameAsync share one semaphore, so only one of them talks to Core at a
 * time. Session and revision counters, reset by the TestMode change handler, let late uploads see
 * that the mode they were started for has ended.
 */
using Microsoft.Extensions.Configuration;
using Calvavio.ErcCoreWebClient;
using Calvavio.ErcBasics;
using Calvavio.ErcPrimitives.Types;
using Calvavio.ErcBasics.Config;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Threading;
using Serilog;
using Calvavio.ErcPrimitives;
using Calvavio.Logging;
using Calvavio.ExternalUdpInterface;
using System.IO;
using Calvavio.ErcDesigner.DataModels;
using System.Net.Http;
using System.Windows;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcBasics.Dtos;
using Calvavio.ErcBasics.Exceptions;
using System.Windows.Threading;
using Calvavio.ErcDesigner.Helpers;
using Calvavio.ErcDesigner.Services;
using Calvavio.ErcDesigner.ViewModels;
using System.Text.Json;
using Calvavio.ErcPrimitives.Helpers;
using Calvavio.ErcBasicsUi.Helpers;
using ErcMode = Calvavio.ErcBasics.Types.ErcMode;

namespace Calvavio.ErcDesigner.CoreConnection;

/// <summary>
/// Responsible for setting up a connection with the Calvavio server from the designer.
/// </summary>
internal class ConnectionService
{
    /// <summary>
    /// Observable state shared with the UI. Its TestMode is both set by this class (connect, hub
    /// events, Core status) and watched by Model_PropertyChanged and the handlers added in Init, so
    /// assigning it can trigger further work here.
    /// </summary>
    private readonly ConnectionModel _model = new ConnectionModel();
    /// <summary>
    /// API client for the current connection, replaced by ConnectAsync and cleared by
    /// DisconnectAsync. Callers reach it through TryGetConnectedCoreApi, which hands it out only
    /// while the hub also reports connected.
    /// </summary>
    private ErcCoreApi _ercCoreApi;
    /// <summary>
    /// Event hub of the current connection. State events raised by an older connector are ignored,
    /// because the handler compares the sender with this field by reference.
    /// </summary>
    private EventHubConnector _hubConnector;
    /// <summary>
    /// UDP discovery service, created once in the constructor. Its model is shared with
    /// ConnectionModel, and its server-changed event can trigger an automatic connect.
    /// </summary>
    private readonly Calvavio.ExternalUdpInterface.ErcConnectorService _ercConnector;
    /// <summary>
    /// Binary semaphore (initial 1, maximum 1) that serializes every write to Core's test
    /// configuration: the effect flush, LoadGameAsync, UnloadGameAsync and single asset uploads.
    /// Each holder releases it in a finally block.
    /// </summary>
    private readonly SemaphoreSlim _effectSequenceUpdateGate = new(1, 1);
    /// <summary>
    /// Guards _pendingAssetUploads, which is touched from the event thread and from the thread-pool
    /// continuations of the delayed uploads.
    /// </summary>
    private readonly object _pendingAssetUploadsLock = new();
    /// <summary>
    /// Latest cancellation source for each changed asset, keyed by "category|full path". Keys
    /// compare case-insensitively, so two paths that differ only in letter case share one slot.
    /// </summary>
    private readonly Dictionary<string, CancellationTokenSource> _pendingAssetUploads = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Cancellation source of the single debounced effect update that is still waiting. A newer
    /// schedule cancels it and takes its place.
    /// </summary>
    private CancellationTokenSource _pendingEffectSequenceUpdate;
    /// <summary>
    /// Counts every scheduled edit. When it equals _appliedEffectSequenceRevision, nothing is
    /// waiting to be sent; for example, revision 7 against applied 5 means two edits are still
    /// unsent.
    /// </summary>
    private int _effectSequenceRevision;
    /// <summary>
    /// Highest edit revision known to be in Core, set after a successful upload or LoadGameAsync.
    /// It is also set equal to the current revision when test mode ends, so old edits are not
    /// replayed.
    /// </summary>
    private int _appliedEffectSequenceRevision;
    /// <summary>
    /// XML last sent to Core, used to skip an upload whose text is identical. Null forces the next
    /// flush to send.
    /// </summary>
    private string _appliedLogicXml;
    /// <summary>
    /// Incremented each time TestMode leaves TestOperational. Async work captures it first and
    /// stops, or stays silent, when it has changed in the meantime.
    /// </summary>
    private int _effectSequenceSession;
    /// <summary>
    /// Last configuration-load error already shown, so repeated status messages with the same error
    /// open only one message box.
    /// </summary>
    private string _shownConfigurationLoadError;
    private string _baseUrl;
    /// <summary>
    /// DMX schema version reported by Core's compatibility answer. It is 0 until that answer
    /// arrives or when the endpoint is missing, so any resource configuration with a schema version
    /// above 0 is refused.
    /// </summary>
    private int _connectedDmxSchemaVersion;
    /// <summary>
    /// Client behind _ercCoreApi, kept so that the next ConnectAsync can dispose it before creating
    /// a new one.
    /// </summary>
    private HttpClient _httpClient;

    // Effect sequences are built interactively; every committed edit schedules a
    // debounced upload of the whole logic configuration into the running Core, so
    // moving a slider immediately changes what the running game produces.
    public void ScheduleEffectSequenceUpdate()
    {
        // Edits made outside TestOperational are not pushed. They reach Core through LoadGameAsync
        // or Publish instead.
        if (_model.TestMode != TestMode.TestOperational)
        {
            return;
        }

        // Each call raises the revision even while an update is pending, so a flush that is
        // already running sees a newer revision than it applied and loops once more.
        _effectSequenceRevision++;
        _model.EffectSequenceSyncStatus = "Updating effects…";
        // Debounce: an earlier update still in its delay is cancelled. For example, three edits
        // within 400 ms cancel the first two delays and produce a single flush.
        _pendingEffectSequenceUpdate?.Cancel();
        var cancellation = new CancellationTokenSource();
        _pendingEffectSequenceUpdate = cancellation;
        // Fire-and-forget. The called method catches and reports its own errors, so nothing is
        // observed here.
        _ = ApplyEffectSequenceEditsAfterDelayAsync(cancellation);
    }

    /// <summary>
    /// Waits 400 ms and then flushes. Cancellation during the wait is silent; other errors go to
    /// the log and to the status text.
    /// </summary>
    private async Task ApplyEffectSequenceEditsAfterDelayAsync(CancellationTokenSource pending)
    {
        // Captured before the delay, so a failure is reported only if no mode change happened
        // while the flush ran.
        var session = _effectSequenceSession;

        try
        {
            await Task.Delay(400, pending.Token);
            await FlushEffectSequenceEditsAsync();
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            Log.Error(ex.EnrichPossibleApiException(), "Could not update loaded effect sequences.");
            // A failure from an ended session is only logged, so a stale error does not replace
            // the status of a new test run.
            if (session == _effectSequenceSession && _model.TestMode == TestMode.TestOperational)
            {
                _model.EffectSequenceSyncStatus =
                    $"Effects were not updated: {ex.GetPossibleApiMessage()}. Retry Start or reload logics.";
            }
        }
        finally
        {
            // A newer ScheduleEffectSequenceUpdate may have replaced the field; clearing it only
            // when it still refers to this source keeps the newer pending update cancellable.
            if (ReferenceEquals(_pendingEffectSequenceUpdate, pending))
            {
                _pendingEffectSequenceUpdate = null;
            }

            pending.Dispose();
        }
    }

    /// <summary>Pushes the current logic configuration to the running Core, serialized with other applications.</summary>
    internal async Task FlushEffectSequenceEditsAsync()
    {
        // Commit the visible edit before comparing revisions. Acquiring the gate is
        // asynchronous and the sequence may no longer belong to the logic being edited
        // by the time the lock is granted.
        var invalidModel = RoomDirector.Instance.LogicComponentViewModel.CurrentLogicComponent?.CurrentEvent
            ?.CommandSequenceModel;

        // TryCommitEdits returning false marks invalid values, and the flush is refused. When no
        // sequence is open, the null-conditional yields null, which is not false, so the flush
        // continues.
        if (_model.TestMode == TestMode.TestOperational && invalidModel?.TryCommitEdits() == false)
        {
            throw new InvalidOperationException("Correct the invalid effect values before starting.");
        }

        // Holding the gate keeps this upload from interleaving with LoadGameAsync, UnloadGameAsync
        // or an asset upload.
        await _effectSequenceUpdateGate.WaitAsync();
        try
        {
            // Loops until Core has the newest revision. Edits arriving while one upload is in
            // flight raise _effectSequenceRevision and cause another pass.
            while (_model.TestMode == TestMode.TestOperational &&
                   _appliedEffectSequenceRevision != _effectSequenceRevision)
            {
                // The revision is read before saving and serializing, so edits made after this
                // point stay pending for the next pass.
                var revision = _effectSequenceRevision;
                var session = _effectSequenceSession;
                // Throws CoreConnectionException when the hub is not connected; callers catch it
                // and report it.
                var api = GetConnectedCoreApi();
                // The project is saved with a backup before each upload, and a failed save blocks
                // the upload.
                if (!await RoomDirector.Instance.SaveRoomAsync(isAutoSave: true, makeBackup: true))
                {
                    throw new InvalidOperationException(
                        "The project snapshot could not be protected. Check the storage status before updating the test configuration.");
                }
                // Saving awaited, so the mode may have changed meanwhile; a stale session returns
                // without uploading.
                if (session != _effectSequenceSession || _model.TestMode != TestMode.TestOperational)
                {
                    return;
                }
                // SerializeLogicConfig throws while the team-count settings are invalid, which
                // ends the flush with that message.
                var xml = SerializeLogicConfig();
                // Identical XML is not sent again, yet the revision below still counts as applied.
                if (xml != _appliedLogicXml)
                {
                    await api.SetLogicConfigAsync(xml);
                    // If test mode ended during the upload, Model_PropertyChanged has already
                    // reset the applied state; recording this XML would overwrite that reset.
                    if (session != _effectSequenceSession)
                    {
                        return;
                    }
                    _appliedLogicXml = xml;
                }
                _appliedEffectSequenceRevision = revision;
            }

            // Shown only while still in test mode; leaving the mode clears the status instead.
            if (_model.TestMode == TestMode.TestOperational)
            {
                _model.EffectSequenceSyncStatus = "Effects are up to date.";
            }
        }
        finally
        {
            // Released on every path, including the early returns and thrown exceptions inside the
            // loop.
            _effectSequenceUpdateGate.Release();
        }
    }
    #region Singleton Behaviour

    /// <summary>
    /// Created lazily by the Instance getter; the constructor hooks discovery, model and media
    /// events.
    /// </summary>
    private static ConnectionService _instance = null;
    /// <summary>
    /// Singleton instance of this class.
    /// </summary>
    public static ConnectionService Instance
    {
        get
        {
            // The first access builds the service. Discovery listening starts only later, in Init.
            if (_instance == null)
            {
                _instance = new ConnectionService();
            }
            return _instance;
        }
    }

    #endregion
    /// <summary>
    /// Model
    /// </summary>
    public ConnectionModel ConnectionModel
    {
        get { return _model; }
    }

    /// <summary>
    /// SignalR connection instance.
    /// </summary>
    public EventHubConnector HubConnector
    {
        get
        {
            return _hubConnector;
        }
    }

    /// <summary>
    /// Null unless the hub is connected and an API client exists, via TryGetConnectedCoreApi.
    /// </summary>
    public ErcCoreApi ErcCoreApi
    {
        get
        {
            return TryGetConnectedCoreApi(out var api) ? api : null;
        }
    }

    /// <summary>
    /// Taken from the hub's server URI rather than _baseUrl. It is null whenever the hub is missing
    /// or cannot report that URI.
    /// </summary>
    public string BaseUrl
    {
        get
        {
            return TryGetConnectedCoreBaseUrl(out var baseUrl) ? baseUrl : null;
        }
    }

    /// <summary>
    /// Atomically validates the SignalR connection and API client used by the caller. Reconnect can otherwise replace
    /// the client between an ordinary null check and the subsequent method invocation.
    /// </summary>
    public bool TryGetConnectedCoreApi(out ErcCoreApi api)
    {
        api = null;
        // Both conditions must hold: a connected hub and an API client. A connected hub with a
        // cleared API client still returns false.
        if (_hubConnector?.IsConnected != true || _ercCoreApi == null)
        {
            return false;
        }
        // The caller keeps this instance in its out variable even if a reconnect later replaces
        // the field.
        api = _ercCoreApi;
        return true;
    }

    private ErcCoreApi GetConnectedCoreApi()
    {
        // Turns a missing connection into CoreConnectionException, so command methods fail through
        // their normal catch blocks.
        return TryGetConnectedCoreApi(out var api)
            ? api
            : throw new CoreConnectionException("There is no active SignalR connection with the Calvavio server.");
    }

    /// <summary>
    /// Atomically validates the connection and returns the exact Core
    /// address used to create the current API client. The address already
    /// contains the configured TCP port.
    /// </summary>
    public bool TryGetConnectedCoreBaseUrl(out string baseUrl)
    {
        baseUrl = null;
        // The null-conditional makes a missing hub compare as not true, which returns false.
        if (_hubConnector?.TryGetServerBaseUri(out var serverEndpoint) != true)
        {
            return false;
        }
        // AbsoluteUri gives the full address text, including scheme, host and port.
        baseUrl = serverEndpoint.AbsoluteUri;
        return true;
    }

    private ConnectionService()
    {
        // The discovery service logs through ErcLogger. Its server-changed event can start an
        // automatic connect.
        _ercConnector = new Calvavio.ExternalUdpInterface.ErcConnectorService(new ErcLogger());
        _ercConnector.OnDiscoveredServerChanged += ErcConnector_OnDiscoveredServerChanged;
        // Sharing the discovery model lets SetRoomAsync search and extend the same
        // DiscoveredServers list the discovery service fills.
        _model.ErcConnectorModel = _ercConnector.Model;
        _model.PropertyChanged += Model_PropertyChanged;
        // Asset changes reach Core only while TestMode is Configured; the handler checks this
        // itself.
        MediaManager.Instance.AssetFileAddedOrChanged += MediaManager_AssetFileAddedOrChanged;
    }
    /// <summary>
    /// Uploads an imported local media file to Core without restarting the runtime.
    /// </summary>
    private void MediaManager_AssetFileAddedOrChanged(object sender, AssetFileChangedEventArgs e)
    {
        // Asset uploads apply only in Configured mode; in other modes, changes reach Core through
        // the next full file sync.
        if (_model.TestMode != TestMode.Configured)
        {
            return;
        }

        // Normalising to a full path makes events for the same file map to one key even if given
        // relative.
        var fullPath = Path.GetFullPath(e.FilePath);
        // The category is part of the key, so the same path under two categories is tracked
        // separately.
        var key = $"{e.FileCategory}|{fullPath}";
        var cancellation = new CancellationTokenSource();
        lock (_pendingAssetUploadsLock)
        {
            // A newer event for the same key cancels the older upload, whether it is still
            // delaying or waiting for the gate.
            if (_pendingAssetUploads.TryGetValue(key, out var pending))
            {
                pending.Cancel();
            }

            // Atomic media writes arrive as several filesystem events. Only the most recent completed version is sent.
            _pendingAssetUploads[key] = cancellation;
        }

        // Not awaited; the upload task reports its own errors and removes its own dictionary
        // entry.
        _ = UploadChangedAssetAfterDelayAsync(key, e.FileCategory, fullPath, cancellation);
    }

    private async Task UploadChangedAssetAfterDelayAsync(string key, FileCategory fileCategory, string filePath, CancellationTokenSource cancellation)
    {
        try
        {
            // ConfigureAwait(false) lets the rest run on the thread pool. That is why the error
            // path below goes through the dispatcher to show its message box.
            await Task.Delay(600, cancellation.Token).ConfigureAwait(false);
            // Rechecked after the delay: a mode change or a deleted file makes the upload quietly
            // return.
            if (_model.TestMode != TestMode.Configured || !File.Exists(filePath))
            {
                return;
            }

            await UploadChangedAssetAsync(fileCategory, filePath, cancellation.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            // The failure filter above swallows cancellation only when this source was cancelled;
            // any other cancellation lands here as an error.
            Log.Error(ex.EnrichPossibleApiException(), "Could not upload changed project asset. Category: {Category}, File: {File}", fileCategory, filePath);
            // The message is shown only while the application dispatcher exists and is not
            // shutting down.
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher != null && !dispatcher.HasShutdownStarted)
            {
                _ = dispatcher.InvokeAsync(() => RadMessageBox.Show(
                    $"The changed asset '{Path.GetFileName(filePath)}' could not be sent to the ERC Core. It remains saved locally and will be retried on the next Load Setup.\n\nError: {ex.GetPossibleApiMessage()}",
                    MessageBoxButton.OK));
            }
        }
        finally
        {
            lock (_pendingAssetUploadsLock)
            {
                // Only this task's own entry is removed, because a newer event may already have
                // stored a different source under the same key.
                if (_pendingAssetUploads.TryGetValue(key, out var pending) && ReferenceEquals(pending, cancellation))
                {
                    _pendingAssetUploads.Remove(key);
                }
            }

            // Disposed after removal, so CancelPendingAssetUploads cannot reach it through the
            // dictionary afterwards.
            cancellation.Dispose();
        }
    }

    private async Task UploadChangedAssetAsync(FileCategory fileCategory, string filePath, CancellationToken cancellationToken)
    {
        var fileInfo = new FileInfo(filePath);
        // Creation and modification times go to Core as Unix milliseconds in UTC, the same form
        // SyncFilesWithServerAsync sends.
        var creationTime = new DateTimeOffset(fileInfo.CreationTimeUtc).ToUnixTimeMilliseconds();
        var modifiedTime = new DateTimeOffset(fileInfo.LastWriteTimeUtc).ToUnixTimeMilliseconds();

        // Waiting with the token means a cancellation before the gate is acquired throws without
        // taking, and so without releasing, the semaphore.
        await _effectSequenceUpdateGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Rechecked after acquiring the gate, since waiting there may have taken long enough
            // for a newer event or a mode change.
            cancellationToken.ThrowIfCancellationRequested();
            if (_model.TestMode != TestMode.Configured || !File.Exists(filePath))
            {
                return;
            }

            // Throws CoreConnectionException when disconnected; the caller logs it and shows the
            // message box.
            ErcCoreApi api = GetConnectedCoreApi();
            using FileStream stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
            // The stream is opened with shared read and delete, and only the file name travels as
            // the upload name. The upload passes false for the released-configuration flag, the
            // same value StartModulesAsync uses for its sync.
            FileParameter fileParameter = new FileParameter(stream, fileInfo.Name, "application/octet-stream");
            // The running Core validates the complete stream before replacing its asset. The selected project is still
            // deliberately not marked dirty; Save All or Load Setup will synchronize and rebuild it later.
            await api.FileUploadFileAsync(fileCategory.ToString(), false, creationTime, modifiedTime, fileParameter)
                .ConfigureAwait(false);
        }
        finally
        {
            // Released even when the upload throws or returns early.
            _effectSequenceUpdateGate.Release();
        }
    }

    /// <summary>
    /// Async void event handler: exceptions from the awaited connect and disconnect calls are not
    /// returned to the code that set the property.
    /// </summary>
    private async void Model_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        // Effect editing is available only while Core is in test-operational mode. Any mode change makes the old
        // session's status irrelevant and cancels work that could otherwise apply to a different generation of the game.
        if (e.PropertyName == nameof(ConnectionModel.TestMode) && _model.TestMode != TestMode.TestOperational)
        {
            // Raising the session makes any running flush return at its next check instead of
            // recording its result.
            _effectSequenceSession++;
            // A debounced update still in its delay is cancelled, so it never starts a flush for
            // the ended mode.
            _pendingEffectSequenceUpdate?.Cancel();
            // Forget only what Core has been told. The tested working graph remains in its draft until Save All.
            _appliedLogicXml = null;
            // Marking the current revision as applied drops edits made before the change, so they
            // are not pushed into a later session.
            _appliedEffectSequenceRevision = _effectSequenceRevision;
            _model.EffectSequenceSyncStatus = null;
        }

        // Leaving Configured cancels pending asset uploads; entering it does not restart them.
        if (e.PropertyName == nameof(ConnectionModel.TestMode) && _model.TestMode != TestMode.Configured)
        {
            CancelPendingAssetUploads();
        }
        if (e.PropertyName == nameof(ConnectionModel.SelectedServer))
        {
            // A server change while connected first stops and disconnects, then waits 2 s before
            // any new connect.
            if (_model.Connected)
            {
                await StopAndDisconnectAsync();
                await Task.Delay(2000);
            }
            // Connects to the newly selected server only when auto-connect is on.
            if (_model.AutoConnect)
            {
                await ConnectAsync();
            }
        }
    }

    /// <summary>
    /// Cancels every pending upload but leaves the entries in place; each upload task removes its
    /// own entry in its finally block.
    /// </summary>
    private void CancelPendingAssetUploads()
    {
        lock (_pendingAssetUploadsLock)
        {
            foreach (var pending in _pendingAssetUploads.Values)
            {
                pending.Cancel();
            }
        }
    }

    private async void ErcConnector_OnDiscoveredServerChanged(object sender, Calvavio.ExternalUdpInterface.Args.DiscoveredServerChangedArgs e)
    {
        // Only try to connect from the listening service when this instance is not yet connected.
        // Once connected (local or because another instance connected), the server can also broadcast news
        // that an instance has stopped.
        if (!_model.Connected && _model.SelectedServer != null && _model.AutoConnect)
        {
            // ConnectAsync itself ignores servers whose address does not parse, such as the
            // "Undefined" placeholder.
            await ConnectAsync();
        }
    }

    /// <summary>
    /// Start the service in the proper mode.
    /// </summary>
    internal void Init()
    {
        // Starts UDP discovery; until this runs no discovered-server events arrive.
        _ercConnector.StartListening();
        // Room changes re-evaluate which commands are enabled. Each call to Init adds another pair
        // of these handlers.
        RoomDirector.Instance.PropertyChanged += (s, e) =>
        {
            if (e.PropertyName == nameof(RoomDirector.CurrentRoom))
            {
                EnableDisableFunctions();
            }
        };
        // TestMode changes also re-evaluate the enabled commands, alongside the session handling
        // in Model_PropertyChanged.
        _model.PropertyChanged += (s, e) =>
        {
            if (e.PropertyName == nameof(ConnectionModel.TestMode))
            {
                EnableDisableFunctions();
            }
        };
    }

    private void EnableDisableFunctions()
    {
        // Without a room or a connection, both commands are disabled.
        if (RoomDirector.Instance.CurrentRoom == null || !_model.Connected)
        {
            _model.ActivateResourcesEnabled = false;
            _model.LoadGameEnabled = false;
            return;
        }
        // When the model reports Started, only loading the game is allowed; otherwise only
        // activating resources is.
        if (_model.Started)
        {
            _model.ActivateResourcesEnabled = false;
            _model.LoadGameEnabled = true;
            return;
        }
        _model.ActivateResourcesEnabled = true;
        _model.LoadGameEnabled = false;
    }
    /// <summary>
    /// Connect to the server.
    /// </summary>
    /// <returns></returns>
    public async Task ConnectAsync()
    {
        try
        {
            // Any earlier hub and API client are dropped first, so a repeated connect starts from
            // the Disconnected state.
            await DisconnectAsync();
            // Reset before probing: if the compatibility call fails, version 0 blocks DMX
            // configurations that need a newer schema.
            _connectedDmxSchemaVersion = 0;
            // Cleared so that a configuration-load error already shown on an earlier connection is
            // shown again.
            _shownConfigurationLoadError = null;
            var ipString = _model.SelectedServer?.IpAddress;
            // Only a parseable IP address is used. The "Undefined" placeholder from SetRoomAsync
            // fails here, leaving the service disconnected without an error.
            if (!string.IsNullOrWhiteSpace(ipString) &&
                System.Net.IPAddress.TryParse(ipString, out _))
            {
                // Connecting stays in place until the hub reports its state through
                // HubConnector_OnConnectionStateChanged.
                _model.TestMode = TestMode.Connecting;
                _baseUrl = $"http://{ipString}:{_model.SelectedServer.PortNumber}/";
                HttpClientHandler handler = new HttpClientHandler()
                {
                    UseDefaultCredentials = false
                };
                // The previous client is disposed before a new handler and client replace it.
                _httpClient?.Dispose();
                HttpClient httpClient = new HttpClient(handler);
                _httpClient = httpClient;
                _ercCoreApi = new ErcCoreApi(_baseUrl, httpClient);
                // A failing status call jumps to the outer catch, which logs it and sets
                // Disconnected.
                var status = await _ercCoreApi.GetStatusAsync();
                var version = status?.Version;
                try
                {
                    // The compatibility answer also supplies the DMX schema version used by
                    // SerializeResourceConfig.
                    var compatibility = await _ercCoreApi.GetClientCompatibilityAsync(ApplicationType.Designer.ToString(), VersionChecker.GetVersion());
                    _connectedDmxSchemaVersion = compatibility.DmxSchemaVersion;
                    VersionChecker.Instance.SetServerCompatibility(compatibility.ServerVersion, compatibility.IsCompatible, compatibility.Message);
                }
                catch (ClientCompatibilityEndpointNotAvailableException)
                {
                    // A Core without the compatibility endpoint is recorded as needing an upgrade,
                    // using the version from the status call.
                    VersionChecker.Instance.SetServerUpgradeRequired(version);
                }

                // Only an explicit false continues; any other value shows the mismatch
                // notification and stays disconnected.
                if (VersionChecker.Instance.VersionModel.IsMismatchWithServer == false)
                {
                    // A mode string that does not parse leaves ercMode at its default value.
                    Enum.TryParse<ErcMode>(status?.ErcMode.ToString(), out var ercMode);
                    // Core's internal data volume is not Designer's project storage. Publish the probed endpoint before the
                    // persisted Designer connection settings can replace it with the logical Core host name.
                    RoomDirector.Instance.LogicsConsoleViewModel.ApplyCoreLogStatus(_baseUrl, ercMode, status?.UsingReleasedConfig ?? false, status?.RoomName);
                    _hubConnector = new EventHubConnector(_baseUrl+"EventHub");
                    if (_hubConnector != null)
                    {
                        _hubConnector.OnConnectionStateChanged += HubConnector_OnConnectionStateChanged;
                        // Handlers are attached before starting, so the first Connected transition
                        // is not missed.
                        await _hubConnector?.StartAsync();
                    }
                }
                else
                {
                    // The API is cleared, so every command refuses to run until a compatible Core
                    // is connected.
                    _ercCoreApi = null;
                    _model.TestMode = TestMode.Disconnected;
                    RadMessageBox.Show(VersionChecker.Instance.VersionModel.ServerMismatchNotification);
                }
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Exception connecting to Calvavio server.");
            // Any failure during connect, including hub start, ends in Disconnected.
            _model.TestMode = TestMode.Disconnected;
        }
    }

    /// <summary>
    /// Helper for stopping and disconnecting from the server at once.
    /// </summary>
    /// <returns></returns>
    public async Task StopAndDisconnectAsync()
    {
        // In LiveOperational the modules keep running on Core; in every other mode they are
        // stopped before disconnecting.
        if (_model.TestMode != TestMode.LiveOperational)
        {
            await StopModulesAsync();
        }
        await DisconnectAsync();
    }

    /// <summary>
    /// Disconnect from server.
    /// </summary>
    /// <returns></returns>
    public async Task DisconnectAsync()
    {
        // The field is cleared before stopping, so state events raised by the stopping hub fail
        // the reference check in the handler.
        var hubConnector = _hubConnector;
        if (hubConnector != null)
        {
            _hubConnector = null;
            hubConnector.OnConnectionStateChanged -= HubConnector_OnConnectionStateChanged;
            await hubConnector.StopAsync();
        }
        // The API and base address are cleared even when no hub existed.
        _ercCoreApi = null;
        _baseUrl = null;
        // Setting Disconnected also runs the TestMode handlers, which end any test session and
        // cancel asset uploads.
        _model.TestMode = TestMode.Disconnected;
        // Clears the server version held by the version checker.
        VersionChecker.Instance.ClearServerVersion();
        // With the hub gone, no devices are fetched, but the device view is still refreshed.
        await UpdateHardwareInfoAsync(quiet: true);
    }

    private async Task HubConnector_OnConnectionStateChanged(HubConnectionStateChangedEventArgs e)
    {
        // Events from a replaced or stopped connector are ignored.
        if (e.Connector is not EventHubConnector connector || !ReferenceEquals(connector, _hubConnector))
        {
            return;
        }

        var dispatcher = Application.Current?.Dispatcher;
        // During shutdown no UI work is queued.
        if (dispatcher == null || dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished)
        {
            return;
        }

        try
        {
            // The model is bound to the UI, so the mode change runs on the dispatcher thread.
            await dispatcher.InvokeAsync(() =>
            {
                // Every transition resets device connection states to Unknown before the mode is
                // updated.
                ClearDeviceStatus();
                switch (e.ConnectionState)
                {
                    case HubConnectionState.Connected:
                        _model.TestMode = TestMode.Connected;
                        break;
                    // Reconnecting maps to Connecting; other hub states leave the mode unchanged.
                    case HubConnectionState.Reconnecting:
                        _model.TestMode = TestMode.Connecting;
                        break;
                    case HubConnectionState.Disconnected:
                        _model.TestMode = TestMode.Disconnected;
                        break;
                }
            });
        }
        catch (OperationCanceledException) when (dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished)
        {
            // Quit/Close Room completed while this SignalR transition was pending.
            return;
        }

        // Checked again after awaiting the dispatcher, since a reconnect or disconnect may have
        // replaced the hub meanwhile.
        if (!ReferenceEquals(connector, _hubConnector))
        {
            return;
        }

        // The follow-up requests run only for a Connected event on a connector that still reports
        // connected.
        if (e.ConnectionState == HubConnectionState.Connected && connector.IsConnected)
        {
            // Group membership is joined before any status, game-info or data-point request.
            await connector.JoinGroupSignalrGroups();
            // must be done before data points request (device mapping)
            await connector.RequestErcStatus();
            await connector.RequestGameInfo();
            await connector.RequestDataPoints();
            // License information is refreshed on each successful connect.
            await LicenseService.Instance.UpdateLicenseInfoAsync();
            if (RoomDirector.Instance.Preferences.ShowNewVersionNotifications)
            {
                if (VersionChecker.Instance.VersionModel.IsNewerServerVersionAvailable == true)
                {
                    if (dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished)
                    {
                        return;
                    }
                    // The update notice is queued on the dispatcher and not awaited.
                    dispatcher.InvokeAsync(() =>
                    {
                        ReleaseHistoryLinks.ShowUpdate(VersionChecker.Instance.VersionModel.ServerUpdateNotification, ApplicationType.Server);
                    });
                }
            }
        }
        // Runs after every handled transition; a disconnected hub skips the fetch but still
        // refreshes the device view.
        await UpdateHardwareInfoAsync(quiet: true);
    }

    private static void ClearDeviceStatus()
    {
        foreach (var device in RoomDirector.Instance.DeviceViewModel.ItemCollection)
        {
            // Unknown marks every known device as unconfirmed until newer data arrives.
            device.ConnectionState = DeviceConnectionState.Unknown;
        }
    }

    /// <summary>
    /// Set room for connection service. Could also connect when flagged.
    /// </summary>
    /// <param name="room"></param>
    /// <returns></returns>
    public async Task SetRoomAsync(RoomModel room)
    {
        ResourceConfiguration rcfg = room.ResourceConfiguration;
        // The stored server is matched by computer name against the discovered list.
        var server = _model.ErcConnectorModel.DiscoveredServers.FirstOrDefault(x => x.ComputerName == rcfg.ServerName);
        // Create a special 'Undefined' server if the server is not listed in the discovery list. It will be overwritten if discovered.
        if (server == null && !string.IsNullOrEmpty(rcfg.ServerName))
        {
            // The placeholder has IpAddress "Undefined" and port 0, so ConnectAsync skips it until
            // discovery replaces the entry.
            server = new Calvavio.ExternalUdpInterface.DiscoveredServer { ComputerName = rcfg.ServerName, IpAddress = "Undefined", PortNumber = 0 };
            _model.ErcConnectorModel.DiscoveredServers.Add(server);
        }
        _model.SelectedServer = server;
        // The room's auto-connect flag is copied before the optional connect.
        _model.AutoConnect = rcfg.AutoConnect;
        if (_model.AutoConnect)
        {
            await ConnectAsync();
        }
    }

    /// <summary>
    /// Make sure nothing will break when room is closed.
    /// </summary>
    /// <returns></returns>
    public async Task CloseRoomAsync()
    {
        // Stops and disconnects first, then clears the selected server.
        await StopAndDisconnectAsync();
        _model.SelectedServer = null;
    }

    /// <summary>
    /// Save things to room at saving.
    /// </summary>
    /// <param name="room"></param>
    public void SaveRoom(RoomModel room)
    {
        ResourceConfiguration rcfg = room.ResourceConfiguration;
        if (_model.SelectedServer != null)
        {
            // Auto-connect is stored only when a server is selected; with none, only the name is
            // cleared.
            rcfg.ServerName = _model.SelectedServer.ComputerName;
            rcfg.AutoConnect = _model.AutoConnect;
        }
        else
        {
            rcfg.ServerName = string.Empty;
        }
    }

    private string SerializeResourceConfig()
    {
        RoomModel room = RoomDirector.Instance.CurrentRoom;
        // The room's DMX schema must not exceed Core's. For example, room version 2 against Core
        // version 1 throws, and a Core that reported nothing (0) rejects every version above 0.
        if (room.ResourceConfiguration.DmxSchemaVersion > _connectedDmxSchemaVersion)
        {
            throw new InvalidOperationException(
                "Update Calvavio Core before loading or publishing this DMX configuration. The connected Core does not support independent DMX fixtures.");
        }
        using (MemoryStream ms = new MemoryStream())
        {
            room.ResourceConfiguration.Serialize(ms);
            // Rewinding is needed, otherwise the reader starts at the end of the written data and
            // returns an empty string.
            ms.Position = 0;
            using (StreamReader sr = new StreamReader(ms, Encoding.UTF8))
            {
                return sr.ReadToEnd();
            }
        }
    }

    private static string SerializeLogicConfig()
    {
        RoomModel room = RoomDirector.Instance.CurrentRoom;
        // A team-count range error blocks serialization and carries its text into the thrown
        // message.
        var teamCountRangeError = RoomDirector.Instance.RoomSettingsViewModel.TeamCountRangeError;
        if (!string.IsNullOrEmpty(teamCountRangeError))
        {
            throw new InvalidOperationException($"Game Settings: {teamCountRangeError}");
        }
        using (MemoryStream ms = new MemoryStream())
        {
            // The logic configuration is written together with the room organisation into memory,
            // then read back as UTF-8 text.
            room.LogicConfiguration.Serialize(ms, room.RoomOrganization);
            ms.Position = 0;
            using (StreamReader sr = new StreamReader(ms, Encoding.UTF8))
            {
                return sr.ReadToEnd();
            }
        }
    }

    /// <summary>
    /// Send the local config to server for activation and start.
    /// </summary>
    /// <returns></returns>
    public async Task StartModulesAsync()
    {
        try
        {
            // Without a connected hub nothing is sent, but the mode-dependent states are still
            // refreshed at the end.
            if (_hubConnector != null && _hubConnector.ConnectionState == HubConnectionState.Connected)
            {
                // The logs console selects the Test configuration before the upload starts.
                RoomDirector.Instance.LogicsConsoleViewModel.SelectedConfiguration = "Test";
                // A failed save stops activation before anything is sent.
                if (!await RoomDirector.Instance.SaveRoomAsync(isAutoSave: true, makeBackup: true))
                {
                    throw new InvalidOperationException(
                        "The project snapshot could not be protected. Check the storage status before loading configuration.");
                }
                // Resource configuration goes first; it can throw on an unsupported DMX schema
                // before files are synced.
                var rCfg = SerializeResourceConfig();
                await GetConnectedCoreApi().SetResourceConfigAsync(rCfg);
                // Files are synced with the released-configuration flag false, the same set single
                // asset uploads target.
                await SyncFilesWithServerAsync(false);
                // The modules start only after the resource configuration and files are in place.
                await _ercCoreApi?.StartModulesAsync();
                // Tells the logs console that the runtime at this address is the non-live test
                // runtime.
                RoomDirector.Instance.LogicsConsoleViewModel.SetLiveRuntimeContext(_baseUrl, false);
                RoomDirector.Instance.LogicsConsoleViewModel.SelectedConfiguration = "Test";
                // Data points are requested again after start.
                await _hubConnector?.RequestDataPoints();
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex.EnrichPossibleApiException(), "Exception in ConnectionService StartModulesAsync.");
            RadMessageBox.Show($"Activate config failed. Error: {ex.GetPossibleApiMessage()}");
        }
        // Runs after both success and failure.
        _model.SetModeDependingStates();
    }

    public async Task StopModulesAsync()
    {
        try
        {
            if (_hubConnector != null && _hubConnector.ConnectionState == HubConnectionState.Connected)
            {
                // Stop is sent only while the hub is connected; the mode is reset afterwards
                // either way.
                await GetConnectedCoreApi().StopModulesAsync();
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex.EnrichPossibleApiException(), "Exception in ConnectionService StopModulesAsync");
            RadMessageBox.Show($"StopTestMode failed. Error: {ex.GetPossibleApiMessage()}");
        }
        // After stopping, the mode falls back to Connected or Disconnected depending on the
        // model's connection flag.
        if (_model.Connected)
        {
            _model.TestMode = TestMode.Connected;
        } else
        {
            _model.TestMode = TestMode.Disconnected;
        }
        // Device states return to Unknown after stopping.
        ClearDeviceStatus();
    }
    /// <summary>
    /// Loads game in the Calvavio Server.
    /// </summary>
    /// <returns></returns>
    internal async Task LoadGameAsync()
    {
        try
        {
            // Projects of type Installed skip the license check; all others need an active
            // license.
            if (RoomDirector.Instance.CurrentRoom.ResourceConfiguration.ProjectType != ProjectType.Installed &&
                !LicenseService.Instance.LicenseModel.LicenseActive)
            {
                RadMessageBox.Show("Loading logics failed. There is no active (trial) license found.");
                return;
            }
            // Logics load only from Configured mode with a connected hub; otherwise nothing is
            // sent.
            if (_hubConnector != null && _hubConnector.ConnectionState == HubConnectionState.Connected &&
                    _model.TestMode == TestMode.Configured)
            {
                // A failed save stops the load before the gate is taken.
                if (!await RoomDirector.Instance.SaveRoomAsync(isAutoSave: true, makeBackup: true))
                {
                    throw new InvalidOperationException(
                        "The project snapshot could not be protected. Check the storage status before loading logics.");
                }
                // The gate keeps a debounced flush from interleaving between setting and starting
                // the logics.
                await _effectSequenceUpdateGate.WaitAsync();
                try
                {
                    var logicXml = SerializeLogicConfig();
                    // The revision is read before the upload, so edits made while it runs stay
                    // pending.
                    var revision = _effectSequenceRevision;
                    await GetConnectedCoreApi().SetLogicConfigAsync(logicXml);
                    await GetConnectedCoreApi().StartLogicsAsync();
                    // Recording the sent XML and revision lets a later flush skip identical text.
                    _appliedLogicXml = logicXml;
                    _appliedEffectSequenceRevision = revision;
                }
                finally
                {
                    _effectSequenceUpdateGate.Release();
                }
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex.EnrichPossibleApiException(), "Exception in ConnectionService LoadGameAsync.");
            RadMessageBox.Show($"Loading game failed. Error: {ex.GetPossibleApiMessage()}");
        }
        _model.SetModeDependingStates();
    }

    /// <summary>
    /// Unload the logic configuration on the server. When there is a game running it will stop. Input events will not be processed anymore.
    /// </summary>
    /// <returns></returns>
    internal async Task UnloadGameAsync()
    {
        try
        {
            if (_hubConnector != null && _hubConnector.ConnectionState == HubConnectionState.Connected)
            {
                // If a pending throttled update wins a race with Stop, it may restart the logic runtime after Core itself
                // has unloaded logics. Stop the game and wait for that pending update before unloading.
                _pendingEffectSequenceUpdate?.Cancel();
                // Waiting here lets a flush that already holds the gate finish before logics are
                // stopped.
                await _effectSequenceUpdateGate.WaitAsync();
                try
                {
                    // The save result is not checked in this path.
                    await RoomDirector.Instance.SaveRoomAsync(isAutoSave: true, makeBackup: true);
                    // StopGameAsync catches and reports its own errors, so a failure there does
                    // not prevent stopping the logics.
                    await StopGameAsync();
                    await GetConnectedCoreApi().StopLogicsAsync();
                }
                finally
                {
                    _effectSequenceUpdateGate.Release();
                }
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex.EnrichPossibleApiException(), "Exception in ConnectionService UnloadGameAsync");
            MessageBox.Show($"Unloading game failed. Error: {ex.GetPossibleApiMessage()}", 
                "Error Unloading Game", 
                MessageBoxButton.OK, 
                MessageBoxImage.Error);
            // On failure the mode is left unchanged.
            return;
        }
        if (_model.Connected)
        {
            // A successful unload returns to Configured while connected.
            _model.TestMode = TestMode.Configured;
        }
        else
        {
            _model.TestMode = TestMode.Disconnected;
        }
    }

    /// <summary>
    /// Plays an effect sequence directly by element identifier while a test configuration is running.
    /// </summary>
    public async Task TestCommandSequence(string id, int repeatCount, double repeatInterval)
    {
        try
        {
            // Effects are tested only in TestOperational with a connected hub.
            if (_hubConnector != null && _hubConnector.ConnectionState == HubConnectionState.Connected &&
                _model.TestMode == TestMode.TestOperational)
            {
                // Pending edits are pushed first so the test plays the current values; a flush
                // error lands in the catch and cancels the test.
                await FlushEffectSequenceEditsAsync();
                await GetConnectedCoreApi().TestCommandSequenceAsync(id, repeatCount, repeatInterval);
            }
        }
        catch (Exception ex)
        {
            // The error text is reported in the log and a message box.
            Log.Error(ex.EnrichPossibleApiException(), "Exception in ConnectionService LoadGameAsync.");
            RadMessageBox.Show($"Testing effect sequence failed. Error: {ex.GetPossibleApiMessage()}");
        }
        _model.SetModeDependingStates();
    }

    public async Task StopAllTests()
    {
        try
        {
            // Stop is sent only with a connected hub; the states are refreshed either way.
            if (_hubConnector != null && _hubConnector.ConnectionState == HubConnectionState.Connected)
            {
                await GetConnectedCoreApi().StopTestsAsync();
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex.EnrichPossibleApiException(), "Exception in StopAllTests.");
            RadMessageBox.Show($"Stop all tests failed. Error: {ex.GetPossibleApiMessage()}");
        }
        _model.SetModeDependingStates();
    }
    /// <summary>
    /// Relays game info from SetGameInfo to the launcher of the run in progress.
    /// </summary>
    private event Action<Calvavio.ErcBasics.Dtos.DtoGameInfo> DesignerRunGameInfo;
    /// <summary>
    /// Non-null exactly while a run is being launched; it blocks a second run and lets
    /// StopGameAsync cancel this one.
    /// </summary>
    private CancellationTokenSource _designerRunCancellation;

    /// <summary>
    /// Start the game at the Calvavio server. Make sure the configurations are loaded first.
    /// </summary>
    /// <returns></returns>
    internal async Task StartGameAsync(string startTaskId = null)
    {
        try
        {
            // Projects of type Installed skip the license check.
            if (RoomDirector.Instance.CurrentRoom.ResourceConfiguration.ProjectType != ProjectType.Installed &&
                !LicenseService.Instance.LicenseModel.LicenseActive)
            {
                RadMessageBox.Show("Activate game failed. There is no active (trial) license found.");
                return;
            }
            if (_hubConnector != null && _hubConnector.ConnectionState == HubConnectionState.Connected &&
                _model.TestMode == TestMode.TestOperational)
            {
                // A second Run while one is launching returns without action.
                if (_designerRunCancellation != null)
                {
                    return;
                }
                // The connector and room are captured so EnsureRunContextUnchanged can detect a
                // reconnect or a project switch.
                var connector = _hubConnector;
                var room = RoomDirector.Instance.CurrentRoom;
                // The source is disposed when this block ends, after the field has been reset to
                // null.
                using var cancellation = new CancellationTokenSource();
                try
                {
                    _designerRunCancellation = cancellation;
                    // Pending effect edits are pushed before the run starts.
                    await FlushEffectSequenceEditsAsync();
                    EnsureRunContextUnchanged();
                    DesignerRunSelection selection = RoomDirector.Instance.RoomSettingsViewModel.DesignerRunSettings.Selection();
                    var launcher = new DesignerRunLauncher(selection);
                    // The launcher observes game info only for the duration of its start call.
                    DesignerRunGameInfo += launcher.Observe;
                    try
                    {
                        // The launcher receives a delegate that sends game settings through the
                        // hub, a delegate that starts the game, and the cancellation token.
                        await launcher.StartAsync(
                            attributes => connector.EnqueueAction("GameController", ActionType.SetGameSettings, attributes, true),
                            async () =>
                            {
                                // Checked again just before starting, since the settings step
                                // awaited.
                                EnsureRunContextUnchanged();
                                // Without a task id the whole game starts through the API; with
                                // one, a StartTask action carrying that TaskId goes through the
                                // hub.
                                if (startTaskId == null)
                                {
                                    await GetConnectedCoreApi().StartGameAsync();
                                }
                                else
                                {
                                    await connector.EnqueueAction(
                                        "VisualTaskManager",
                                        ActionType.StartTask,
                                        new[] { DtoTypedAttribute.FromValue("TaskId", startTaskId) },
                                        true);
                                }
                            },
                            cancellation.Token);
                    }
                    finally
                    {
                        // Unsubscribed even when the launch throws.
                        DesignerRunGameInfo -= launcher.Observe;
                    }
                }
                finally
                {
                    // Cleared in finally, so a failed or cancelled run does not block the next
                    // Run.
                    _designerRunCancellation = null;
                }

                // Throws OperationCanceledException after StopGameAsync, or
                // InvalidOperationException when the connector, its state, the mode or the room
                // has changed.
                void EnsureRunContextUnchanged()
                {
                    cancellation.Token.ThrowIfCancellationRequested();
                    if (!ReferenceEquals(_hubConnector, connector) ||
                        connector.ConnectionState != HubConnectionState.Connected ||
                        _model.TestMode != TestMode.TestOperational ||
                        !ReferenceEquals(RoomDirector.Instance.CurrentRoom, room))
                    {
                        throw new InvalidOperationException(
                            "The Designer connection or project changed. Press Run again.");
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Cancellation, such as from StopGameAsync, ends the run silently.
            if (ex is OperationCanceledException)
            {
                return;
            }
            Log.Error(ex.EnrichPossibleApiException(), "Exception in StartGameAsync.");
            RadMessageBox.Show($"Start game failed. Error: {ex.GetPossibleApiMessage()}");
        }
    }
    /// <summary>
    /// Stop a running game. Switches off all actuators of an activated game.
    /// </summary>
    /// <returns></returns>
    internal async Task StopGameAsync()
    {
        // Any run being launched is cancelled first, even when the hub is not connected.
        _designerRunCancellation?.Cancel();
        try
        {
            // The stop is sent only in TestOperational with a connected hub.
            if (_hubConnector != null && _hubConnector.ConnectionState == HubConnectionState.Connected &&
                _model.TestMode == TestMode.TestOperational)
            {
                await GetConnectedCoreApi().StopGameAsync();
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex.EnrichPossibleApiException(), "Exception in StopGameAsync.");
            RadMessageBox.Show($"StopGame failed. Error: {ex.GetPossibleApiMessage()}");
        }
    }
    /// <summary>
    /// Move the local configuration to the server where it will be loaded and activated.
    /// </summary>
    /// <returns></returns>
    internal async Task PublishConfigAsync()
    {
        try
        {
            // Publishing is allowed only in Connected mode with a connected hub; any other case
            // shows a refusal.
            if (_hubConnector != null && _hubConnector.ConnectionState == HubConnectionState.Connected &&
                _model.TestMode == TestMode.Connected)
            {
                var result = RadMessageBox.Show(
                    "If you press ok, the room configuration will be published to the server. This will overwrite the existing live configuration on the server!",
                    MessageBoxButton.OKCancel);
                // Nothing is sent unless the user confirms with OK.
                if (result == MessageBoxResult.OK)
                {
                    // A failed save stops publishing before anything is sent.
                    if (!await RoomDirector.Instance.SaveRoomAsync(isAutoSave: true, makeBackup: true))
                    {
                        throw new InvalidOperationException(
                            "The project snapshot could not be protected. Check the storage status before publishing.");
                    }
                    // First store the resources on the server and if successful then store the game config.
                    var rCfg = SerializeResourceConfig();
                    // Both configurations are serialized before sending, so a validation error
                    // stops publishing before anything reaches Core.
                    var lCfg = SerializeLogicConfig();
                    // Resource and logic configurations are sent together as the default
                    // configuration.
                    await GetConnectedCoreApi().ApplyDefaultConfigAsync(new DtoConfiguration { ResourceConfiguration = rCfg, LogicConfiguration = lCfg });
                    // Files are synced with the released-configuration flag true, unlike
                    // StartModulesAsync.
                    await SyncFilesWithServerAsync(true);
                    RadMessageBox.Show("Publish configuration success");
                }
            }
            else
            {
                RadMessageBox.Show("Cannot publish, the server is not running or in state Connected");
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex.EnrichPossibleApiException(), "Exception in ConnectionService PublishConfigAsync.");
            RadMessageBox.Show($"Publish config failed. Error: {ex.GetPossibleApiMessage()}");
        }

        _model.SetModeDependingStates();
    }

    /// <summary>
    /// Activates the saved configuration directly in Live without publishing the current editor draft.
    /// </summary>
    public async Task ActivateLiveAsync()
    {
        try
        {
            // Projects of type Installed skip the license check.
            if (RoomDirector.Instance.CurrentRoom.ResourceConfiguration.ProjectType != ProjectType.Installed &&
                !LicenseService.Instance.LicenseModel.LicenseActive)
            {
                RadMessageBox.Show("Activating live game failed. There is no active (trial) license found.");
                return;
            }
            if (_hubConnector != null && _hubConnector.ConnectionState == HubConnectionState.Connected)
            {
                // Core consumes its own persisted configuration. Resource/logic/file synchronization
                // remains on the distinct Publish action.
                await GetConnectedCoreApi().LoadAndStartSavedConfigurationAsync();
                // Tells the logs console that the runtime at this address is live, then selects
                // the Active configuration.
                RoomDirector.Instance.LogicsConsoleViewModel.SetLiveRuntimeContext(_baseUrl, true);
                RoomDirector.Instance.LogicsConsoleViewModel.SelectedConfiguration = "Active";
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex.EnrichPossibleApiException(), "Exception in ConnectionService ActivateLiveAsync");
            RadMessageBox.Show($"ActivateLiveAsync failed. Error: {ex.GetPossibleApiMessage()}");
        }

        _model.SetModeDependingStates();
    }

    /// <summary>
    /// The current device information is read from the Calvavio server and displayed
    /// hardware item on the corresponding device object in the designer.
    /// </summary>
    /// <param name="quiet">When true will not give an error on Radmessage box.</param>
    /// <returns></returns>
    internal async Task UpdateHardwareInfoAsync(bool quiet = true)
    {
        try
        {
            // Without a connected hub the device list is left as is, but the device view is still
            // refreshed below.
            if (_hubConnector != null && _hubConnector.ConnectionState == HubConnectionState.Connected)
            {
                var result = await GetConnectedCoreApi().GetDiscoveredDevicesAsync();
                // A null answer leaves the list untouched.
                if (result != null)
                {
                    // First remove all no longer discovered devices.
                    // Remove the obsolete devices.
                    foreach (var item in _model.BoxInfoList.Where(x => result.All(r => r.BoxId != x.BoxId)).ToArray())
                    {
                        // Removal runs over the array copy made above, since removing from the
                        // list being enumerated would throw.
                        _model.BoxInfoList.Remove(item);
                    }

                    // Devices are merged by BoxId: existing entries are updated in place, new ones
                    // are created.
                    foreach (var info in result)
                    {
                        // Find the hardware id to see if its already there.
                        var current = _model.BoxInfoList.FirstOrDefault(b => b.BoxId == info.BoxId);
                        if (current is not null)
                        {
                            // Update existing
                            current.Ip = info.Ip;
                            current.BoxInterfaceVersion = info.BoxInterfaceVersion;
                            current.IsFixedIpAddress = info.IsFixedIpAddress;
                            current.ApplicationVersion = info.ApplicationVersion;
                            current.IsOutdated = info.IsOutdated;
                            current.IsLatestVersion = info.IsLatestVersion;
                            current.IsIndicating = info.IsIndicating;
                            // A null node list leaves the device's existing nodes untouched; an
                            // empty one removes them all in the loop below.
                            if (info.NodeList is not null)
                            {
                                foreach (var incomingNode in info.NodeList)
                                {
                                    // Find node id to see if it's already there
                                    var existingNode = current.NodeList.FirstOrDefault(n => n.NodeId == incomingNode.NodeId);
                                    if (existingNode != null)
                                    {
                                        // update existing node
                                        if (existingNode.IsIndicating != incomingNode.IsIndicating)
                                        {
                                            // The flag is assigned only when it differs.
                                            existingNode.IsIndicating = incomingNode.IsIndicating;
                                        }
                                    }
                                    else
                                    {
                                        // add new node
                                        var nodeInfo = new NodeInfoModel(info.BoxId, Enum.Parse<DeviceNodeType>(incomingNode.NodeType))
                                        {
                                            NodeId = incomingNode.NodeId,
                                            IsIndicating = incomingNode.IsIndicating,
                                        };
                                        // New nodes get a type parsed from text; an unknown type
                                        // name throws and ends the update in the catch below.
                                        current.NodeList.Add(nodeInfo);
                                    }
                                }
                                // Reverse loop to remove existing items not in the incoming list
                                for (int i = current.NodeList.Count - 1; i >= 0; i--)
                                {
                                    var existingNode = current.NodeList[i];
                                    // Iterating from the end keeps RemoveAt from shifting the
                                    // nodes not yet checked.
                                    if (!info.NodeList.Any(incomingNode => incomingNode.NodeId == existingNode.NodeId))
                                    {
                                        current.NodeList.RemoveAt(i);
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Create new
                            var hw = new BoxInfoModel(info.BoxId, Enum.Parse<DeviceType>(info.DeviceType))
                            {
                                Ip = info.Ip,
                                BoxInterfaceVersion = info.BoxInterfaceVersion,
                                IsFixedIpAddress = info.IsFixedIpAddress,
                                ApplicationVersion = info.ApplicationVersion,
                                IsOutdated = info.IsOutdated,
                                IsLatestVersion = info.IsLatestVersion,
                                IsIndicating = info.IsIndicating
                            };
                            // A new device copies nodes only when the answer has a node list.
                            if (info.NodeList is not null)
                            {
                                foreach (var incomingNode in info.NodeList)
                                {
                                    hw.NodeList.Add(new NodeInfoModel(info.BoxId, Enum.Parse<DeviceNodeType>(incomingNode.NodeType))
                                    {
                                        NodeId = incomingNode.NodeId,
                                        IsIndicating = incomingNode.IsIndicating,
                                    });
                                }
                            }

                            // The device type is parsed the same way; an unknown name throws
                            // before the device is added.
                            _model.BoxInfoList.Add(hw);
                        }
                    }
                }
            }
            // The device view is refreshed even when no fetch happened.
            RoomDirector.Instance.DeviceViewModel.UpdateHardwareInfo();
        }
        catch (Exception ex)
        {
            Log.Error(ex.EnrichPossibleApiException(), "Exception in ConnectionService UpdateHardwareInfoAsync.");
            // Quiet mode logs the error without a message box; connection events and disconnects
            // use quiet mode.
            if (!quiet)
            {
                RadMessageBox.Show($"Getting discovered hardware info failed. Error: {ex.GetPossibleApiMessage()}");
            }
        }
    }

    /// <summary>
    /// Permanently changes the device's base IP address (must not also use ip range selection).
    /// </summary>
    /// <param name="boxId"></param>
    /// <param name="ipAddress"></param>
    /// <returns></returns>
    internal async Task<bool> SetFixedIpAddressAsync(string boxId, string ipAddress)
    {
        try
        {
            // No hub state check: GetConnectedCoreApi throws when disconnected, which shows an
            // error and returns false.
            await GetConnectedCoreApi().SetFixedIpAddressAsync(boxId, ipAddress);
            return true;
        }
        catch (Exception ex)
        {
            Log.Error(ex.EnrichPossibleApiException(), "Exception in ConnectionService SetFixedIpAddressAsync.");
            RadMessageBox.Show($"Setting the fixed IP address failed. Error: {ex.GetPossibleApiMessage()}");
        }
        // Reached only after an error.
        return false;
    }
    /// <summary>
    /// Request to scan for bridge when any room button has been pressed.
    /// </summary>
    /// <returns></returns>
    internal async Task<HueBridgeBasicInfoModel> FindBridgeWithButtonPressedAsync()
    {
        try
        {
            if (_hubConnector != null && _hubConnector.ConnectionState == HubConnectionState.Connected)
            {
                var result = await GetConnectedCoreApi().FindBridgeWithButtonPressedAsync();
                // An unsuccessful or empty answer returns null, as does any error.
                if (result != null && result.Success)
                {
                    return new HueBridgeBasicInfoModel(result.BridgeId) { IpAddress = result.IpAddress, ApiKey = result.ApiKey, ClientKey = result.ClientKey };
                }
            }
            else
            {
                // The exception is caught just below and only logged, so the caller sees null.
                throw new ErcException("No connection with the Calvavio server");
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex.EnrichPossibleApiException(), "Exception in ConnectionService FindBridgeWithButtonPressedAsync.");
        }
        return null;
    }
    /// <summary>
    /// Test a hue bridge connection.
    /// </summary>
    /// <param name="bridgeId"></param>
    /// <param name="hueApiKey"></param>
    /// <returns></returns>
    internal async Task<(bool isSuccess, string message)> TestHueConnectionAsync(string bridgeId, string hueApiKey)
    {
        try
        {
            if (_hubConnector != null && _hubConnector.ConnectionState == HubConnectionState.Connected)
            {
                var result = await GetConnectedCoreApi().TestConnectionAsync(bridgeId, hueApiKey);
                // Core's success flag and message are passed through unchanged.
                return (result.Success, result.Message);
            }
            else
            {
                throw new ErcException("No connection with the Calvavio server");
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex.EnrichPossibleApiException(), "Exception in ConnectionService TestHueConnectionAsync.");
            // Errors become a failed result carrying the exception message instead of a message
            // box.
            return (false, $"Exception testing hue bridge connection. Error: {ex.Message}");
        }
    }

    internal async Task<(bool isSuccess, string message)> TestModbusConnectionAsync(string ipAddress, int port)
    {
        try
        {
            if (_hubConnector != null && _hubConnector.ConnectionState == HubConnectionState.Connected)
            {
                // The same pattern as the bridge test: Core's result, or a failed result on any
                // error.
                var result = await GetConnectedCoreApi().TestModbusConnectionAsync(ipAddress, port);
                return (result.Success, result.Message);
            }
            else
            {
                throw new ErcException("No connection with the Calvavio server");
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex.EnrichPossibleApiException(), "Exception in ConnectionService TestModbusConnectionAsync.");
            return (false, $"Exception testing Modbus TCP connection. Error: {ex.GetPossibleApiMessage()}");
        }
    }

    /// <summary>
    /// Gets the current (5) bridges data only when bridgeId and apikey are set.
    /// </summary>
    /// <param name="bridgeId"></param>
    /// <param name="hueApiKey"></param>
    /// <returns></returns>
    internal async Task<HueBridgeModel> GetBridgeDataAsync(string bridgeId, string hueApiKey)
    {
        try
        {
            if (_hubConnector != null && _hubConnector.ConnectionState == HubConnectionState.Connected)
            {
                var result = await GetConnectedCoreApi().GetBridgeDataAsync(bridgeId, hueApiKey);
                // Lights, rooms and zones map to HueLightModel with a parsed LightType; a missing
                // list stays null, and an unknown type name throws into the catch.
                var info = new HueBridgeModel
                {
                    BridgeId = bridgeId,
                    IpAddress = result.Ip,
                    Lights = result.Lights?.Select(l => new HueLightModel(l.Id, l.Name, l.HueType, Enum.Parse<LightType>(l.LightType))).ToArray(),
                    Rooms = result.Rooms?.Select(l => new HueLightModel(l.Id, l.Name, l.HueType, Enum.Parse<LightType>(l.LightType))).ToArray(),
                    Zones = result.Zones?.Select(l => new HueLightModel(l.Id, l.Name, l.HueType, Enum.Parse<LightType>(l.LightType))).ToArray(),
                    Scenes = result.Scenes?.Select(l => new HueSceneModel { Id = l.Id, Name = l.Name }).ToArray(),
                };
                return info;
            }
            else
            {
                throw new ErcException("No connection with the Calvavio server");
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex.EnrichPossibleApiException(), "Exception in ConnectionService GetBridgeDataAsync.");
            RadMessageBox.Show($"Getting bridge data failed. Error: {ex.GetPossibleApiMessage()}");
        }
        // Null after any error, which has already been logged and shown.
        return null;
    }

    /// <summary>
    /// Start the Identify function of the device.
    /// </summary>
    /// <param name="boxId"></param>
    /// <returns></returns>
    internal async Task IdentifyDeviceAsync(string boxId)
    {
        try
        {
            if (_hubConnector != null && _hubConnector.ConnectionState == HubConnectionState.Connected)
            {
                // Failures are only logged, without a message box.
                await GetConnectedCoreApi().IdentifyDeviceAsync(boxId);
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex.EnrichPossibleApiException(), "Exception in ConnectionService IdentifyDeviceAsync.");
        }
    }

    /// <summary>
    /// End the identify by specific command. Most devices will go back to normal operation (like pulsing of lights resumed).
    /// IdentifyDevice times out by itself. However, it is recommended to at cancel the identify function.
    /// </summary>
    /// <returns></returns>
    internal async Task ResetIdentifyDeviceAsync()
    {
        try
        {
            if (_hubConnector != null && _hubConnector.ConnectionState == HubConnectionState.Connected)
            {
                // Sent only with a connected hub; errors are logged only.
                await GetConnectedCoreApi().StopIdentifyDeviceAsync();
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex.EnrichPossibleApiException(), "Exception in ConnectionService ResetIdentifyDeviceAsync.");
        }
    }
    /// <summary>
    /// Start the Identify function of a specific node in a device.
    /// </summary>
    /// <param name="boxId"></param>
    /// <param name="nodeId"></param>
    /// <returns></returns>
    internal async Task IdentifyNodeAsync(string boxId, string nodeId)
    {
        try
        {
            if (_hubConnector != null && _hubConnector.ConnectionState == HubConnectionState.Connected)
            {
                // Failures are only logged, without a message box.
                await GetConnectedCoreApi().IdentifyNodeAsync(boxId, nodeId);
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex.EnrichPossibleApiException(), "Exception in ConnectionService IdentifyNodeAsync.");
        }
    }

    /// <summary>
    /// End the identify by specific command. Most devices will go back to normal operation (like pulsing of lights resumed).
    /// IdentifyDevice times out by itself. However, it is recommended to at cancel the identify function.
    /// </summary>
    /// <param name="boxId"></param>
    /// <returns></returns>
    internal async Task ResetIdentifyNodeAsync(string boxId)
    {
        try
        {
            if (_hubConnector != null && _hubConnector.ConnectionState == HubConnectionState.Connected)
            {
                // Sent only with a connected hub; errors are logged only.
                await GetConnectedCoreApi().StopIdentifyNodeAsync(boxId);
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex.EnrichPossibleApiException(), "Exception in ConnectionService ResetIdentifyNodeAsync.");
        }
    }

    /// <summary>
    /// Show a small grid of hints in the hints viewer for the duration specified in the hintModel.
    /// </summary>
    /// <param name="hintModel"></param>
    /// <returns></returns>
    internal async Task ShowHint(HintModel hintModel)
    {
        try
        {
            if (_hubConnector != null && _hubConnector.ConnectionState == HubConnectionState.Connected)
            {
                // Light scenes are sent only for hints of type Light; other types send null.
                var dtoHint = new DtoHint { Text = hintModel.Text, AudioFile = hintModel.AudioFileName, ImageFile = hintModel.ImageFileName, VideoFile = hintModel.VideoFileName, LightScenes = hintModel.Type == HintType.Light ? hintModel.GetLightScenes() : null };
                await GetConnectedCoreApi().ShowHintAsync(dtoHint);
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex.EnrichPossibleApiException(), "Exception in ConnectionService GetDiscoveredHardware.");
        }
    }

    /// <summary>
    /// Applies a Core status received over SignalR to the designer's test mode.
    /// </summary>
    /// <param name="coreStatus"></param>
    public void SetCoreStatus(Calvavio.ErcBasics.Dtos.DtoErcCoreStatus coreStatus)
    {
        // Runs on the dispatcher; without an application object nothing happens.
        Application.Current?.Dispatcher.InvokeAsync(() =>
        {
            // Each distinct error is shown once. A later status without an error resets the stored
            // value, so the same error appearing again is shown again.
            if (coreStatus.ConfigurationLoadError != _shownConfigurationLoadError)
            {
                _shownConfigurationLoadError = coreStatus.ConfigurationLoadError;
                // A null or empty error only updates the stored value.
                if (!string.IsNullOrEmpty(coreStatus.ConfigurationLoadError))
                {
                    RadMessageBox.Show(
                        $"Core could not start the saved project.\n\n{coreStatus.ConfigurationLoadError}");
                }
            }
            // Maps Core modes to designer modes. Configured with the released configuration, and
            // unknown modes, leave TestMode unchanged.
            switch (coreStatus.ErcMode)
            {
                case ErcMode.DesignerOrNone:
                    _model.TestMode = TestMode.Connected;
                    break;

                case ErcMode.Configured:
                    if (coreStatus.UsingReleasedConfig == false)
                    {
                        _model.TestMode = TestMode.Configured;
                    }
                    break;
                case ErcMode.Active:
                    // Active with the released configuration is live; otherwise it is a test run.
                    if (coreStatus.UsingReleasedConfig == true)
                    {
                        _model.TestMode = TestMode.LiveOperational;
                    }
                    else
                    {
                        _model.TestMode = TestMode.TestOperational;
                    }
                    break;
            }
            // The logs console is updated for every status, using this connection's base address.
            RoomDirector.Instance.LogicsConsoleViewModel.ApplyCoreLogStatus(_baseUrl, coreStatus.ErcMode, coreStatus.UsingReleasedConfig, coreStatus.RoomName);
            Log.Information("Set ErcCore Status. Status: {Status}, TestMode: {TestMode}", coreStatus.ErcMode, _model.TestMode);
        });
    }

    /// <summary>
    /// Synchronize files and add new configured update.
    /// Called at a sync or transfer function.
    /// </summary>
    /// <param name="useReleasedConfig"></param>
    /// <returns></returns>
    private async Task SyncFilesWithServerAsync(bool useReleasedConfig)
    {
        // Device files go first, then video, audio, image and light effects. Each call throws on
        // failure, which skips the categories after it.
        await SyncDeviceFilesWithServerAsync(useReleasedConfig);
        await SyncMediaFilesWithServerAsync(FileCategory.Video, useReleasedConfig);
        await SyncMediaFilesWithServerAsync(FileCategory.Audio, useReleasedConfig);
        await SyncMediaFilesWithServerAsync(FileCategory.Image, useReleasedConfig);
        await SyncMediaFilesWithServerAsync(FileCategory.LightEffect, useReleasedConfig);
    }

    private async Task SyncMediaFilesWithServerAsync(FileCategory fileCategory, bool useReleasedConfig)
    {
        // Local files of the category come from the media manager.
        var localFiles = MediaManager.Instance.GetFileInfoList(fileCategory);
        await SyncFilesWithServerAsync(fileCategory.ToString(), localFiles, useReleasedConfig);
    }

    private async Task SyncDeviceFilesWithServerAsync(bool useReleasedConfig)
    {
        var localFiles = new List<FileInfoModel>();
        foreach (var device in RoomDirector.Instance.DeviceViewModel.ItemCollection)
        {
            if (!string.IsNullOrEmpty(device.CustomizableFilesDirName))
            {
                var path = Path.Combine(RoomDirector.Instance.DeviceViewModel.DeviceFilesPath, device.CustomizableFilesDirName);
                // Only devices with a customizable files directory contribute; each passes its id
                // plus an underscore as a prefix.
                FileHelper.GetFileInfoList(localFiles, path, device.Id + "_");
            }
        }
        await SyncFilesWithServerAsync("Device", localFiles, useReleasedConfig);
    }

    /// <summary>
    /// The (service side) Core API allows to inventorize files, so we can only sync changed files and date info.
    /// </summary>
    /// <param name="fileCategoryName"></param>
    /// <param name="localFiles"></param>
    /// <param name="useReleasedConfig"></param>
    /// <returns></returns>
    private async Task SyncFilesWithServerAsync(string fileCategoryName, List<FileInfoModel> localFiles, bool useReleasedConfig)
    {
        // The shared progress model is shown during the transfer and hidden in finally.
        ProgressModel progress = RoomDirector.Instance.Progress;
        progress.Title = $"Transferring {fileCategoryName.ToLower()} files.";
        progress.Subject = "";
        progress.Value = 0;
        progress.Active = true;
        try
        {
            // Core's inventory of this category, for either the test set or the released set.
            var serverFiles = await GetConnectedCoreApi().FileGetFileInfoListAsync(fileCategoryName, useReleasedConfig);
            var newSeverFiles =  serverFiles.Select(dto => new FileInfoModel
                                    {
                                        FileName = dto.FileName,
                                        FilePath = string.Empty,
                                        FileLength = dto.FileLength,
                                        CreationTimeUnixUtc = dto.CreationTimeUnixUtc,
                                        ModifiedTimeUnixUtc = dto.ModifiedTimeUnixUtc
                                    }).ToList(); 

            if (newSeverFiles != null)
            {
                // first send the new or changed local files to the server
                var filesToSend = localFiles.Where(lf => !newSeverFiles.Any(sf => sf.FileName == lf.FileName && sf.ModifiedTimeUnixUtc == lf.ModifiedTimeUnixUtc)).ToList();
                // Files are sent when the server has no entry with the same name and modification
                // time; for example, a local file changed after the server copy is sent again.
                // Size and creation time are not compared.
                double maxCount = filesToSend.Count();
                double count = 0;
                foreach (var localFile in filesToSend)
                {
                    progress.Subject = localFile.FileName;
                    var fileFullPath = localFile.FilePath;
                    // Timestamps sent are read from disk at send time, not taken from the local
                    // list.
                    FileInfo fileInfoLoc = new FileInfo(fileFullPath);
                    var fileCreationTime = new DateTimeOffset(fileInfoLoc.CreationTimeUtc).ToUnixTimeMilliseconds();
                    var fileModifiedTime = new DateTimeOffset(fileInfoLoc.LastWriteTimeUtc).ToUnixTimeMilliseconds();
                    using (FileStream stream = new FileStream(fileFullPath, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete))
                    {
                        FileParameter fileParameter = new FileParameter(stream, localFile.FileName, "application/octet-stream");
                        await GetConnectedCoreApi().FileUploadFileAsync(fileCategoryName, useReleasedConfig, fileCreationTime, fileModifiedTime, fileParameter);
                        count++;
                        // Progress is in percent: after 3 of 4 files it is 75. With no files to
                        // send the loop body never runs.
                        progress.Value = (count * 100) / maxCount;
                    }
                }

                // Then if there are any files left on the server remove them
                var leftOverFilesOnServer = newSeverFiles.Where(sf => !localFiles.Any(lf => lf.FileName == sf.FileName));
                // Server files whose names are missing locally are deleted, matched by name only;
                // the call is made even when nothing is left over.
                await GetConnectedCoreApi().FileDeleteFilesAsync(fileCategoryName, useReleasedConfig, leftOverFilesOnServer.Select(td => td.FileName));
            }
        }
        catch (Exception ex) when (ex is Calvavio.ErcCoreWebClient.ApiException<Calvavio.ErcCoreWebClient.ProblemDetails> apiEx)
        {
            // API errors are rethrown with the category, the flag and the extracted API message.
            throw new Exception($"Exception syncing files. FileCategory: {fileCategoryName}, SavedConfig: {useReleasedConfig}. Exception: {apiEx.GetPossibleApiMessage()}");
        }
        catch (Exception ex)
        {
            // Other errors are rethrown with the nested messages of the original exception.
            throw new Exception($"Exception syncing files. FileCategory: {fileCategoryName}, SavedConfig: {useReleasedConfig}. Exception: {ex.GetNestedMessage()}");
        }
        finally
        {
            // The bar is set to 100 and held for 100 ms before it is hidden, on success or
            // failure.
            progress.Value = 100;
            await Task.Delay(100);
            progress.Active = false;
        }
    }

    internal void SetGameInfo(Calvavio.ErcBasics.Dtos.DtoGameInfo gameInfo)
    {
        // The game state is stored on the model before the info goes to any launcher.
        _model.GameState = gameInfo.GameState;
        // Only a run being launched by StartGameAsync has a subscriber here.
        DesignerRunGameInfo?.Invoke(gameInfo);
    }

    /// <summary>
    /// Reads device's supported audio card and input configurations by asking Core (which collects them locally).
    /// An error means that no audio extension is supported by Core yet.
    /// </summary>
    /// <param name="boxId"></param>
    /// <returns></returns>
    internal async Task<(string operatingSystem, List<AudioCardModel> audioCards, List<string> audioInputDevices)> GetAudioCapabilities(string boxId)
    {
        // Unlike most commands here, errors are not caught; callers receive the exception.
        if (_hubConnector != null && _hubConnector.ConnectionState == HubConnectionState.Connected)
        {
            var result = await GetConnectedCoreApi().GetAudioCapabilitiesAsync(boxId);
            var audioCards = result?.AudioCards?.Select(c => new AudioCardModel
            {
                Id = c.AudioCardId,
                IsAsio = c.IsAsio,
                OutputCount = c.OutputCount
            }).ToList() ?? new List<AudioCardModel>();
            var audioInputDevices = result?.AudioInputDevices?.ToList() ?? new List<string>();
            // Missing parts become "Unknown" and empty lists, so callers need not handle null.
            return (result?.OperatingSystem ?? "Unknown", audioCards, audioInputDevices);
        }
        else
        {
            throw new ErcException("No connection with the Calvavio server");
        }
    }
}
