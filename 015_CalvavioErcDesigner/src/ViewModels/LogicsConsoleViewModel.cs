/*
 * Shows logic log messages from a Core: one live log per configuration, plus paged historical
 * logfiles opened as extra documents. The workspace instance is itself the Test live log and
 * creates a second instance for the Active log; each document wraps one of these instances or a
 * per-file historical instance. Live messages are routed by ReceiveLiveMessage and built into
 * display messages, runs and major events by AppendLogMessage, which also enforces the size caps.
 * Archive operations set IsBusy, get a source from a factory, and after every await recheck the
 * connection, room, configuration and log generation, throwing so that ShowArchiveError reports
 * any change. Dependent properties are notified by hand wherever their inputs change.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Calvavio.ErcBasics.Dtos;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcDesigner.CoreConnection;

namespace Calvavio.ErcDesigner.ViewModels;

public class LogicsConsoleViewModel : INotifyPropertyChanged
{

	/// <summary>
	/// Called at the start of each archive operation, so each operation works with a fresh source;
	/// the internal constructor replaces this and _currentRoom.
	/// </summary>
	private Func<Services.ILogicLogArchiveSource> _archiveSourceFactory =
		Services.LogicLogArchiveSource.Current;
	/// <summary>
	/// Supplies the Test configuration's archive room; it is read again each time ArchiveRoomName
	/// is evaluated.
	/// </summary>
	private Func<string?> _currentRoom = () => RoomDirector.Instance.CurrentRoom?.RoomName;
	/// <summary>
	/// In the workspace instance, index 0 holds the live tab for the selected configuration and
	/// opened logfiles follow it; instances made by the private constructor leave this empty.
	/// </summary>
	public ObservableCollection<DataModels.LogicLogDocument> Documents { get; } = [];
	public ObservableCollection<DataModels.LogicLogFileItem> LogFiles { get; } = [];
	/// <summary>
	/// A null day count lists every file; the value reaches ListAsync as SelectedPeriod?.Days.
	/// </summary>
	public DataModels.LogicLogPeriod[] Periods { get; } =
	[
		new(7, "Last 7 days"),
		new(30, "Last 30 days"),
		new(null, "All files")
	];
	/// <summary>
	/// Holds the source that produced the current LogFiles list; it and _listedRoom are reset
	/// whenever that list is cleared, so OpenSelectedFileAsync only opens files from the place they
	/// were listed.
	/// </summary>
	private Services.ILogicLogArchiveSource? _listedSource;
	private DataModels.LogicLogDocument? _selectedDocument;
	private string? _listedRoom;
	private string _archiveMessage = "Connect to a Core, then refresh the logfile list.";
	private string _archiveError = "";
	private string _archiveStatus = "Historical snapshot";
	private string _selectedConfiguration = "Test";
	private DataModels.LogicLogFileItem? _selectedFile;
	private bool _busy;
	public event Action? ActiveLogChanging;
	public string SelectedConfiguration
	{

		get => _selectedConfiguration;
		set
		{

			// Only "Active" and "Test" are accepted, and repeats are ignored; the file list is
			// cleared because it belongs to the previous configuration's room.
			if ((value != "Active" && value != "Test") || value == _selectedConfiguration) return;
			_selectedConfiguration = value;
			LogFiles.Clear();
			SelectedFile = null;
			_listedSource = null;
			_listedRoom = null;
			// Replace the persistent live tab with the same target log; selection events leave its position unchanged.
			if (_activeLiveDocument != null)
			{

				// This is read before the swap, because the old live document then leaves
				// Documents and the SelectedDocument setter only accepts documents in the
				// collection.
				var selectedLive = SelectedDocument?.IsLive == true;
				var document = value == "Active" ? _activeLiveDocument : _testLiveDocument;
				Documents[0] = document;
				if (selectedLive) SelectedDocument = document;
			}
			Changed();
			Changed(nameof(LiveRuntimeText));
			Changed(nameof(IsActiveConfiguration));
			Changed(nameof(IsTestConfiguration));
		}
	}
	public DataModels.LogicLogPeriod? SelectedPeriod { get; set; }
	public bool IsActiveConfiguration
	{

		get => SelectedConfiguration == "Active";
		// Setting false is ignored, so a radio button that becomes unchecked cannot switch the
		// configuration back.
		set { if (value) SelectedConfiguration = "Active"; }
	}
	public bool IsTestConfiguration
	{

		get => SelectedConfiguration == "Test";
		set { if (value) SelectedConfiguration = "Test"; }
	}
	/// <summary>
	/// Active uses the room the Core reported; Test uses the room from _currentRoom.
	/// </summary>
	public string? ArchiveRoomName => SelectedConfiguration == "Active"
		? _activeRoomName : _currentRoom();
	public string ActiveConfigurationLabel => string.IsNullOrWhiteSpace(_activeRoomName)
		? "Active (unknown room)" : $"Active ({_activeRoomName})";
	public DataModels.LogicLogFileItem? SelectedFile
	{

		get => _selectedFile;
		set { _selectedFile = value; Changed(); Changed(nameof(CanOpenFile)); }
	}
	public bool IsBusy
	{

		get => _busy;
		private set
		{

			_busy = value;
			Changed();
			Changed(nameof(IsIdle));
			Changed(nameof(CanOpenFile));
			Changed(nameof(CanLoadEarlierMessages));
			PageChanged();
		}
	}
	public bool IsIdle => !IsBusy;
	public bool CanOpenFile => IsIdle && SelectedFile != null;
	/// <summary>
	/// Earlier messages are merged only into live logs, so this stays false while an archive
	/// document is selected.
	/// </summary>
	public bool CanLoadEarlierMessages => IsIdle && !IsArchiveSelected;
	public string ArchiveMessage
	{

		get => _archiveMessage;
		private set { _archiveMessage = value; Changed(); }
	}
	public string ArchiveError
	{

		get => _archiveError;
		private set { _archiveError = value; Changed(); }
	}
	/// <summary>
	/// Empty text means no Core; for example, a Core running Active while Test is selected gives
	/// "Core is running Active; Test live buffer is waiting."
	/// </summary>
	public string LiveRuntimeText => _liveCore == null ? ""
		: _runtimeConfiguration == null ? "No configuration loaded."
		: _runtimeConfiguration == SelectedConfiguration ? $"Core is running {_runtimeConfiguration}."
		: $"Core is running {_runtimeConfiguration}; {SelectedConfiguration} live buffer is waiting.";
	public DataModels.LogicLogDocument? SelectedDocument
	{

		get => _selectedDocument;
		set
		{

			// Null, unknown or unchanged documents are ignored; ActiveLogChanging fires while
			// ActiveLog still returns the old log.
			if (value == null || !Documents.Contains(value) || value == _selectedDocument) return;
			ActiveLogChanging?.Invoke();
			_selectedDocument = value;
			Changed();
			Changed(nameof(ActiveLog));
			PageChanged();
		}
	}
	public LogicsConsoleViewModel ActiveLog => SelectedDocument?.Log ?? this;
	public bool IsArchiveSelected => SelectedDocument?.IsLive == false;
	/// <summary>
	/// IsArchiveSelected is true only for a non-null document, which makes the null-forgiving
	/// access hold.
	/// </summary>
	public bool CanPreviousPage => IsIdle && IsArchiveSelected && SelectedDocument!.PageIndex > 0;
	/// <summary>
	/// Another page exists while the last read stopped before the snapshot length fixed at the
	/// first read, for example NextOffset 4096 against SnapshotLength 10000; with no Page the
	/// lifted comparison is false.
	/// </summary>
	public bool CanNextPage => IsIdle && IsArchiveSelected
		&& SelectedDocument!.Page?.NextOffset < SelectedDocument.Page?.SnapshotLength;
	public string PageText => !IsArchiveSelected ? ""
		: IsBusy ? "Loading logfile…" : $"Page {SelectedDocument!.PageIndex + 1} · snapshot";
	private readonly ObservableCollection<DataModels.LogicLogMessage> _logList = [];
	/// <summary>
	/// Message ids already shown, used to drop repeats; trimmed entries are removed from it so they
	/// may arrive again.
	/// </summary>
	private readonly HashSet<string> _liveMessageIds = [];
	public ObservableCollection<DataModels.LogicLogRun> Runs { get; } = [];
	/// <summary>
	/// Run number 0 always sits at Runs[0] and collects every major event, whichever run it belongs
	/// to.
	/// </summary>
	private DataModels.LogicLogRun _allEvents = new(0, null);
	private DataModels.LogicLogRun? _currentRun;
	private int _nextRunNumber;
	private DataModels.LogicLogRun? _selectedRun;
	private DataModels.LogicLogMessage? _selectedMajorEvent;
	private DataModels.LogicLogMessage? _selectedLogMessage;
	private bool _isFollowingTail = true;
	/// <summary>
	/// _runtimeConfiguration is "Active", "Test" or null when nothing runs; _liveRoom and
	/// _liveFileId name the room and logfile the live messages came from.
	/// </summary>
	private string? _liveCore, _runtimeConfiguration, _activeRoomName, _liveRoom, _liveFileId;
	/// <summary>
	/// Incremented on every clear; MergeLiveFileAsync compares it to detect a clear that happened
	/// while it awaited pages.
	/// </summary>
	private int _logGeneration;
	/// <summary>
	/// Once history is merged, the message and run caps stop applying and new messages are marked
	/// historical.
	/// </summary>
	private bool _loadedLiveHistory;
	/// <summary>
	/// Non-null only while MergeLiveFileAsync runs; it collects messages appended during the page
	/// reads so they survive the clear and replay.
	/// </summary>
	private List<DtoLogicLogMessage>? _historyArrivals;
	private LogicsConsoleViewModel? _activeLive;
	private DataModels.LogicLogDocument? _activeLiveDocument, _testLiveDocument;
	/// <summary>
	/// Test wraps this instance and Active wraps a second one; only the Test tab is added here, and
	/// SelectedConfiguration swaps it later. The field is set directly so no events fire during
	/// construction.
	/// </summary>
	private void InitializeWorkspace()
	{

		SelectedPeriod = Periods[0];
		_activeLive = new LogicsConsoleViewModel(false);
		_activeLiveDocument = new DataModels.LogicLogDocument
		{ IsLive = true, Title = "Live · Active", Log = _activeLive };
		_testLiveDocument = new DataModels.LogicLogDocument
		{ IsLive = true, Title = "Live · Test", Log = this };
		Documents.Add(_testLiveDocument);
		_selectedDocument = _testLiveDocument;
	}
	public LogicsConsoleViewModel() : this(false)
	{

		InitializeWorkspace();
	}
	/// <summary>
	/// Chains to the public constructor, so the workspace exists before the factories are replaced.
	/// </summary>
	internal LogicsConsoleViewModel(
		Func<Services.ILogicLogArchiveSource> source,
		Func<string?> currentRoom) : this()
	{

		_archiveSourceFactory = source;
		_currentRoom = currentRoom;
	}
	/// <summary>
	/// Routing examples: Configuration "Production" goes to the Active log; a null configuration
	/// with fallback "Active" also goes there; "Test" always stays in this log.
	/// </summary>
	internal void ReceiveLiveMessage(DtoLogicLogMessage message, string fallbackConfiguration)
	{

		// An Active Core event is displayed in the fixed Active log even while the Test tab is selected.
		var activeMessage = message.Configuration is "Production" or "Active"
			|| (message.Configuration != "Test" && fallbackConfiguration == "Active");
		// Instances without an Active log keep every message themselves.
		var log = activeMessage ? _activeLive ?? this : this;
		if (activeMessage) UpdateActiveRoomName(message.RoomName);
		// Keep one room's live log, and let a new logfile replace the previous open file.
		if (!string.IsNullOrEmpty(message.RoomName) && log._liveRoom != message.RoomName)
		{

			if (log._liveRoom != null) log.ClearOwnLogMessages();
			log._liveRoom = message.RoomName;
		}
		// A different logfile id starts a fresh log, while a null id keeps the current file, as in
		// the next two assignments.
		if (message.LogFileId != null && log._liveFileId != null
			&& message.LogFileId != log._liveFileId) log.ClearOwnLogMessages();
		log._liveFileId = message.LogFileId ?? log._liveFileId;
		log._liveRoom = message.RoomName ?? log._liveRoom;
		log.AppendLogMessage(message);
	}
	internal void SetLiveRuntimeContext(string? core, bool? active)
	{

		var coreChanged = core != _liveCore;
		if (_liveCore != null && coreChanged)
		{

			ClearLogMessages();
			_activeRoomName = null;
			Changed(nameof(ActiveConfigurationLabel));
		}
		_liveCore = core;
		string? configuration = active == null ? null : active.Value ? "Active" : "Test";
		if (!coreChanged && _runtimeConfiguration == configuration) return;
		_runtimeConfiguration = configuration;
		SelectedConfiguration = configuration ?? "Test";
		Changed(nameof(LiveRuntimeText));
	}
	internal void ApplyCoreLogStatus(
		string? core,
		ErcMode mode,
		bool usingReleasedConfig,
		string? roomName = null)
	{

		// Only Prepared and Running count as running, and other modes report no configuration; the
		// room is taken only from a running released configuration.
		bool coreRunning = mode is ErcMode.Prepared or ErcMode.Running;
		SetLiveRuntimeContext(core, coreRunning ? usingReleasedConfig : null);
		if (usingReleasedConfig && coreRunning) UpdateActiveRoomName(roomName);
	}
	private void UpdateActiveRoomName(string? roomName)
	{

		if (string.IsNullOrWhiteSpace(roomName) || SameRoom(_activeRoomName, roomName)) return;
		_activeRoomName = roomName;
		Changed(nameof(ActiveConfigurationLabel));
		if (SelectedConfiguration == "Active") InvalidateArchiveRoom();
	}
	private void PageChanged()
	{

		Changed(nameof(IsArchiveSelected));
		Changed(nameof(CanPreviousPage));
		Changed(nameof(CanNextPage));
		Changed(nameof(PageText));
		Changed(nameof(CanLoadEarlierMessages));
	}
	public async Task RefreshFilesAsync()
	{

		if (IsBusy) return;
		ArchiveError = "";
		IsBusy = true;
		LogFiles.Clear();
		SelectedFile = null;
		_listedSource = null;
		_listedRoom = null;
		try
		{

			var room = ArchiveRoomName;
			if (string.IsNullOrWhiteSpace(room))
			{

				ArchiveMessage = SelectedConfiguration == "Active"
					? "The Core has not reported its Active room yet."
					: "Open a room to view its logfiles.";
				return;
			}
			var source = _archiveSourceFactory();
			var configuration = SelectedConfiguration;
			var files = await source.ListAsync(configuration == "Active",
				SelectedPeriod?.Days);
			RequireCurrent(source);
			if (configuration != SelectedConfiguration)
				throw new InvalidOperationException("The configuration changed. Refresh the logfile list.");
			RequireRoom(room);
			_listedSource = source;
			_listedRoom = room;
			// Only the current room's production/test logfiles are offered.
			foreach (var file in files.Where(file => SameRoom(file.RoomName, room))) LogFiles.Add(new(file));
			ArchiveMessage = LogFiles.Count == 0
				? "No logfiles for the current room in this period."
				: "Double-click a logfile or select Open.";
		}
		catch (Exception error) { ShowArchiveError(error); }
		finally { IsBusy = false; }
	}
	internal void NotifyArchiveRoomChanged()
	{

		// The explicit Active configuration is independent of the room owned by this designer.
		if (SelectedConfiguration == "Test") InvalidateArchiveRoom();
	}
	private void InvalidateArchiveRoom()
	{

		LogFiles.Clear();
		SelectedFile = null;
		_listedSource = null;
		_listedRoom = null;
		ArchiveError = "";
		ArchiveMessage = "Refresh to view logfiles for the current room.";
		Changed(nameof(ArchiveRoomName));
	}
	/// <summary>
	/// A blank first room never matches, not even another blank one; "Lab" and "lab" match.
	/// </summary>
	private static bool SameRoom(string? first, string? second) =>
		!string.IsNullOrWhiteSpace(first) && string.Equals(first, second, StringComparison.OrdinalIgnoreCase);
	private void RequireRoom(string room)
	{

		if (!SameRoom(room, ArchiveRoomName))
			throw new InvalidOperationException("The room changed. Refresh the logfile list.");
	}
	public async Task OpenSelectedFileAsync()
	{

		if (!CanOpenFile || _listedSource == null) return;
		ArchiveError = "";
		var source = _listedSource;
		var file = SelectedFile!.File;
		var room = _listedRoom!;
		if (!SameRoom(room, ArchiveRoomName) || !SameRoom(file.RoomName, room))
		{

			InvalidateArchiveRoom();
			ArchiveMessage = "The room changed. Refresh the logfile list.";
			return;
		}
		var open = Documents.FirstOrDefault(document => !document.IsLive
			&& document.CoreId == source.CoreId && document.File.Configuration == file.Configuration
			&& document.File.Id == file.Id);
		if (file.IsCurrent)
		{

			// LoadLiveFileAsync sets IsBusy itself, because this path returns before IsBusy is set
			// below.
			await LoadLiveFileAsync(source, file, room);
			return;
		}
		if (open != null) { SelectedDocument = open; return; }
		IsBusy = true;
		try
		{

			RequireCurrent(source);
			var page = await source.ReadAsync(file.Configuration == "Production", file.Id, 0);
			RequireCurrent(source);
			// The file became current after it was listed, so it is merged into the live log
			// instead.
			if (page.IsCurrent)
			{

				await MergeLiveFileAsync(source, file, room);
				return;
			}
			var document = new DataModels.LogicLogDocument
			{
				CoreId = source.CoreId,
				File = file,
				Title = $"{file.RoomName} · {file.FileDate} · {DataModels.LogicLogDocument.ConfigurationName(file.Configuration)}",
				Log = new LogicsConsoleViewModel(true)
			};
			// Rechecked after the awaits, just before the document becomes visible.
			RequireRoom(room);
			ApplyPage(document, page, 0);
			Documents.Add(document);
			SelectedDocument = document;
			ArchiveMessage = "Logfile opened. Live messages continue in the Live tab.";
		}
		catch (Exception error) { ShowArchiveError(error); }
		finally { IsBusy = false; }
	}
	public async Task LoadEarlierMessagesAsync()
	{

		if (!CanLoadEarlierMessages) return;
		ArchiveError = "";
		IsBusy = true;
		try
		{

			var room = ArchiveRoomName;
			var configuration = SelectedConfiguration;
			if (string.IsNullOrWhiteSpace(room))
				throw new InvalidOperationException("No room is available for this configuration.");
			var source = _archiveSourceFactory();
			var files = await source.ListAsync(configuration == "Active");
			RequireCurrent(source);
			RequireRoom(room);
			if (configuration != SelectedConfiguration)
				throw new InvalidOperationException("The configuration changed. Try again.");
			var file = files.FirstOrDefault(file => file.IsCurrent && SameRoom(file.RoomName, room));
			if (file == null)
				throw new InvalidOperationException(
					"There is no current logfile for this room and configuration. Older logs can be opened from Logfiles.");
			await MergeLiveFileAsync(source, file, room);
		}
		catch (Exception error) { ShowArchiveError(error); }
		finally { IsBusy = false; }
	}
	private async Task LoadLiveFileAsync(
		Services.ILogicLogArchiveSource source,
		DtoLogicLogFile file,
		string room)
	{

		ArchiveError = "";
		IsBusy = true;
		try { await MergeLiveFileAsync(source, file, room); }
		catch (Exception error) { ShowArchiveError(error); }
		finally { IsBusy = false; }
	}
	private async Task MergeLiveFileAsync(
		Services.ILogicLogArchiveSource source,
		DtoLogicLogFile file,
		string room)
	{

		var configuration = SelectedConfiguration;
		var target = configuration == "Active" ? _activeLive! : this;
		var generation = target._logGeneration;
		target._historyArrivals = [];
		try
		{

			List<DtoLogicLogMessage> messages = [];
			long offset = 0;
			long? snapshot = null;
			var skipped = 0;
			bool more;
			do
			{

				RequireCurrent(source);
				RequireRoom(room);
				if (configuration != SelectedConfiguration || target._logGeneration != generation)
					throw new InvalidOperationException("The live log changed while loading. Try again.");
				var page = await source.ReadAsync(file.Configuration == "Production",
					file.Id, offset, snapshot);
				RequireCurrent(source); RequireRoom(room);
				if (!page.IsCurrent || configuration != SelectedConfiguration
					|| target._logGeneration != generation
					|| target._liveFileId != null
					&& target._liveFileId != file.Id)
					throw new InvalidOperationException(
						"The current logfile changed while loading. Refresh and try again.");
				// The first page fixes the snapshot, and later reads pass it on; for example, with
				// SnapshotLength 50000 reading continues until NextOffset reaches 50000, even
				// while the file grows.
				var captured = snapshot ?? (snapshot = page.SnapshotLength).Value;
				messages.AddRange(page.Messages);
				skipped += page.SkippedLines;
				more = page.NextOffset < captured;
				// A page that does not advance the offset would loop forever.
				if (more && page.NextOffset <= offset)
					throw new InvalidOperationException("The logfile could not be read completely. Try again.");
				offset = page.NextOffset;
			}
			while (more);
			// Each identity maps to the positions where it occurs, queued so that repeated
			// identities pair up in order.
			var historicalMessageIds = messages
				.Select((message, index) => (Key: LogIdentity(message), Index: index))
				.GroupBy(item => item.Key)
				.ToDictionary(group => group.Key,
					group => new Queue<int>(group.Select(item => item.Index)));
			// Messages already shown, plus those that arrived during loading, replace their
			// historical copy at its position or are appended at the end; Distinct drops arrivals
			// that are also in LogList, and messages from another room are skipped.
			foreach (var previous in target.LogList.Select(message => message.Original)
				.Concat(target._historyArrivals).Where(message => message != null).Distinct().ToArray())
			{

				if (target._liveRoom != null && !SameRoom(target._liveRoom, room)) continue;
				var key = LogIdentity(previous!);
				if (historicalMessageIds.TryGetValue(key, out var duplicates) && duplicates.Count > 0)
					messages[duplicates.Dequeue()] = previous!;
				else messages.Add(previous!);
			}
			// Captured because the clear resets IsFollowingTail.
			var following = target.IsFollowingTail;
			target.HistoryMerging?.Invoke();
			target.ClearOwnLogMessages();
			// Set before the replay so the caps do not trim the merged history and replayed
			// messages are marked historical; the clear also emptied the id set, so the replay
			// deduplicates afresh.
			target._loadedLiveHistory = true;
			target._liveRoom = room;
			target._liveFileId = file.Id;
			target.IsFollowingTail = following;
			foreach (var message in messages) target.AppendLogMessage(message);
			target.HistoryMerged?.Invoke();
			target.Changed(nameof(HistoryLimitText));
			SelectedDocument = configuration == "Active" ? _activeLiveDocument : _testLiveDocument;
			ArchiveMessage = "Earlier messages loaded into Live." +
				(skipped > 0 ? $" {skipped} unreadable lines skipped." : "");
		}
		finally { target._historyArrivals = null; }
	}
	public void CloseDocument(DataModels.LogicLogDocument? document)
	{

		// Live tabs cannot be closed; the selection moves to Documents[0] first, because the
		// setter rejects a document that has left the collection.
		if (document == null || document.IsLive || IsBusy) return;
		if (SelectedDocument == document) SelectedDocument = Documents[0];
		Documents.Remove(document);
	}
	public async Task ChangePageAsync(bool next)
	{

		if (next ? !CanNextPage : !CanPreviousPage) return;
		ArchiveError = "";
		var document = SelectedDocument!;
		IsBusy = true;
		try
		{

			var source = _archiveSourceFactory();
			RequireCurrent(source);
			if (source.CoreId != document.CoreId)
				throw new InvalidOperationException(
					"Reconnect to the Core that supplied this log to load another page.");
			var index = document.PageIndex + (next ? 1 : -1);
			var offset = next ? document.Page!.NextOffset : document.Offsets[index];
			var page = await source.ReadAsync(document.File.Configuration == "Production",
				document.File.Id, offset, document.Page!.SnapshotLength);
			RequireCurrent(source);
			ApplyPage(document, page, index);
			// The Log object is unchanged, so the notification is raised explicitly to refresh
			// views bound to it.
			if (SelectedDocument == document) Changed(nameof(ActiveLog));
			PageChanged();
		}
		catch (Exception error) { ShowArchiveError(error); }
		finally { IsBusy = false; }
	}
	private static void ApplyPage(
		DataModels.LogicLogDocument document,
		DtoLogicLogPage page,
		int index)
	{

		var log = document.Log;
		log.ClearLogMessages();
		foreach (var message in page.Messages) log.AppendLogMessage(message);
		log.IsFollowingTail = false;
		log._archiveStatus = $"Historical snapshot · {page.Messages.Length:N0} messages · events in this page" +
			(page.SkippedLines > 0 ? $" · {page.SkippedLines} unreadable lines skipped" : "") +
			(page.IncompleteTail ? " · incomplete final line omitted" : "");
		log.Changed(nameof(HistoryLimitText));
		document.Page = page;
		document.PageIndex = index;
		document.ScrollOffset = 0;
		if (document.Offsets.Count <= index) document.Offsets.Add(page.Offset);
	}
	private static void RequireCurrent(Services.ILogicLogArchiveSource source)
	{

		if (!source.IsCurrent)
			throw new InvalidOperationException("The Core connection changed. Refresh the logfile list.");
	}
	private void ShowArchiveError(Exception error)
	{

		ArchiveError = error is OperationCanceledException
			? "The Core did not respond in time. Refresh and try again."
			: error.Message;
		ArchiveMessage = ArchiveError;
	}
	/// <summary>
	/// Historical logs show their page status; a live log shows a note only after history has been
	/// merged.
	/// </summary>
	public string HistoryLimitText => IsHistorical ? _archiveStatus :
		(_loadedLiveHistory ? "Earlier messages loaded" : "");
	public bool IsHistorical { get; }
	internal event Action? HistoryMerging, HistoryMerged;
	public ObservableCollection<DataModels.LogicLogMessage> LogList => _logList;
	/// <summary>
	/// Shows the selected run's events, or all events when no run is selected.
	/// </summary>
	public ObservableCollection<DataModels.LogicLogMessage> MajorEvents =>
		_selectedRun?.Events ?? _allEvents.Events;
	public DataModels.LogicLogRun? SelectedRun
	{

		get => _selectedRun;
		set => SelectRun(value, true);
	}
	public DataModels.LogicLogMessage? SelectedMajorEvent
	{
		get => _selectedMajorEvent;
		set
		{

			// Selecting a major event also scrolls the main log to it.
			if (value == _selectedMajorEvent) return;
			_selectedMajorEvent = value;
			Changed(nameof(SelectedMajorEvent));
			if (value != null) NavigateTo(value);
		}
	}
	public DataModels.LogicLogMessage? SelectedLogMessage
	{

		get => _selectedLogMessage;
		set
		{

			if (value == _selectedLogMessage) return;
			_selectedLogMessage = value;
			Changed(nameof(SelectedLogMessage));
		}
	}
	public bool IsFollowingTail
	{

		get => _isFollowingTail;
		set
		{

			if (value == _isFollowingTail) return;
			_isFollowingTail = value;
			Changed(nameof(IsFollowingTail));
		}
	}
	private void SelectRun(DataModels.LogicLogRun? run, bool navigate)
	{

		if (run == null || run == _selectedRun || !Runs.Contains(run)) return;
		_selectedRun = run;
		_selectedMajorEvent = null;
		Changed(nameof(SelectedRun));
		Changed(nameof(SelectedMajorEvent));
		Changed(nameof(MajorEvents));
		if (navigate && run.StartMessage != null) NavigateTo(run.StartMessage);
	}
	public void NavigateTo(DataModels.LogicLogMessage? message)
	{

		if (message == null || !_logList.Contains(message)) return;
		// Manual navigation from the right-hand panels pauses auto-follow, so newly arriving messages don't dilute the user's view.
		IsFollowingTail = false;
		SelectedLogMessage = message;
		NavigationRequested?.Invoke(message);
	}
	public event Action<DataModels.LogicLogMessage>? NavigationRequested;
	private void Changed([CallerMemberName] string? name = null) =>
		PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
	public event PropertyChangedEventHandler? PropertyChanged;
	private LogicsConsoleViewModel(bool historical)
	{

		IsHistorical = historical;
		// A live room shows its newest events first; a historical file starts from its oldest event.
		_isFollowingTail = !historical;
		Runs.Add(_allEvents);
		_selectedRun = _allEvents;
	}
	/// <summary>
	/// A LiveOperational connection gives the fallback "Active"; any other mode gives "Test".
	/// </summary>
	internal void AddLogMessage(DtoLogicLogMessage logMessage) =>
		ReceiveLiveMessage(logMessage, CoreConnection.ConnectionService.Instance.ConnectionModel
			.TestMode == TestMode.LiveOperational ? "Active" : "Test");

	internal void AppendLogMessage(DtoLogicLogMessage logMessage)
	{

		if (!string.IsNullOrEmpty(logMessage.MessageId) && !_liveMessageIds.Add(logMessage.MessageId)) return;
		_historyArrivals?.Add(logMessage);
		var levelText = logMessage.LogLevel switch
		{

			LogicLogLevel.UserInfo or LogicLogLevel.ScriptInfo or LogicLogLevel.GameInfo => "[INF]",
			LogicLogLevel.Warning => "[WRN]",
			LogicLogLevel.Error => "[ERR]",
			_ => "[...]"
		};
		var message = new DataModels.LogicLogMessage
		{
			Original = logMessage,
			Time = logMessage.Time,
			TimestampUtc = logMessage.TimestampUtc,
			TimestampLocal = logMessage.TimestampLocal,
			IsHistorical = IsHistorical || _loadedLiveHistory,
			EventKind = logMessage.EventKind,
			ComponentId = logMessage.ComponentId,
			ComponentName = logMessage.ComponentName,
			LogLevel = logMessage.LogLevel,
			LogLevelText = levelText,
			Subject = logMessage.Subject,
			Source = logMessage.Source,
			IsOperatorAction = logMessage.IsOperatorAction,
			Message = FormatMessage(logMessage)
		};
		// Runs are numbered 1, 2 and so on. A new run is auto-selected only while the tail is
		// followed and the user was on the current run or no run existed yet.
		if ((message.EventKind & LogicLogEventKind.RunStarted) != 0)
		{

			var followCurrentRun = IsFollowingTail && (Runs.Count == 1 || _selectedRun == _currentRun);
			_currentRun = new DataModels.LogicLogRun(++_nextRunNumber, message);
			Runs.Add(_currentRun);
			if (followCurrentRun) SelectRun(_currentRun, false);
		}
		// Messages before the first run get run 0.
		message.RunNumber = _currentRun?.Number ?? 0;
		_logList.Add(message);
		if (message.IsMajorEvent)
		{

			_allEvents.Events.Add(message);
			_currentRun?.Events.Add(message);
		}
		// History is capped separately from the Runs list so the oldest live run remains navigable while its events age out.
		while (!_loadedLiveHistory && _logList.Count > MaximumMessages)
		{

			var removed = _logList[0];
			if (removed.Original?.MessageId != null) _liveMessageIds.Remove(removed.Original.MessageId);
			_logList.RemoveAt(0);
			_allEvents.Events.Remove(removed);
			foreach (var run in Runs.Where(run => run.Number == removed.RunNumber))
				run.Events.Remove(removed);
			if (SelectedLogMessage == removed) SelectedLogMessage = null;
			if (SelectedMajorEvent == removed) SelectedMajorEvent = null;
		}
		// At most 200 runs are kept after the all-events entry; the oldest, Runs[1], goes first,
		// and if it was selected the selection falls back to all events.
		while (!IsHistorical && !_loadedLiveHistory && Runs.Count > MaximumRuns + 1)
		{

			var obsolete = Runs[1];
			Runs.RemoveAt(1);
			if (_selectedRun == obsolete) SelectRun(_allEvents, false);
		}
	}
	internal static string FormatMessage(DtoLogicLogMessage message) =>
		message.IsOperatorAction ? $"{message.Message} — by Operator" : message.Message;
	internal const int MaximumMessages = 10000, MaximumRuns = 200;
	/// <summary>
	/// Clears both live logs and forgets their rooms.
	/// </summary>
	internal void ClearLogMessages()
	{

		ClearOwnLogMessages();
		_activeLive?.ClearOwnLogMessages();
		_liveRoom = null;
		if (_activeLive != null) _activeLive._liveRoom = null;
	}
	private void ClearOwnLogMessages()
	{

		_logGeneration++;
		_liveFileId = null;
		_loadedLiveHistory = false;
		_liveMessageIds.Clear(); _currentRun = null; _nextRunNumber = 0;
		_selectedMajorEvent = null; SelectedLogMessage = null; _logList.Clear(); Runs.Clear();
		_allEvents = new DataModels.LogicLogRun(0, null);
		Runs.Add(_allEvents);
		_selectedRun = _allEvents;
		Changed(nameof(SelectedRun)); Changed(nameof(SelectedMajorEvent)); Changed(nameof(MajorEvents));
		Changed(nameof(HistoryLimitText));
		IsFollowingTail = !IsHistorical;
	}
	/// <summary>
	/// Without a MessageId the whole message serialized to JSON serves as its identity, so
	/// identical messages without ids share one identity.
	/// </summary>
	internal static string LogIdentity(DtoLogicLogMessage message) =>
		string.IsNullOrEmpty(message.MessageId) ? System.Text.Json.JsonSerializer.Serialize(message)
		: message.MessageId;
}
