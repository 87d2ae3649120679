/*
 * Runs the designer's AI chat panel for the current room. A prompt is added to the transcript with
 * a pending "Thinking..." message, passed to the work-item orchestrator with a trimmed
 * conversation history, and the result is shown as the assistant's reply: an answer, a
 * clarification or creation card, applied edits, or a newly created component. Every asynchronous
 * step captures `_chatGeneration`, the room and its own cancellation source, and checks them again
 * before touching state, so that a room switch, a new chat or a loaded chat makes older work
 * stale. `CancelCurrentContext` must run before a context is replaced. Each transcript is saved as
 * JSON in the room's "AI-Chats" folder, and the chat list is reloaded after each request.
 */
using System.IO;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Text.Json;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcDesigner.DataModels;
using Calvavio.ErcDesigner.Helpers;
using Calvavio.ErcDesigner.Types;
using Calvavio.ErcDesigner.Services.AISupport;
using Calvavio.ErcDesigner.Services.AISupport.Workflow;
using Calvavio.ErcDesigner.Services.Cloud;

namespace Calvavio.ErcDesigner.ViewModels
{
    /// <summary>
    /// View model for the chat panel. It must be constructed on the UI thread, because the
    /// constructor captures the current dispatcher, and history results are later marshalled back
    /// through that dispatcher.
    /// </summary>
    public class AISupportViewModel : INotifyPropertyChanged
    {
        // Upper bound for every AI service request, so a stuck request always ends with a visible
        // timeout message and releases the Send button.
        private static readonly TimeSpan SendTimeout = TimeSpan.FromMinutes(6);
        /// <summary>
        /// Sender label for assistant replies; the conversation history builder matches it exactly.
        /// </summary>
        private const string AiAssistantSender = "AI Assistant";
        /// <summary>
        /// Older sender label; `LoadChat` rewrites it to the current label so that loaded replies
        /// still count as assistant messages in the history.
        /// </summary>
        private const string LegacyAiAssistantSender = "AI Support";
        private readonly IAiSupportClient _aiSupportClient;
        private readonly AiDesignerToolService _toolService;
        private readonly AiWorkItemOrchestrator _workItemOrchestrator;
        /// <summary>
        /// Cancellation source of the request in flight. `IsCurrentRequest` compares it by
        /// reference, so replacing or nulling it is enough to make an older request stale.
        /// </summary>
        private CancellationTokenSource? _sendCancellationTokenSource;
        /// <summary>
        /// Context counter. `CancelCurrentContext` increments it, and asynchronous work compares it
        /// with the value it captured to tell whether its chat or room is still current.
        /// </summary>
        private long _chatGeneration;
        /// <summary>
        /// The single creation offer that a later prompt may resume. It is cleared whenever a
        /// prompt is sent, a plain question is attached or choices expire.
        /// </summary>
        private PendingComponentCreation? _pendingComponentCreation;

        /// <summary>
        /// Lets callers wait until queued transcript writes have reached disk.
        /// </summary>
        internal Task FlushChatHistoryAsync() => _chatHistory.FlushAsync();

        /// <summary>
        /// Sends a prompt through the same path as the Send button, but leaves the composer text
        /// alone.
        /// </summary>
        internal Task SubmitVerificationPromptAsync(string prompt) => SendUserPromptAsync(prompt, clearComposer: false);

        /// <summary>
        /// Reads the newest diagnostic record of the current chat; it is null when no request has
        /// run in this chat.
        /// </summary>
        internal string? LastVerificationOutcome => _chatDiagnostics.LastOrDefault()?.Outcome;

        internal string? LastVerificationPhase => _chatDiagnostics.LastOrDefault()?.LastPhase;

        internal string? LastVerificationErrorCategory => _chatDiagnostics.LastOrDefault()?.ErrorCategory;

        /// <summary>
        /// Flushes pending transcript writes so that a following list or read sees the latest
        /// files. A write failure is only logged, so reading older transcripts still goes ahead.
        /// </summary>
        private async Task WaitForHistoryWritesBeforeReadingAsync()
        {
            try
            {
                await _chatHistory.FlushAsync();
            }
            catch (IOException exception)
            {
                Serilog.Log.Warning(exception, "AI history write failed; existing transcripts remain readable");
            }
        }
        /// <summary>
        /// Shared edit service for normal replies. Apply, Undo and Reset by target id all go
        /// through this one instance.
        /// </summary>
        private readonly AiEditApplicationService _editApplicationService = new();
        private readonly AiChatHistoryStore _chatHistory = new();
        /// <summary>
        /// Captured at construction, which ties background history reads to the UI thread that
        /// created the view model.
        /// </summary>
        private readonly Dispatcher _dispatcher = Dispatcher.CurrentDispatcher;
        /// <summary>
        /// Custom collection type so that a loaded transcript can replace all messages with one
        /// Reset notification.
        /// </summary>
        private readonly ChatMessageCollection _messages = new();
        /// <summary>
        /// Cancellation source of the running history read, either a chat load or a list refresh.
        /// Each caller clears it only if it still holds its own source.
        /// </summary>
        private CancellationTokenSource? _historyCancellation;
        private string? _conversationId;
        public ObservableCollection<AISupportChatSummaryModel> Chats { get; } = new();
        private string? _currentChatFilePath;
        private string? _currentChatTitle;
        private string? _currentPrompt;
        /// <summary>
        /// `DateTime.MinValue` marks a chat that has no creation time yet; `SaveCurrentChat` then
        /// uses the save time instead.
        /// </summary>
        private DateTime _currentChatCreatedAt;
        /// <summary>
        /// True while the chat still has the automatic "New chat" title and may be renamed from a
        /// title generated by the AI.
        /// </summary>
        private bool _currentChatNeedsTitle;
        private bool _isSending;
        private bool _isChatListVisible;
        /// <summary>
        /// Per-chat request diagnostics, saved with the transcript and capped at the newest 100
        /// records.
        /// </summary>
        private List<AISupportRequestDiagnosticModel> _chatDiagnostics = [];
        /// <summary>
        /// Ids increase from 1, so 0 can mean "no intermediate phase visible".
        /// </summary>
        private int _nextIntermediatePhaseId;
        private int _currentVisibleIntermediatePhaseId;
        /// <summary>
        /// Set while `ReplaceAll` runs, so the `HasMessages` notification is raised once afterwards
        /// instead of from inside the Reset.
        /// </summary>
        private bool _replacingTranscript;
        private ListCollectionView? _visibleMessages;
        /// <summary>
        /// Incremented by each list refresh, so that only the newest refresh may fill `Chats`.
        /// </summary>
        private long _historyListGeneration;

        /// <summary>
        /// Invalidates everything tied to the current chat or room. Open cards are finalized and
        /// expired first, while commands still see the old generation. The counter is then
        /// incremented. Both cancellation sources are swapped to null before they are cancelled, so
        /// a request's `finally` block no longer matches its source and skips saving into the new
        /// context.
        /// </summary>
        internal void CancelCurrentContext()
        {
            FinalizeOpenEditChoices();
            ExpireComponentChoices();
            _chatGeneration++;
            CancelRequest(Interlocked.Exchange(ref _sendCancellationTokenSource, null));
            CancelRequest(Interlocked.Exchange(ref _historyCancellation, null));
            _editApplicationService.Reset();
            IsSending = false;
        }

        /// <summary>
        /// The owning method disposes its source in its own `finally` block, so a late cancel may
        /// hit a disposed source; that case is ignored.
        /// </summary>
        private static void CancelRequest(CancellationTokenSource? source)
        {
            try { source?.Cancel(); }
            catch (ObjectDisposedException) { }
        }

        /// <summary>
        /// Default wiring uses the client from the factory and a new tool service.
        /// </summary>
        public AISupportViewModel()
            : this(AiSupportClientFactory.Create(), new AiDesignerToolService())
        {
        }

        /// <summary>
        /// Builds the orchestrator from the same client and tool service, creates all commands, and
        /// subscribes to room and cloud changes. The final `LoadChatsForCurrentRoom` call, without
        /// a preferred path, starts a new chat and lists the saved chats of the room.
        /// </summary>
        public AISupportViewModel(IAiSupportClient aiSupportClient, AiDesignerToolService toolService)
        {
            _aiSupportClient = aiSupportClient;
            _toolService = toolService;
            _workItemOrchestrator = new AiWorkItemOrchestrator(_aiSupportClient, _toolService);
            SendCommand = new AsyncRelayCommand(SendPromptAsync, CanSendPrompt);
            NewChatCommand = new RelayCommand(StartNewChat);
            ToggleChatListCommand = new RelayCommand(() => IsChatListVisible = !IsChatListVisible);
            LoadChatCommand = new RelayCommand<AISupportChatSummaryModel>(LoadChat, chat => chat != null);
            ShowEditTargetCommand = new RelayCommand<AISupportChangeGroupModel>(ShowEditTarget, group => group != null);
            ApplyEditTargetCommand = new RelayCommand<AISupportChangeGroupModel>(ApplyEditTarget, group => group?.CanApply == true);
            UndoEditTargetCommand = new RelayCommand<AISupportChangeGroupModel>(UndoEditTarget, group => group?.CanUndo == true);
            // Raises `HasMessages` for every add, remove or clear, except during a transcript
            // replacement, which raises it once by itself.
            Messages.CollectionChanged += (_, _) =>
            {
                if (!_replacingTranscript) NotifyPropertyChanged(nameof(HasMessages));
            };
            // `PropertyChangedEventManager` uses weak event handlers, so the singletons do not
            // keep this view model alive. The empty property name subscribes to every property
            // change.
            PropertyChangedEventManager.AddHandler(RoomDirector.Instance, RoomDirector_PropertyChanged, string.Empty);
            PropertyChangedEventManager.AddHandler(CloudConnectionState.Instance, CloudConnectionState_PropertyChanged, string.Empty);
            LoadChatsForCurrentRoom();
        }

        public ObservableCollection<AISupportMessageModel> Messages => _messages;

        /// <summary>
        /// Created lazily on first access. Live filtering on `IsVisible` lets phase changes show or
        /// hide intermediate messages without the view being rebuilt.
        /// </summary>
        public ICollectionView VisibleMessages => _visibleMessages ??= new ListCollectionView(Messages)
        {
            Filter = value => value is AISupportMessageModel message && message.IsVisible,
            LiveFilteringProperties = { nameof(AISupportMessageModel.IsVisible) },
            IsLiveFiltering = true
        };

        public bool HasMessages => Messages.Count > 0;

        /// <summary>
        /// Raises change notification only when the title actually changes.
        /// </summary>
        public string? CurrentChatTitle
        {
            get => _currentChatTitle;
            set
            {
                if (_currentChatTitle != value)
                {
                    _currentChatTitle = value;
                    NotifyPropertyChanged(nameof(CurrentChatTitle));
                }
            }
        }

        public bool IsChatListVisible
        {
            get => _isChatListVisible;
            set
            {
                if (_isChatListVisible != value)
                {
                    _isChatListVisible = value;
                    NotifyPropertyChanged(nameof(IsChatListVisible));
                }
            }
        }

        /// <summary>
        /// Notifies on every assignment, even of the same value, and asks both command kinds to
        /// requery so that the Send button follows the prompt text.
        /// </summary>
        public string? CurrentPrompt
        {
            get => _currentPrompt;
            set
            {
                _currentPrompt = value;
                NotifyPropertyChanged(nameof(CurrentPrompt));
                (SendCommand as RelayCommand)?.RaiseCanExecuteChanged();
                (SendCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
            }
        }
        /// <summary>
        /// Requerying here releases or blocks Send, and also every card confirm command whose
        /// `CanExecute` checks `IsSending`.
        /// </summary>
        public bool IsSending
        {
            get => _isSending;
            set
            {
                if (_isSending != value)
                {
                    _isSending = value;
                    NotifyPropertyChanged(nameof(IsSending));
                    (SendCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
                }
            }
        }

        /// <summary>
        /// Caret and selection written by the view. `InsertPromptReference` reads and then moves
        /// them.
        /// </summary>
        public int PromptSelectionStart { get; set; }

        public int PromptSelectionLength { get; set; }

        /// <summary>
        /// Replaces the selection with the reference and pads it with spaces where a word would
        /// otherwise touch it. For example, with "ab cd", start 2, length 0 and reference "X", the
        /// prefix is a space because 'b' precedes the caret, and the suffix is empty because a
        /// space follows. The result is "ab X cd" with the caret at 4.
        /// </summary>
        public void InsertPromptReference(string reference)
        {
            var text = CurrentPrompt ?? string.Empty;
            // Clamping keeps a stale selection from the view inside the current text, so `Remove`
            // and `Insert` cannot go out of range.
            var start = Math.Clamp(PromptSelectionStart, 0, text.Length);
            var length = Math.Clamp(PromptSelectionLength, 0, text.Length - start);
            var prefix = start > 0 && !char.IsWhiteSpace(text[start - 1]) ? " " : "";
            var suffix = start + length == text.Length || !char.IsWhiteSpace(text[start + length]) ? " " : "";
            var inserted = prefix + reference + suffix;
            CurrentPrompt = text.Remove(start, length).Insert(start, inserted);
            PromptSelectionStart = start + inserted.Length;
            PromptSelectionLength = 0;
        }
        public ICommand SendCommand { get; }
        public ICommand NewChatCommand { get; }
        public ICommand ToggleChatListCommand { get; }
        public ICommand LoadChatCommand { get; }
        public ICommand ShowEditTargetCommand { get; }
        public ICommand ApplyEditTargetCommand { get; }
        public ICommand UndoEditTargetCommand { get; }

        /// <summary>
        /// Send needs an idle panel, AI availability for the designer and a non-blank prompt.
        /// </summary>
        private bool CanSendPrompt()
        {
            return !IsSending
                && CloudConnectionState.Instance.IsDesignerAiAvailable
                && !string.IsNullOrWhiteSpace(CurrentPrompt);
        }

        private Task SendPromptAsync()
        {
            // The prompt is trimmed before sending; a prompt of only whitespace never reaches
            // here, because `CanSendPrompt` rejects it.
            return SendUserPromptAsync(CurrentPrompt?.Trim(), clearComposer: true);
        }

        /// <summary>
        /// Main send path. It closes old cards, records a diagnostic entry, adds the user and
        /// pending messages, saves, and runs the workflow under a timeout. Afterwards it classifies
        /// the outcome and, only if the request is still current, releases Send, saves and
        /// refreshes the chat list.
        /// </summary>
        private async Task SendUserPromptAsync(string? prompt, bool clearComposer)
        {
            // Empty or null prompts do nothing, not even the editor save.
            if (string.IsNullOrEmpty(prompt))
                return;

            // Follow-up questions are evaluated against the logic the user can see in
            // the editor. A still-open editor buffer could otherwise make an edit that
            // was accepted just now invisible and produce a contradictory second edit.
            RoomDirector.Instance.LogicComponentViewModel.SaveOpenScripts();

            // Only the latest confirmation is resumable. Older cards are stale as soon as a later request has been agreed.
            var resumedCreation = _pendingComponentCreation;
            _pendingComponentCreation = null;
            // A stored creation offer is resumed only if the chat generation, the card's open
            // state and the room all still match. Otherwise it is discarded and the prompt is
            // treated as a fresh request.
            if (resumedCreation is not null && resumedCreation.Generation == _chatGeneration
                && resumedCreation.Card.IsOpen && ReferenceEquals(resumedCreation.Offer.Room, RoomDirector.Instance.CurrentRoom))
            {
                resumedCreation.Card.IsOpen = false;
                resumedCreation.Card.ConfirmCommand = null;
                resumedCreation.Card.Status = string.Empty;
            }
            else
            {
                resumedCreation = null;
            }

            // Closes every other open card silently. Because they are closed first, the following
            // `ExpireComponentChoices` call does not add "expired" text to cards that this prompt
            // superseded.
            foreach (var question in Messages.Select(message => message.ComponentConfirmation).Where(question => question?.IsOpen == true))
            {
                question!.IsOpen = false;
                question.ConfirmCommand = null;
                question.Status = string.Empty;
            }

            // Clears all stored confirm commands and ends open edit choices before the new answer
            // arrives.
            ExpireComponentChoices();
            FinalizeOpenEditChoices();

            // Assigns a file path for a new chat before the first save, so the user message below
            // is persisted.
            EnsureCurrentChat();

            var diagnosticId = CreateDiagnosticId();
            // The diagnostic scope spans the whole request and is disposed at the end of the
            // method; `Complete` is called in the `finally` block below.
            using var requestDiagnostics = AiRequestDiagnosticScope.Begin(diagnosticId);
            var diagnosticRecord = new AISupportRequestDiagnosticModel
            {
                DiagnosticId = diagnosticId,
                StartedAtUtc = requestDiagnostics.StartedAtUtc,
                Outcome = "Running",
                LastPhase = requestDiagnostics.LastPhase,
                DesignerVersion = typeof(AISupportViewModel).Assembly.GetName().Version?.ToString()
            };
            _chatDiagnostics.Add(diagnosticRecord);
            // Trims the oldest entries; for example, 101 records lose the first one, leaving 100.
            if (_chatDiagnostics.Count > 100)
                _chatDiagnostics.RemoveRange(0, _chatDiagnostics.Count - 100);

            Messages.Add(new AISupportMessageModel
            {
                Sender = "You",
                Text = prompt,
                IsVisible = true
            });
            if (clearComposer)
                CurrentPrompt = string.Empty;
            // Saving before the request starts keeps the user's prompt on disk even if the request
            // later fails or the app exits.
            SaveCurrentChat();

            var pendingMessage = new AISupportMessageModel
            {
                Sender = AiAssistantSender,
                Text = "Thinking...",
                IsPending = true,
                IsIntermediateOutput = true,
                IsVisible = true
            };
            Messages.Add(pendingMessage);
            // Gives the pending message a new phase id, which hides the intermediate output of
            // earlier requests.
            StartIntermediatePhase(pendingMessage);

            // Cancels any earlier send. Reassigning the field just below also makes that request's
            // `IsCurrentRequest` false.
            CancelRequest(_sendCancellationTokenSource);
            // The token cancels itself after `SendTimeout`, which ends the request even if the
            // service never answers.
            var requestCancellation = new CancellationTokenSource(SendTimeout);
            try
            {
                _sendCancellationTokenSource = requestCancellation;
                var generation = _chatGeneration;
                var room = RoomDirector.Instance.CurrentRoom;
                // A request is current only while the chat generation, the room object and the
                // send source all match what it captured.
                bool IsCurrentRequest() => generation == _chatGeneration
                    && ReferenceEquals(room, RoomDirector.Instance.CurrentRoom)
                    && ReferenceEquals(_sendCancellationTokenSource, requestCancellation);
                var outcome = "Running";
                Exception? failure = null;
                try
                {
                    IsSending = true;
                    await SendWithWorkItemWorkflowAsync(prompt, pendingMessage, requestCancellation.Token,
                        IsCurrentRequest,
                        resumedCreation);
                    outcome = "Succeeded";
                }
                catch (Exception exception) when (!IsCurrentRequest())
                {
                    outcome = "Cancelled";
                    failure = exception;
                }
                catch (OperationCanceledException exception)
                {
                    outcome = "TimedOut";
                    failure = exception;
                    pendingMessage.IsIntermediateOutput = false;
                    pendingMessage.ProgressDetailText = string.Empty;
                    pendingMessage.Text = AppendDiagnosticId("The AI Assistant request timed out.", diagnosticId);
                    pendingMessage.IsVisible = true;
                    HideIntermediateOutput();
                }
                catch (AiSupportCloudUnavailableException exception)
                {
                    outcome = "CloudUnavailable";
                    failure = exception;
                    pendingMessage.IsIntermediateOutput = false;
                    pendingMessage.ProgressDetailText = string.Empty;
                    pendingMessage.Text = AppendDiagnosticId($"The AI Assistant could not connect with your Cloud access. Reason: {exception.ErrorCode}" + (string.IsNullOrWhiteSpace(exception.Endpoint) ? "." : $" ({exception.Endpoint}).")
                        + " Check your server's Cloud connection and AI access, then try again.", diagnosticId);
                    pendingMessage.IsVisible = true;
                    HideIntermediateOutput();
                    await CloudConnectionState.Instance.RefreshAsync();
                }
                catch (Exception exception)
                {
                    outcome = "Failed";
                    failure = exception;
                    pendingMessage.IsIntermediateOutput = false;
                    pendingMessage.ProgressDetailText = string.Empty;
                    pendingMessage.Text = CreateUserFriendlyAiError(exception, diagnosticId);
                    pendingMessage.IsVisible = true;
                    HideIntermediateOutput();
                }
                finally
                {
                    // Diagnostics are completed in every case, including stale requests, so each
                    // record gets an outcome.
                    requestDiagnostics.Complete(outcome, failure);
                    CompleteDiagnosticRecord(diagnosticRecord, requestDiagnostics, outcome, failure);
                    // Cleared on every path, so `SaveCurrentChat`, which skips pending messages,
                    // can persist the final reply.
                    pendingMessage.IsPending = false;
                    // A cancelled request belongs to the chat or project it was submitted from.
                    // Its result must not mutate the replacement state after a context switch.
                    if (IsCurrentRequest())
                    {
                        _sendCancellationTokenSource = null;
                        IsSending = false;
                        SaveCurrentChat();
                        // Passing the current path refreshes the list without resetting the open
                        // chat.
                        LoadChatsForCurrentRoom(_currentChatFilePath);
                    }
                }
            }
            finally
            {
                // Disposed only after the `finally` block above has finished using the source for
                // its currency checks.
                requestCancellation?.Dispose();
            }
        }

        /// <summary>
        /// Maps an exception to chat text with the diagnostic id appended. The order matters:
        /// `AiComponentCreationException` derives from `InvalidOperationException` and must be
        /// matched before the generic `InvalidOperationException` branch, which would otherwise
        /// hide its rollback message.
        /// </summary>
        private static string CreateUserFriendlyAiError(Exception exception, string? diagnosticId)
        {
            // An id stored in the exception's Data dictionary is appended as a second diagnostic
            // line.
            var lightPatternDiagnosticId = exception?.Data["LightPatternDiagnosticId"] as string;
            string WithDiagnosticId(string message)
            {
                var result = AppendDiagnosticId(message, diagnosticId);
                return string.IsNullOrWhiteSpace(lightPatternDiagnosticId)
                    ? result
                    : result + $"\nLight Pattern diagnostic ID: {lightPatternDiagnosticId}";
            }

            if (exception is AiComponentCreationException)
            {
                return WithDiagnosticId(exception.Message);
            }

            // The wait is rounded up to whole seconds and is at least 1. For example, 2.3 seconds
            // reads "3 seconds", and 0.2 or 0 seconds reads "1 seconds".
            if (exception is AiRateLimitedException rateLimit)
            {
                return WithDiagnosticId("AI requests are arriving faster than the service can process them. No changes were applied. "
                    + (rateLimit.RetryAfter is { } retryWait
                        ? $"Please wait at least {Math.Max(1, Math.Ceiling(retryWait.TotalSeconds))} seconds, then try again."
                        : "Please wait a minute, then try again."));
            }

            // The reset time is converted to local time and shown in the short general date/time
            // format.
            if (exception is AiUsageLimitException limit)
            {
                return WithDiagnosticId("Your monthly AI allowance has been reached. "
                    + (limit.RetryAtUtc is { } reset
                        ? $"It resets on {reset.ToLocalTime():g}. Contact Calvavio support if you need more access."
                        : "Contact Calvavio support or wait until the next billing month."));
            }

            // A dropped request is transient network state, not a project or model problem;
            // say so plainly instead of surfacing a raw exception message to the user.
            if (exception is HttpRequestException)
            {
                return WithDiagnosticId("The connection to the AI service was interrupted. No changes were applied. Please try again when the connection is available.");
            }

            // Service errors are matched by error code, ignoring case; the quota code gets a
            // billing message.
            if (exception is AiServiceException quotaError
                && string.Equals(quotaError.ErrorCode, "openai_quota_exceeded", StringComparison.OrdinalIgnoreCase))
            {
                return WithDiagnosticId("The OpenAI credits are exhausted. Renew the credits or check billing, then try again.");
            }

            if (exception is AiServiceException serviceError
                && (string.Equals(serviceError.ErrorCode, "light_pattern_generation_failed", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(serviceError.ErrorCode, "invalid_light_pattern_request", StringComparison.OrdinalIgnoreCase)))
            {
                // The cloud message is intentionally specific, so it is shown as it is.
                return WithDiagnosticId(exception.Message);
            }

            // Light Pattern errors raised locally carry their own explanatory message, so it is
            // shown unchanged.
            if (exception is InvalidOperationException
                && exception.Message.Contains("Light Pattern", StringComparison.OrdinalIgnoreCase))
            {
                return WithDiagnosticId(exception.Message);
            }

            // Other `InvalidOperationException` messages are replaced by a generic retry hint.
            // Messages that start with "AI service returned" fall through to the "unavailable"
            // text instead.
            if (exception is InvalidOperationException && !exception.Message.StartsWith("AI service returned", StringComparison.OrdinalIgnoreCase))
            {
                return WithDiagnosticId("I could not safely finish this AI request. Please try again, or name the Logic Component explicitly if the request was a follow-up.");
            }

            return WithDiagnosticId("AI Assistant is unavailable right now. Please try again.");
        }

        /// <summary>
        /// A blank id leaves the message unchanged; otherwise the id follows after a blank line.
        /// </summary>
        private static string AppendDiagnosticId(string message, string? diagnosticId)
        {
            return string.IsNullOrWhiteSpace(diagnosticId)
                ? message
                : message + $"\n\nDiagnostic ID: {diagnosticId}";
        }

        /// <summary>
        /// Builds "AI-", a UTC timestamp with second resolution, and eight uppercase hex characters
        /// from a new GUID, so two requests in the same second still get different ids.
        /// </summary>
        private static string CreateDiagnosticId()
        {
            return $"AI-{DateTime.UtcNow:yyyyMMdd-HHmmss}-{Guid.NewGuid().ToString("N")[..8].ToUpperInvariant()}";
        }

        /// <summary>
        /// Copies the scope's final measurements into the persisted record. The error code prefers
        /// the scope's last service error code and falls back to the code on an
        /// `AiServiceException`. `ErrorCategory` is the exception's type name, and it stays null on
        /// success.
        /// </summary>
        private static void CompleteDiagnosticRecord(
            AISupportRequestDiagnosticModel record,
            AiRequestDiagnosticScope diagnostics,
            string outcome,
            Exception? exception)
        {
            if (record is null || diagnostics is null)
                return;

            record.CompletedAtUtc = DateTime.UtcNow;
            record.DurationMilliseconds = diagnostics.ElapsedMilliseconds;
            record.Outcome = outcome;
            record.LastPhase = diagnostics.LastPhase;
            record.HttpStatusCode = diagnostics.LastHttpStatusCode;
            record.ErrorCode = diagnostics.LastServiceErrorCode
                ?? (exception as AiServiceException)?.ErrorCode;
            record.ErrorCategory = exception?.GetType().Name;
            record.ServerRequestId = diagnostics.LastServerRequestId;
        }

        /// <summary>
        /// Runs the orchestrator and turns its result into the final reply. Progress callbacks
        /// abort the run as soon as the request becomes stale, and the currency checks after each
        /// await stop a late result from changing a replaced chat. A creation request that was
        /// asked for explicitly is handed to `CreateComponentFromPromptAsync`; any other result
        /// becomes the reply text, with cards and applied edits attached.
        /// </summary>
        private async Task SendWithWorkItemWorkflowAsync(
            string prompt,
            AISupportMessageModel pendingMessage,
            CancellationToken cancellationToken,
            Func<bool> isCurrent,
            PendingComponentCreation? pendingCreation = null)
        {
            // Version counter for progress updates. A delayed fallback to "Thinking..." applies
            // only if no newer update arrived. For example, a "Using:" update sets version 3, and
            // if the version is still 3 two seconds later, the text reverts and the version
            // becomes 4.
            var toolProgressVersion = 0;
            void ShowToolProgress(int progressVersion)
            {
                // Fire-and-forget by design: the fallback must not delay the progress callback,
                // and it handles its own cancellation.
                _ = ShowLaterToolProgressAsync(progressVersion);
            }

            async Task ShowLaterToolProgressAsync(int progressVersion)
            {
                try
                {
                    // Cancelling the request ends the delay early; that cancellation is swallowed
                    // in the catch block below.
                    await Task.Delay(TimeSpan.FromSeconds(2), cancellationToken);
                    if (toolProgressVersion != progressVersion || !isCurrent() || !pendingMessage.IsPending || !pendingMessage.IsIntermediateOutput)
                        return;

                    toolProgressVersion++;
                    pendingMessage.Text = "Thinking...";
                    pendingMessage.ProgressDetailText = string.Empty;
                }
                catch (OperationCanceledException)
                {
                }
            }

            // Callback for the orchestrator. Throwing here when the request is cancelled or stale
            // stops the workflow in the middle of its run, instead of waiting for it to finish.
            void UpdateProgress(string? title, string? detail)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (!isCurrent())
                    throw new OperationCanceledException(cancellationToken);
                AiRequestDiagnosticScope.Current?.SetPhaseFromProgress(title, detail);

                // The coordinator reports a fresh status before every stage. Clear any earlier
                // tool output so the user sees the current phase rather than stale progress.
                var progressVersion = ++toolProgressVersion;
                var trimmedDetail = detail?.Trim();
                // Tool announcements replace the main text and clear the detail; the two-second
                // fallback then restores the generic text if the tool runs quietly.
                if (trimmedDetail?.StartsWith("Using:", StringComparison.OrdinalIgnoreCase) == true)
                {
                    // Show the tool announcement; if no further progress arrives within the
                    // grace interval, fall back to "Thinking...".
                    pendingMessage.Text = trimmedDetail;
                    pendingMessage.ProgressDetailText = string.Empty;
                    ShowToolProgress(progressVersion);
                }
                else
                {
                    // A blank title keeps the current text. A null detail keeps the current
                    // detail, while an empty detail clears it.
                    if (!string.IsNullOrWhiteSpace(title))
                        pendingMessage.Text = title.Trim();
                    if (detail is not null)
                        pendingMessage.ProgressDetailText = trimmedDetail;
                }

                pendingMessage.IsPending = true;
                pendingMessage.IsIntermediateOutput = true;
                pendingMessage.IsVisible = true;
            }

            // The first call also checks currency before any service work starts.
            UpdateProgress("Thinking...", string.Empty);
            pendingMessage.IsPending = true;
            pendingMessage.IsIntermediateOutput = true;
            pendingMessage.IsVisible = true;
            // Built before the orchestrator runs. The prompt just added to the transcript is left
            // out, because it is passed separately.
            var conversationContext = BuildCleanConversationHistory(prompt);

            var result = await _workItemOrchestrator.RunWorkflowAsync(prompt, conversationContext, cancellationToken,
                UpdateProgress);
            // A stale request is cancellable before await continuations start. This second
            // check prevents a response that was accepted just before the switch from
            // mutating the newly selected chat or application context.
            cancellationToken.ThrowIfCancellationRequested();
            if (!isCurrent())
                throw new OperationCanceledException(cancellationToken);

            // A blank id keeps the earlier conversation id.
            if (!string.IsNullOrWhiteSpace(result.ConversationId))
                _conversationId = result.ConversationId;

            // The title step may rename the transcript file, so currency is checked again
            // afterwards before the result is used.
            await ApplyGeneratedChatTitleAsync(result.Plan?.ChatTitle, cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();
            if (!isCurrent())
                throw new OperationCanceledException(cancellationToken);

            if (result.Plan?.CreationProposal is not null)
            {
                // The creation goes ahead directly only when `IsExplicitCreationPrompt` accepts
                // the prompt for this proposal, given any resumed offer and its approval prompt.
                if (AiComponentCreationService.IsExplicitCreationPrompt(prompt, result.Plan.CreationProposal,
                        pendingCreation?.Offer, pendingCreation?.ApprovalPrompt))
                {
                    await CreateComponentFromPromptAsync(result.Plan.CreationProposal, prompt, pendingMessage, cancellationToken, isCurrent, UpdateProgress);
                    HideIntermediateOutput();
                    pendingMessage.ProgressDetailText = string.Empty;
                    pendingMessage.IsPending = false;
                    pendingMessage.IsIntermediateOutput = false;
                    pendingMessage.IsVisible = true;
                    return;
                }
            }

            // A proposal that was neither requested explicitly nor accompanied by a question is
            // not acted on. The analyzer runs again with `requireCreationConfirmation`, and its
            // result replaces the first one.
            if (result.Plan?.CreationProposal is not null && result.Plan.Clarification is null)
            {
                result = await _workItemOrchestrator.RunAnalyzerAsync(prompt, conversationContext, cancellationToken,
                    UpdateProgress, requireCreationConfirmation: true);
                cancellationToken.ThrowIfCancellationRequested();
                if (!isCurrent())
                    throw new OperationCanceledException(cancellationToken);
                if (!string.IsNullOrWhiteSpace(result.ConversationId))
                    _conversationId = result.ConversationId;
            }

            // Doubles as a final currency check before the reply changes the message and applies
            // edits.
            UpdateProgress("Thinking...", "Preparing final result...");
            HideIntermediateOutput();
            pendingMessage.ProgressDetailText = string.Empty;
            pendingMessage.Text = result.AssistantMessage;
            // A creation proposal with a question gets a confirmation card that can resume the
            // offer; a question alone gets a plain clarification card.
            if (result.Plan?.CreationProposal is not null && result.Plan.Clarification is not null)
                AttachComponentConfirmation(pendingMessage, result.Plan.CreationProposal, prompt, result.Plan.Clarification);
            else if (result.Plan?.Clarification is not null)
                AttachClarificationQuestion(pendingMessage, result.Plan.Clarification);
            // Replies typed as general information or setup advice are left out of later
            // conversation context.
            pendingMessage.IncludeInConversationContext = !string.Equals(result.Plan?.ResponseType, "GeneralErcInformation", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(result.Plan?.ResponseType, "ProjectSetupAdvice", StringComparison.OrdinalIgnoreCase);
            // Edits are applied right away through the shared service; the change groups that this
            // attaches drive the per-target Show, Apply and Undo buttons.
            ApplyEditProposal(pendingMessage, result.EditProposal);
            pendingMessage.IsPending = false;
            pendingMessage.IsIntermediateOutput = false;
            pendingMessage.IsVisible = true;
        }

        /// <summary>
        /// A creation offer waiting for approval, with the card that asked for it and the chat
        /// generation it belongs to.
        /// </summary>
        private sealed record PendingComponentCreation(
            AiComponentCreationService.Offer Offer,
            string ApprovalPrompt,
            AiComponentConfirmationModel Card,
            long Generation);

        /// <summary>
        /// Its message is already the complete rollback text for the user, and
        /// `CreateUserFriendlyAiError` shows it unchanged.
        /// </summary>
        private sealed class AiComponentCreationException : InvalidOperationException
        {
            public AiComponentCreationException(string message, Exception inner) : base(message, inner)
            {
            }
        }

        /// <summary>
        /// Clears the resumable offer. Cards still open are marked expired both on the card and in
        /// the message text, and every card loses its confirm command, so none can be submitted
        /// later.
        /// </summary>
        private void ExpireComponentChoices()
        {
            _pendingComponentCreation = null;
            foreach (var message in Messages.Where(message => message.ComponentConfirmation is not null))
            {
                var model = message.ComponentConfirmation!;
                if (model.IsOpen)
                {
                    model.IsOpen = false;
                    model.Status = "Question expired. Ask again to continue.";
                    message.Text += "\nQuestion expired without submitting an answer.";
                }

                model.ConfirmCommand = null;
            }
        }

        /// <summary>
        /// Only called with a non-null question. The message text repeats the question and the
        /// choice labels, so the saved transcript stays readable without the card.
        /// </summary>
        private void AttachComponentConfirmation(AISupportMessageModel message, AiComponentCreationProposal proposal,
            string originalPrompt, AiClarificationQuestion? question)
        {
            var offer = AiComponentCreationService.Prepare(proposal);
            var generation = _chatGeneration;
            var card = new AiComponentConfirmationModel
            {
                QuestionText = offer.Description + "\n\n" + question!.Question.Trim()
            };
            card.SetChoices(question.Options.Select(option => (option.Label, option.Prompt)));
            message.Text = card.QuestionText + "\n\n" + string.Join("\n", card.Choices.Select(choice => choice.Label));
            message.ComponentConfirmation = card;
            // Remembering the approval prompt lets `SendUserPromptAsync` treat the next prompt as
            // a resumption of this offer.
            _pendingComponentCreation = new PendingComponentCreation(offer, card.ApprovePrompt, card, generation);
            // The card can be confirmed only while it is open, no request is running, its
            // generation and room are still current, and an answer is chosen.
            card.ConfirmCommand = new AsyncRelayCommand(() => SendQuestionPromptAsync(message, card, offer.Room, generation),
                () => card.IsOpen && !IsSending && generation == _chatGeneration
                    && ReferenceEquals(offer.Room, RoomDirector.Instance.CurrentRoom) && card.HasAnswer);
        }

        /// <summary>
        /// Attaches a question card that sends the chosen option's prompt as a new user prompt. The
        /// optional context is put before the question text, as used for the "on hold" notice.
        /// </summary>
        private void AttachClarificationQuestion(AISupportMessageModel message, AiClarificationQuestion question, string context = "")
        {
            var generation = _chatGeneration;
            var room = RoomDirector.Instance.CurrentRoom;
            var card = new AiComponentConfirmationModel
            {
                QuestionText = context + question.Question.Trim()
            };
            card.SetChoices(question.Options.Select(option => (option.Label, option.Prompt)));
            message.Text = card.QuestionText + "\n\n" + string.Join("\n", card.Choices.Select(choice => choice.Label));
            message.ComponentConfirmation = card;
            // A plain question replaces any earlier creation offer, so only a confirmation card
            // can resume one.
            _pendingComponentCreation = null;
            card.ConfirmCommand = new AsyncRelayCommand(() => SendQuestionPromptAsync(message, card, room, generation),
                () => card.IsOpen && !IsSending && generation == _chatGeneration
                    && ReferenceEquals(room, RoomDirector.Instance.CurrentRoom) && card.HasAnswer);
        }

        /// <summary>
        /// Checks again when the command runs. `Messages.Contains` rejects a card whose message has
        /// been removed by a transcript load or a new chat.
        /// </summary>
        private async Task SendQuestionPromptAsync(AISupportMessageModel message, AiComponentConfirmationModel card, RoomModel room, long generation)
        {
            if (!card.IsOpen || IsSending || generation != _chatGeneration || !Messages.Contains(message) || !ReferenceEquals(room, RoomDirector.Instance.CurrentRoom))
                return;

            var prompt = card.SelectedPrompt;
            if (string.IsNullOrWhiteSpace(prompt))
                return;

            await SendUserPromptAsync(prompt, clearComposer: false);
        }
        /// <summary>
        /// Creates the approved component and then runs a second workflow pass to configure it.
        /// Follow-up edits go through a separate edit service so that one `UndoAll` covers exactly
        /// this creation. Any failure rolls back the edits, and also the component if the project
        /// is unchanged, and then rethrows for the send path to report.
        /// </summary>
        private async Task CreateComponentFromPromptAsync(
            AiComponentCreationProposal proposal,
            string prompt,
            AISupportMessageModel resultMessage,
            CancellationToken cancellationToken,
            Func<bool> isCurrent,
            Action<string?, string?> progress)
        {
            var offer = AiComponentCreationService.Prepare(proposal);
            var generation = _chatGeneration;
            var name = offer.Proposal.Name;
            // Used by the undo command long after this request has ended, so it checks only the
            // generation and room, not the send source.
            bool IsCreationCurrent() => generation == _chatGeneration
                && ReferenceEquals(offer.Room, RoomDirector.Instance.CurrentRoom);

            // A still-open script buffer would be saved later by the designer's normal
            // editing lifecycle and overwrite the first-pass AI script.
            RoomDirector.Instance.LogicComponentViewModel.SaveOpenScripts();

            var component = AiComponentCreationService.Approve(offer, name);
            // A separate service keeps these edits out of the shared per-target Apply and Undo
            // state.
            var edits = new AiEditApplicationService();
            var appliedTargets = (IReadOnlySet<string>)new HashSet<string>();
            // Snapshot taken right after creation; the follow-up may proceed only if the project
            // still matches it.
            var createdSnapshot = AiComponentCreationService.CaptureSnapshot();
            try
            {
                // The follow-up prompt tells the model that the component now exists. The
                // JSON-serialized name is quoted and escaped, which keeps unusual names
                // unambiguous.
                var followUpPrompt = prompt
                    + $"\nDesigner has now created the requested {offer.Proposal.ComponentType} named {JsonSerializer.Serialize(name)}."
                    + " Use this actual component; do not create it again. Inspect its current settings and complete the"
                    + " requested behavior from this request and conversation. Configure the requested script or effects."
                    + " Only wire a launch event if the user requested one. An Operation without a requested launch event"
                    + " is complete once its behavior is configured. If only creation was requested, answer directly.";
                var followUp = await _workItemOrchestrator.RunWorkflowAsync(followUpPrompt, BuildCleanConversationHistory(prompt),
                    cancellationToken, progress);
                cancellationToken.ThrowIfCancellationRequested();
                if (!isCurrent())
                    throw new OperationCanceledException(cancellationToken);

                // The follow-up itself can read designer state; write any editor-open script
                // to the model before applying or validating its proposed changes.
                RoomDirector.Instance.LogicComponentViewModel.SaveOpenScripts();

                // Reject the follow-up when the project changed while the AI was preparing it.
                var finalTargetSnapshot = AiComponentCreationService.CaptureSnapshot();
                // Any change to the project during the follow-up aborts the request. The changed
                // fields are logged, and the exception leads to the rollback in the catch block
                // below.
                if (createdSnapshot.Fingerprint != finalTargetSnapshot.Fingerprint)
                {
                    Serilog.Log.Warning("Designer AI creation stopped after configuration changes. DiagnosticId={DiagnosticId} ChangedFields={ChangedFields}",
                        AiRequestDiagnosticScope.Current?.DiagnosticId,
                        createdSnapshot.ChangedFields(finalTargetSnapshot));
                    throw new InvalidOperationException("The project changed while the AI was preparing the logic. No follow-up edits were applied.");
                }

                if (followUp.Plan?.CreationProposal is not null)
                    throw new InvalidOperationException("The AI proposed another component while completing the requested creation.");

                // When the follow-up needs confirmation, the created component is removed again
                // and the request is shown as on hold. A question, if present, gets its own card
                // with the hold notice in front.
                if (followUp.Plan?.NeedsConfirmation == true)
                {
                    if (!RoomDirector.Instance.LogicEditEnabled)
                    {
                        throw new InvalidOperationException("Logic editing was disabled while the AI was preparing the logic.");
                    }

                    RoomDirector.Instance.LogicComponentViewModel.RemoveApprovedAiComponent(component);
                    var deferredPrefix = $"Creation of '{name}' is on hold.\n\n";
                    resultMessage.Text = deferredPrefix + followUp.AssistantMessage;
                    if (followUp.Plan.Clarification is not null)
                        AttachClarificationQuestion(resultMessage, followUp.Plan.Clarification, deferredPrefix);
                    return;
                }
                // Applies all operations as one unit; the set it returns holds the targets that
                // actually changed.
                appliedTargets = edits.ApplyAtomically(followUp.EditProposal);
                // Messages from the service, or any proposal message with Error severity, abort
                // the request, so the rollback undoes the partial result.
                if (edits.LastValidationMessages.Count > 0 || (followUp.EditProposal?.ValidationMessages ?? []).Any(item =>
                        string.Equals(item.Severity, "Error", StringComparison.OrdinalIgnoreCase)))
                {
                    throw new InvalidOperationException(string.Join("\n", edits.LastValidationMessages
                        .Concat(followUp.EditProposal?.ValidationMessages ?? [])
                        .Select(item => item.Message)));
                }

                // A validly targeted follow-up must either complete the requested
                // configuration or activate the pre-created component. Surface an apply
                // failure and roll back rather than reporting success with "No changes".
                if (followUp.EditProposal?.Operations.Count > 0 && appliedTargets.Count == 0)
                {
                    throw new InvalidOperationException("The requested follow-up edits could not be applied.");
                }
                resultMessage.Text = followUp.AssistantMessage;
                var summary = $"Created {offer.Proposal.ComponentType} '{name}'.";
                // The single change row is labelled "Script" when the component uses a custom
                // script, and "Logic Component" otherwise.
                var row = new AISupportChangeRowModel { Area = component.UseCustomScript ? "Script" : "Logic Component", Target = name, Change = summary };
                var group = new AISupportChangeGroupModel
                {
                    Area = row.Area,
                    Target = name,
                    TargetId = component.Id,
                    Description = summary,
                    Summary = followUp.EditProposal?.Summary,
                    Rows = [row],
                    IsApplied = true
                };
                resultMessage.EditProposalChangeGroups = [group];
                resultMessage.EditProposalChangeRows = [row];
                resultMessage.EditProposalSummary = summary;
                // Project state after the follow-up edits; undo is allowed only while the project
                // still equals it.
                var completedSnapshot = AiComponentCreationService.Snapshot();
                // Undo override for this creation. If the project, room or edit mode has changed,
                // undo is retired and the user's work is kept. Otherwise all edits of this
                // creation are undone and the component is removed. If `UndoAll` returns false,
                // nothing changes.
                group.UndoOverride = new RelayCommand(() =>
                {
                    // Save any open script before the undo compares the project with its state after creation.
                    RoomDirector.Instance.LogicComponentViewModel.SaveOpenScripts();
                    if (!group.CanUndo || !IsCreationCurrent() || !RoomDirector.Instance.LogicEditEnabled
                        || completedSnapshot != AiComponentCreationService.Snapshot())
                    {
                        group.IsFinalized = true;
                        group.UndoOverride = null;
                        resultMessage.Text += "\nUndo expired because the project changed. Your changes were preserved.";
                    }
                    else if (edits.UndoAll())
                    {
                        RoomDirector.Instance.LogicComponentViewModel.RemoveApprovedAiComponent(component);
                        group.IsApplied = false;
                        group.IsFinalized = true;
                        group.UndoOverride = null;
                        resultMessage.Text += "\nCreation and its associated AI edits were undone.";
                        SaveCurrentChat();
                    }
                }, () => group.CanUndo && !IsSending && IsCreationCurrent() && RoomDirector.Instance.LogicEditEnabled);
            }
            catch (Exception exception)
            {
                // Rollback. In the same room the edits are undone, and the component is removed
                // only if logic editing is still enabled and the project still matches its state
                // after creation. In a different room nothing is touched.
                var message = "Creation was rolled back. ";
                if (ReferenceEquals(offer.Room, RoomDirector.Instance.CurrentRoom))
                {
                    edits.UndoAll();

                    // Do not delete a pass-one component after the project or editor has
                    // changed; doing so could remove newly added unsaved user work.
                    if (RoomDirector.Instance.LogicEditEnabled && createdSnapshot.Fingerprint == AiComponentCreationService.Snapshot())
                        RoomDirector.Instance.LogicComponentViewModel.RemoveApprovedAiComponent(component);
                    else
                        message = "The project changed during this request; the requested component was preserved to protect your edits. ";
                }
                else
                {
                    message = "The project was switched; no follow-up edits were applied to the new project. ";
                }

                resultMessage.Text = message + (exception is OperationCanceledException
                    ? "The request was cancelled or timed out."
                    : "The follow-up logic could not be completed.");
                // A cancellation is rethrown unchanged so that the send path classifies it as
                // cancelled or timed out. Other failures are wrapped so that the rollback text
                // becomes the error message.
                if (exception is OperationCanceledException)
                    throw;
                throw new AiComponentCreationException(resultMessage.Text, exception);
            }
        }
        /// <summary>
        /// Applies a reply's proposal through the shared service and attaches change rows and
        /// groups built only from the targets that were applied. The returned validation messages
        /// list the proposal's own messages first and then the service's.
        /// </summary>
        private IReadOnlyList<AiValidationMessage> ApplyEditProposal(AISupportMessageModel? message, AiEditProposal? proposal, bool appendValidationMessages = true)
        {
            if (message is null)
                return [];

            var appliedTargets = _editApplicationService.Apply(proposal);
            var validationMessages = (proposal?.ValidationMessages ?? []).Concat(_editApplicationService.LastValidationMessages).ToList();
            var appliedRows = GetOperationBackedChangeRows(proposal, appliedTargets);
            if (appendValidationMessages)
                message.Text = CreateAppliedEditResultText(message.Text, appliedRows, validationMessages);

            message.EditProposalSummary = proposal?.Summary;
            message.EditProposalChangeRows = appliedRows
                .Select(row => new AISupportChangeRowModel
                {
                    Area = row.Area,
                    Target = row.Target,
                    Change = row.Change,
                    Note = row.Note
                })
                .ToList();
            message.EditProposalChangeGroups = BuildEditChangeGroups(message.EditProposalChangeRows, appliedTargets);

            return validationMessages;
        }

        private static string CreateAppliedEditResultText(string originalText, IReadOnlyList<AiEditChangeRow> appliedRows, IReadOnlyList<AiValidationMessage> validationMessages)
        {
            if (validationMessages is null || validationMessages.Count == 0)
                return originalText;

            var warningText = FormatValidationMessages(validationMessages);
            var changesText = appliedRows is null || appliedRows.Count == 0
                ? string.Empty
                : string.Join(Environment.NewLine, appliedRows
                    .Select(row => row.Change)
                    .Where(change => !string.IsNullOrWhiteSpace(change))
                    .Distinct(StringComparer.OrdinalIgnoreCase));
            if (string.IsNullOrWhiteSpace(changesText))
                return string.IsNullOrWhiteSpace(warningText) ? "I could not apply the requested edit." : $"I could not apply the requested edit.{Environment.NewLine}{Environment.NewLine}{warningText}";
            return string.IsNullOrWhiteSpace(warningText) ? changesText : $"{changesText}{Environment.NewLine}{Environment.NewLine}{warningText}";
        }

        private static void AppendApplyValidationMessages(AISupportMessageModel message, IReadOnlyList<AiValidationMessage> validationMessages)
        {
            if (message is null || validationMessages is null || validationMessages.Count == 0)
                return;

            var warningText = FormatValidationMessages(validationMessages);
            if (string.IsNullOrWhiteSpace(warningText))
                return;

            var baseText = string.IsNullOrWhiteSpace(message.Text)
                ? string.Empty
                : message.Text.TrimEnd() + Environment.NewLine + Environment.NewLine;
            message.Text = baseText + warningText;
        }

        /// <summary>
        /// Blank messages are dropped and duplicates are removed ignoring case, keeping first-seen
        /// order.
        /// </summary>
        private static string FormatValidationMessages(IReadOnlyList<AiValidationMessage> validationMessages)
        {
            return string.Join(
                Environment.NewLine,
                validationMessages
                    .Where(item => !string.IsNullOrWhiteSpace(item?.Message))
                    .Select(item => item.Message)
                    .Distinct(StringComparer.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Picks the display rows backed by applied operations. The model's rows are kept when
        /// their area and target key matches an applied operation. Each applied operation without a
        /// matching row gets a derived fallback row, at most one per key, so no applied edit goes
        /// unlisted.
        /// </summary>
        private static IReadOnlyList<AiEditChangeRow> GetOperationBackedChangeRows(
            AiEditProposal? proposal,
            IReadOnlySet<string> appliedTargets)
        {
            if (proposal?.Operations is null || proposal.Operations.Count == 0 || appliedTargets is null || appliedTargets.Count == 0)
                return [];

            // Operations are the authoritative source of persisted changes. Row keys and
            // duplicate-detection keys use the same normalization as editor targeting.
            var operationKeys = proposal.Operations
                .SelectMany(operation => GetAppliedOperationChangeKeys(operation, appliedTargets))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            // Rows are display metadata. Show only metadata for changes whose backing
            // operations were actually applied, so an entirely rejected proposal remains
            // free of inapplicable Apply/Show diffs. The model can also omit metadata
            // rows for operations it applied; add derived fallback rows for those
            // rather than hiding an applied edit.
            var rows = proposal.ChangeRows is null
                ? []
                : proposal.ChangeRows
                    .Where(row => operationKeys.Contains(CreateChangeKey(row.Area, row.Target)))
                    .ToList();
            var coveredKeys = rows.Select(row => CreateChangeKey(row.Area, row.Target))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (var operation in proposal.Operations)
            {
                foreach (var fallbackRow in CreateFallbackChangeRows(operation, appliedTargets))
                {
                    if (coveredKeys.Add(CreateChangeKey(fallbackRow.Area, fallbackRow.Target)))
                        rows.Add(fallbackRow);
                }
            }

            return rows;
        }

        /// <summary>
        /// Produces one key for each pair of area and target of an operation whose target is in the
        /// applied set. Operations without a target id produce none.
        /// </summary>
        private static IEnumerable<string> GetAppliedOperationChangeKeys(
            AiLogicEditOperation operation,
            IReadOnlySet<string> appliedTargets)
        {
            if (operation is null || string.IsNullOrWhiteSpace(operation.TargetId))
                yield break;

            foreach (var target in GetOperationTargets(operation))
            {
                if (!appliedTargets.Contains(target))
                    continue;

                foreach (var area in GetOperationAreas(operation))
                    yield return CreateChangeKey(area, target);
            }
        }

        /// <summary>
        /// For a settings patch given as an object, each property name maps to an area and
        /// duplicates are dropped. For example, properties "solvedConditions" and "name" give
        /// "Solved Conditions" and "Logic Component". Other target types map to a single area, and
        /// an unknown type is used as it stands.
        /// </summary>
        private static IEnumerable<string> GetOperationAreas(AiLogicEditOperation operation)
        {
            if (NormalizeEditTarget(operation.TargetType) == "LOGICCOMPONENTSETTINGS"
                && operation.JsonPatchOrReplacement.ValueKind == JsonValueKind.Object)
            {
                return operation.JsonPatchOrReplacement.EnumerateObject()
                    .Select(property => NormalizeEditTarget(property.Name) switch
                    {
                        "SOLVEDCONDITIONS" or "SOLVEDDELAYSECONDS" => "Solved Conditions",
                        "STARTCONDITION" => "Ready Condition",
                        _ => "Logic Component"
                    })
                    .Distinct();
            }

            var area = NormalizeEditTarget(operation.TargetType) switch
            {
                "SCRIPT" => "Script",
                "EFFECTSEQUENCE" => "Effect Sequence",
                "LOGICCOMPONENTSETTINGS" => "Logic Component",
                "CONDITIONALEVENT" => "Conditional Event",
                "GAMEHOSTINFORMATION" => "Game Host Information",
                _ => operation.TargetType
            };
            return [area];
        }

        /// <summary>
        /// Resolves an operation to display target keys: the component name, or "component / event"
        /// for effect-sequence and conditional-event targets. A target whose component cannot be
        /// found yields nothing.
        /// </summary>
        private static IEnumerable<string> GetOperationTargets(AiLogicEditOperation operation)
        {
            var parsedTarget = ParseEditTarget(operation.TargetId);
            var component = FindEditTarget(parsedTarget.ComponentName);
            if (component is null)
                yield break;

            // An effect-sequence replacement names its event in the JSON patch, while the
            // target id alone identifies only the component. Normalize it to the same
            // component/event-pair key shown in the AI proposal rows.
            if (string.Equals(operation.TargetType, "EffectSequence", StringComparison.OrdinalIgnoreCase)
                || string.Equals(operation.OperationType, "ReplaceEffectSequence", StringComparison.OrdinalIgnoreCase))
            {
                // The event named in the JSON patch takes precedence over one parsed from the
                // target id. If the event cannot be found, no key is produced.
                var eventName = GetStringProperty(operation.JsonPatchOrReplacement, "eventName") ?? parsedTarget.EventName;
                if (FindEventTarget(component, eventName) is { } changedEvent)
                    yield return $"{component.Name} / {changedEvent.Title}";
                yield break;
            }

            if (string.Equals(operation.TargetType, "ConditionalEvent", StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrWhiteSpace(parsedTarget.EventName))
            {
                yield return $"{component.Name} / {parsedTarget.EventName}";
                yield break;
            }

            yield return component.Name;
        }

        /// <summary>
        /// Derived rows for applied targets of the operation. The change text depends on the
        /// operation type, and any other type gets "Changed".
        /// </summary>
        private static IEnumerable<AiEditChangeRow> CreateFallbackChangeRows(AiLogicEditOperation operation, IReadOnlySet<string> appliedTargets)
        {
            foreach (var target in GetOperationTargets(operation))
            {
                if (!appliedTargets.Contains(target))
                    continue;

                foreach (var area in GetOperationAreas(operation))
                    yield return new AiEditChangeRow
                    {
                        Area = area,
                        Target = target,
                        Change = operation.OperationType switch
                        {
                            "ReplaceScript" => "Changed script",
                            "ReplaceEffectSequence" => "Changed effect sequence",
                            "UpdateLogicComponentSettings" => "Changed settings",
                            _ => "Changed"
                        },
                        Note = "Applied by the AI edit."
                    };
            }
        }

        /// <summary>
        /// Builds a key that matches rows to operations. The area is normalized, and synonyms are
        /// merged. The target is re-resolved to the canonical component name and event title. For
        /// example, area "Solved Condition" with target "door", for a component named "Door", gives
        /// "SOLVEDCONDITIONS|DOOR". An unknown component keeps the raw target, normalized.
        /// </summary>
        private static string CreateChangeKey(string? area, string? target)
        {
            // Equivalent area names map to one key so rows and operations match.
            var semanticArea = NormalizeEditTarget(area) switch
            {
                "SOLVEDCONDITION" or "ACTIONCONDITION" => "SOLVEDCONDITIONS",
                "READYCONDITIONS" => "READYCONDITION",
                "CONDITIONALEFFECTS" => "CONDITIONALEVENT",
                var normalized => normalized
            };

            // Use the same target parser as Apply/Show.
            var parsedTarget = ParseEditTarget(target);
            if (FindEditTarget(parsedTarget.ComponentName) is null)
                return semanticArea + "|" + NormalizeEditTarget(target);

            var eventTitle = FindEventTarget(FindEditTarget(parsedTarget.ComponentName)!, parsedTarget.EventName)?.Title
                ?? parsedTarget.EventName;
            var normalizedParsedTarget = eventTitle is null
                ? FindEditTarget(parsedTarget.ComponentName)!.Name
                : $"{FindEditTarget(parsedTarget.ComponentName)!.Name} / {eventTitle}";
            return semanticArea + "|" + NormalizeEditTarget(normalizedParsedTarget);
        }

        /// <summary>
        /// Returns null unless the element is an object with a string property of that name.
        /// </summary>
        private static string? GetStringProperty(JsonElement element, string propertyName)
        {
            return element.ValueKind == JsonValueKind.Object && element.TryGetProperty(propertyName, out var property)
                && property.ValueKind == JsonValueKind.String
                ? property.GetString()
                : null;
        }

        /// <summary>
        /// Groups the rows by area and target; blank values become "Changes" and "Current
        /// selection". Each group gets a resolved target id, designer wording for its display, and
        /// an applied flag that is true only when the applied set contains its target id.
        /// </summary>
        private static List<AISupportChangeGroupModel> BuildEditChangeGroups(
            IEnumerable<AISupportChangeRowModel> rows,
            IReadOnlySet<string> appliedTargets)
        {
            var normalizedRows = rows ?? [];
            return normalizedRows
                .GroupBy(row => new
                {
                    Area = string.IsNullOrWhiteSpace(row.Area) ? "Changes" : row.Area,
                    Target = string.IsNullOrWhiteSpace(row.Target) ? "Current selection" : row.Target
                })
                .Select(group => new AISupportChangeGroupModel
                {
                    Area = group.Key.Area,
                    Target = group.Key.Target,
                    TargetId = ResolveEditTargetId(group.Key.Target, appliedTargets),
                    Description = $"{group.Key.Area}: {group.Key.Target}",
                    Summary = string.Join(Environment.NewLine, group
                        .Select(row => row.Change)
                        .Where(change => !string.IsNullOrWhiteSpace(change))),
                    Rows = group
                        .Select(row => new AISupportChangeRowModel
                        {
                            Change = row.Change,
                            Note = row.Note
                        })
                        .ToList()
                })
                .Select(group =>
                {
                    SetDesignerLocation(group);
                    group.IsApplied = appliedTargets?.Contains(group.TargetId) == true;
                    return group;
                })
                .ToList();
        }

        /// <summary>
        /// Navigates the designer to a change. The component is found from the target id first and
        /// then from the display target. The main window is asked to show it, and otherwise the
        /// view and selection are set directly. The matching tab, editor and property focus follow.
        /// </summary>
        private static void ShowEditTarget(AISupportChangeGroupModel group)
        {
            if (group == null)
                return;

            var targetId = ParseEditTarget(group.TargetId);
            var displayTarget = ParseEditTarget(group.Target);
            var logicComponent = FindEditTarget(targetId.ComponentName) ?? FindEditTarget(displayTarget.ComponentName);
            if (logicComponent is null)
                return;

            var viewModel = RoomDirector.Instance.LogicComponentViewModel;
            var showedComponent = MainWindow.Instance?.ShowLogicComponent(logicComponent) == true;
            if (!showedComponent)
            {
                viewModel.CurrentView = logicComponent.PresentationType switch
                {
                    PresentationType.Lock => LogicViewType.LockView,
                    PresentationType.Switch => LogicViewType.SwitchView,
                    PresentationType.Trigger => LogicViewType.TriggerView,
                    _ => LogicViewType.LogicView
                };
                viewModel.CurrentLogicComponent = logicComponent;
                viewModel.SelectLogicComponentInDiagram(logicComponent);
            }

            var area = NormalizeEditTarget(group.Area);
            var eventName = targetId.EventName ?? displayTarget.EventName;
            var effectEvent = FindEventTarget(logicComponent, eventName);
            var designerTab = DesignerTab(logicComponent, area, effectEvent);
            if (designerTab is not null)
                viewModel.SelectedPropertiesTab = designerTab;
            if (effectEvent is not null)
                logicComponent.CurrentEvent = effectEvent;

            // An effect sequence opens its editor only if the event resolved, and a script opens
            // its editor only if the component uses a custom script; every other case opens the
            // properties view.
            if (area == "EFFECTSEQUENCE" && effectEvent is not null)
                viewModel.OpenEffectSequence(effectEvent);
            else if (area == "SCRIPT" && logicComponent.UseCustomScript)
                viewModel.OpenScriptEditor();
            else
                viewModel.OpenProperties();

            // Select the exact property editor for the changed item.
            var focusTarget = area switch
            {
                "LOGICCOMPONENT" => LogicPropertiesFocusTarget.Name,
                "GAMEHOSTINFORMATION" => LogicPropertiesFocusTarget.GameHostNote,
                "SOLVEDCONDITION" or "ACTIONCONDITION" or "SOLVEDCONDITIONS" => LogicPropertiesFocusTarget.SolvedConditions,
                "CONDITIONALEVENT" or "CONDITIONALEFFECTS" when effectEvent is not null => LogicPropertiesFocusTarget.ConditionalEffects,
                _ => LogicPropertiesFocusTarget.None
            };
            // Reset first so a repeated Show for the same target requests a fresh scroll.
            viewModel.SelectedPropertiesFocusTarget = LogicPropertiesFocusTarget.None;
            viewModel.SelectedPropertiesFocusTarget = focusTarget;
        }

        /// <summary>
        /// Picks the id that Apply and Undo use. A resolved event gives "component / event title".
        /// An unresolved event key, the component name, or the component id is used when the
        /// applied set contains it. Otherwise the component name is used. An unknown component
        /// returns the raw target.
        /// </summary>
        private static string ResolveEditTargetId(string? target, IReadOnlySet<string> appliedTargets)
        {
            var parsedTarget = ParseEditTarget(target);
            var component = FindEditTarget(parsedTarget.ComponentName);
            if (component is null)
                return target!;

            if (!string.IsNullOrWhiteSpace(parsedTarget.EventName))
            {
                var changedEvent = FindEventTarget(component, parsedTarget.EventName);
                if (changedEvent is not null)
                    return $"{component.Name} / {changedEvent.Title}";

                var eventTargetId = $"{component.Name} / {parsedTarget.EventName}";
                if (appliedTargets?.Contains(eventTargetId) == true)
                    return eventTargetId;
            }

            if (appliedTargets?.Contains(component.Name) == true)
                return component.Name;

            return appliedTargets?.Contains(component.Id) == true
                ? component.Id
                : component.Name;
        }

        /// <summary>
        /// Searches items, locks, switches and operations, matching the name or the id while
        /// ignoring case, and returns the first match. Blank input returns null.
        /// </summary>
        private static LogicComponentModel? FindEditTarget(string? targetId)
        {
            if (string.IsNullOrWhiteSpace(targetId))
                return null;

            var viewModel = RoomDirector.Instance.LogicComponentViewModel;
            return viewModel.ItemCollection
                .Union(viewModel.LockCollection)
                .Union(viewModel.SwitchCollection)
                .Union(viewModel.OperationCollection)
                .FirstOrDefault(item =>
                    string.Equals(item.Name, targetId, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(item.Id, targetId, StringComparison.OrdinalIgnoreCase));
        }

        private static EventModel? FindEventTarget(LogicComponentModel component, string? eventName) =>
            AiEventNameParser.Find(component, eventName);

        /// <summary>
        /// Splits "component / event" or "component - event". The whole string is tried as a
        /// component first. Then each separator is tried from its last occurrence leftwards, so
        /// names that contain the separator still resolve. For example, with a component "A", "A /
        /// B / C" gives component "A" and event "B / C". If nothing matches, the whole string is
        /// returned as the component name with no event.
        /// </summary>
        private static AISupportEditTarget ParseEditTarget(string? target)
        {
            var normalizedTarget = target?.Trim();
            if (string.IsNullOrWhiteSpace(normalizedTarget))
                return new AISupportEditTarget(null, null);

            if (FindEditTarget(normalizedTarget) is not null)
                return new AISupportEditTarget(normalizedTarget, null);

            // Accept both separators used between a component name and an event name.
            foreach (var separator in new[] { " / ", " - " })
            {
                var separatorIndex = normalizedTarget.LastIndexOf(separator, StringComparison.Ordinal);
                while (separatorIndex > 0)
                {
                    var componentName = normalizedTarget[..separatorIndex].Trim();
                    if (FindEditTarget(componentName) is not null)
                    {
                        return new AISupportEditTarget(
                            componentName,
                            normalizedTarget[(separatorIndex + separator.Length)..].Trim());
                    }

                    separatorIndex = normalizedTarget.LastIndexOf(separator, separatorIndex - 1, StringComparison.Ordinal);
                }
            }

            return new AISupportEditTarget(normalizedTarget, null);
        }

        /// <summary>
        /// Removes all whitespace and uppercases, so "Effect Sequence" and "effectsequence" both
        /// become "EFFECTSEQUENCE".
        /// </summary>
        private static string NormalizeEditTarget(string? value) =>
            new string((value ?? string.Empty).Where(character => !char.IsWhiteSpace(character)).ToArray()).ToUpperInvariant();

        /// <summary>
        /// Maps a normalized area to a properties tab. Scripts have no tab. Unknown areas fall back
        /// to the component's event tab when an event is known, and to its primary tab otherwise.
        /// </summary>
        private static string? DesignerTab(LogicComponentModel component, string area, EventModel? effectEvent)
        {
            return area switch
            {
                "SCRIPT" => null,
                // Both the singular event name and the effects group name route to the same tab.
                "CONDITIONALEVENT" or "CONDITIONALEFFECTS" => "Conditional Effects",
                "READYCONDITION" or "READYCONDITIONS" => "Ready conditions",
                "GAMEHOSTINFORMATION" => "Gamehost information",
                "DEFAULTS" => "Defaults",
                _ => effectEvent is null ? LogicPropertiesPresentation.PrimaryTab(component) : LogicPropertiesPresentation.EventTab(component, effectEvent)
            };
        }

        /// <summary>
        /// Fills the designer-facing area and target text only; `TargetId` is left untouched so
        /// that Show, Apply and Undo still find the exact target. Unknown components and unlisted
        /// areas keep their original text.
        /// </summary>
        private static void SetDesignerLocation(AISupportChangeGroupModel group)
        {
            var parsedTarget = ParseEditTarget(group.TargetId);
            var component = FindEditTarget(parsedTarget.ComponentName);
            if (component is null)
                return;

            var area = NormalizeEditTarget(group.Area);
            var effectEvent = FindEventTarget(component, parsedTarget.EventName);
            // Present the target in designer wording; TargetId keeps the exact id for Show/Apply.
            if (area == "EFFECTSEQUENCE"
                && effectEvent is not null && LogicPropertiesPresentation.EffectPath(component, effectEvent) is { } effectPath)
            {
                group.DisplayTarget = $"{component.Name} / {effectPath}";
                return;
            }

            if (area == "CONDITIONALEVENT"
                || area == "CONDITIONALEFFECTS")
            {
                group.DisplayArea = "Conditional Effects";
                // When the event cannot be found, the condition id is parsed from the event name
                // instead; without one, only the component name is shown.
                var conditionId = effectEvent?.ConditionId
                    ?? AiEventNameParser.Parse(parsedTarget.EventName, null).ConditionId;
                group.DisplayTarget = conditionId is null
                    ? component.Name
                    : $"{component.Name} / {LogicPropertiesPresentation.ConditionalEffectLabel(conditionId)}";
                return;
            }

            if (area == "SOLVEDCONDITIONS"
                || area == "SOLVEDCONDITION"
                || area == "ACTIONCONDITION")
            {
                group.DisplayArea = LogicPropertiesPresentation.PrimaryTab(component);
                group.DisplayTarget = $"{component.Name} / {LogicPropertiesPresentation.CompletionLabel(component)}";
                return;
            }

            if (area == "READYCONDITION"
                || area == "READYCONDITIONS"
                || area == "GAMEHOSTINFORMATION"
                || area == "DEFAULTS")
            {
                group.DisplayArea = DesignerTab(component, area, effectEvent)!;
                group.DisplayTarget = component.Name;
            }
        }

        /// <summary>
        /// A group with an undo override uses it, subject to its own `CanExecute`. Otherwise the
        /// shared service undoes by target id, and every group with that id, in any message, is
        /// marked undone.
        /// </summary>
        private void UndoEditTarget(AISupportChangeGroupModel group)
        {
            if (group is null || !group.CanUndo)
                return;
            if (group.UndoOverride is not null)
            {
                if (group.UndoOverride.CanExecute(null))
                    group.UndoOverride.Execute(null);
                return;
            }
            if (_editApplicationService.Undo(group.TargetId))
            {
                SetEditTargetAppliedState(group.TargetId, isApplied: false);
                SaveCurrentChat();
                CommandManager.InvalidateRequerySuggested();
            }
        }

        /// <summary>
        /// Reapplies through the shared service. On success, all groups with the same target id are
        /// marked applied and reapplied, so later conversation context reports "reapplied and
        /// kept".
        /// </summary>
        private void ApplyEditTarget(AISupportChangeGroupModel group)
        {
            if (group is null)
                return;
            if (_editApplicationService.Apply(group.TargetId))
            {
                SetEditTargetAppliedState(group.TargetId, isApplied: true, wasReapplied: true);
                SaveCurrentChat();
                CommandManager.InvalidateRequerySuggested();
            }
        }

        /// <summary>
        /// Target ids are compared ignoring case, so groups from different replies that share a
        /// target change together.
        /// </summary>
        private void SetEditTargetAppliedState(string targetId, bool isApplied, bool wasReapplied = false)
        {
            foreach (var candidate in Messages
                .SelectMany(message => message.EditProposalChangeGroups ?? [])
                .Where(candidate => string.Equals(candidate?.TargetId, targetId, StringComparison.OrdinalIgnoreCase)))
            {
                candidate.IsApplied = isApplied;
                if (wasReapplied)
                    candidate.WasReapplied = true;
            }
        }

        private void FinalizeOpenEditChoices()
        {
            // A newer user prompt supersedes a choice left open in an earlier answer. Finalizing makes the commands unavailable without hiding the proposal's context.
            foreach (var group in Messages
                .SelectMany(message => message.EditProposalChangeGroups ?? [])
                .Where(group => !group.IsFinalized))
            {
                group.IsFinalized = true;
                // The stored command closes over the design snapshot from the time this proposal was applied. Clearing it forces a fresh CanExecute on every remaining row.
                group.UndoOverride = null;
            }

            CommandManager.InvalidateRequerySuggested();
        }

        private AISupportMessageModel AddIntermediateMessage(string sender, string text, bool isToolMessage = false, bool isPending = false, bool startNewPhase = false)
        {
            var message = new AISupportMessageModel
            {
                Sender = sender,
                Text = text,
                IsPending = isPending,
                IsToolMessage = isToolMessage,
                IsIntermediateOutput = true,
                IsVisible = true,
                IntermediatePhaseId = startNewPhase || _currentVisibleIntermediatePhaseId == 0
                    ? CreateNextIntermediatePhaseId()
                    : _currentVisibleIntermediatePhaseId
            };

            Messages.Add(message);
            ShowIntermediatePhase(message.IntermediatePhaseId);
            return message;
        }
        /// <summary>
        /// Gives the message a new phase and makes that phase the only visible intermediate output.
        /// </summary>
        private void StartIntermediatePhase(AISupportMessageModel? message)
        {
            if (message is null)
                return;

            message.IntermediatePhaseId = CreateNextIntermediatePhaseId();
            ShowIntermediatePhase(message.IntermediatePhaseId);
        }

        private int CreateNextIntermediatePhaseId()
        {
            _nextIntermediatePhaseId++;
            return _nextIntermediatePhaseId;
        }

        private void ShowIntermediatePhase(int intermediatePhaseId)
        {
            _currentVisibleIntermediatePhaseId = intermediatePhaseId;
            UpdateIntermediateMessageVisibility();
        }

        /// <summary>
        /// Phase ids start at 1, so setting 0 hides all intermediate and tool messages while final
        /// messages stay visible.
        /// </summary>
        private void HideIntermediateOutput()
        {
            _currentVisibleIntermediatePhaseId = 0;
            UpdateIntermediateMessageVisibility();
        }

        /// <summary>
        /// Final messages are always visible. An intermediate or tool message is visible only while
        /// its phase is the current one.
        /// </summary>
        private void UpdateIntermediateMessageVisibility()
        {
            foreach (var message in Messages)
            {
                if (message.IsIntermediateOutput || message.IsToolMessage)
                {
                    message.IsVisible = message.IntermediatePhaseId == _currentVisibleIntermediatePhaseId;
                }
                else
                {
                    message.IsVisible = true;
                }
            }
        }

        /// <summary>
        /// Builds the model's context from settled user and assistant messages only. Pending, tool
        /// and intermediate messages, replies flagged as excluded, other senders and blank texts
        /// are left out. Each message is wrapped in a role tag together with its applied edit
        /// state, and the newest messages are kept within a budget of 64,000 characters. It returns
        /// null when nothing qualifies.
        /// </summary>
        private string? BuildCleanConversationHistory(string currentUserMessage)
        {
            var cleanMessages = Messages
                .Where(message => !message.IsPending)
                .Where(message => !message.IsToolMessage)
                .Where(message => !message.IsIntermediateOutput)
                .Where(message => message.IncludeInConversationContext)
                .Where(message => string.Equals(message.Sender, "You", StringComparison.Ordinal)
                    || string.Equals(message.Sender, AiAssistantSender, StringComparison.Ordinal))
                .Where(message => !string.IsNullOrWhiteSpace(message.Text))
                .ToList();

            // The current user prompt is passed separately as input and is not included in conversation history.
            if (cleanMessages.Count > 0
                && string.Equals(cleanMessages[^1].Sender, "You", StringComparison.Ordinal)
                && string.Equals(cleanMessages[^1].Text?.Trim(), currentUserMessage?.Trim(), StringComparison.Ordinal))
            {
                cleanMessages.RemoveAt(cleanMessages.Count - 1);
            }

            if (cleanMessages.Count == 0)
                return null;

            var messages = cleanMessages.Select(message =>
            {
                var roleName = string.Equals(message.Sender, "You", StringComparison.Ordinal) ? "user" : "assistant";
                var editState = BuildAppliedEditState(message);
                return $"<message role=\"{roleName}\">\r\n{message.Text}\r\n{editState}\r\n</message>";
            }).ToArray();
            return LimitConversationContext(messages, 64000);
        }

        // Keep the newest messages that fit within the character budget.
        internal static string? LimitConversationContext(IReadOnlyList<string> messages, int characterBudget)
        {
            var kept = new List<string>();
            var total = 0;
            for (var index = messages.Count - 1; index >= 0; index--)
            {
                var message = messages[index];
                var separator = kept.Count == 0 ? 0 : Environment.NewLine.Length * 2;
                if (total + message.Length + separator > characterBudget)
                    break;
                kept.Add(message);
                total += message.Length + separator;
            }

            kept.Reverse();
            return string.Join(Environment.NewLine + Environment.NewLine, kept);
        }

        /// <summary>
        /// Tells the model which edits the user kept, reapplied or undone, so a follow-up does not
        /// assume that undone changes are still in place. It returns null when the message has no
        /// change groups.
        /// </summary>
        private static string? BuildAppliedEditState(AISupportMessageModel message)
        {
            if (message?.EditProposalChangeGroups is null || message.EditProposalChangeGroups.Count == 0)
                return null;

            var lines = message.EditProposalChangeGroups.Select(group =>
            {
                var applicationState = group.IsApplied
                    ? group.WasReapplied ? "reapplied and kept" : "kept"
                    : "undone";
                return $"- {group.Area}: {group.Target} was {applicationState}.";
            });
            return "\r\n<applied_edit_state>\r\n" + string.Join(Environment.NewLine, lines) + "\r\n</applied_edit_state>";
        }

        /// <summary>
        /// A new room replaces the chat context. After cancelling, the composer is cleared, the
        /// availability notice is briefly suppressed for a newly opened room, and the new room's
        /// chats are listed, which also starts a new chat.
        /// </summary>
        private void RoomDirector_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(RoomDirector.CurrentRoom))
            {
                // Chat is room-scoped context; cancel the work of the previous room.
                CancelCurrentContext();
                CurrentPrompt = string.Empty;
                PromptSelectionStart = PromptSelectionLength = 0;
                if (RoomDirector.Instance.CurrentRoom is not null)
                {
                    // Do not flash a connection notice while availability is rechecked for the opened room.
                    CloudConnectionState.Instance.SuppressDesignerAiAvailabilityNotice(TimeSpan.FromSeconds(6));
                }
                LoadChatsForCurrentRoom();
            }
        }

        /// <summary>
        /// Resets to an empty, unsaved chat. No file is created until the first prompt, when
        /// `EnsureCurrentChat` assigns one.
        /// </summary>
        private void StartNewChat()
        {
            CancelCurrentContext();
            CurrentPrompt = string.Empty;
            PromptSelectionStart = PromptSelectionLength = 0;
            Messages.Clear();
            _chatDiagnostics.Clear();
            _conversationId = null;
            _currentChatFilePath = null;
            _currentChatCreatedAt = DateTime.MinValue;
            _currentChatNeedsTitle = false;
            _currentVisibleIntermediatePhaseId = 0;
            CurrentChatTitle = "New chat";
            IsChatListVisible = false;
        }

        /// <summary>
        /// Runs as `async void` from a command. The generation is captured after cancelling, and
        /// the read result is applied on the dispatcher only if no later context change happened.
        /// Read errors are logged, and the current transcript is left unchanged.
        /// </summary>
        private async void LoadChat(AISupportChatSummaryModel chat)
        {
            if (chat is null)
                return;

            CancelCurrentContext();
            var generation = _chatGeneration;
            using var historyCancellation = new CancellationTokenSource();
            try
            {
                _historyCancellation = historyCancellation;
                try
                {
                    await WaitForHistoryWritesBeforeReadingAsync();
                    historyCancellation.Token.ThrowIfCancellationRequested();
                    // The file is read on a thread pool thread, so a large transcript does not
                    // block the UI.
                    var document = await Task.Run(() => ReadChatDocument(chat.FilePath), historyCancellation.Token);
                    var loadedMessages = (document.Messages ?? []).ToArray();
                    historyCancellation.Token.ThrowIfCancellationRequested();
                    await _dispatcher.InvokeAsync(() =>
                    {
                        if (generation != _chatGeneration)
                            return;

                        // Load the transcript in one step and keep the existing filter.
                        _chatDiagnostics = (document.Diagnostics ?? []).TakeLast(100).ToList();
                        _currentVisibleIntermediatePhaseId = 0;
                        foreach (var loadedMessage in loadedMessages)
                        {
                            // Earlier transcripts stored the former assistant label.
                            if (string.Equals(loadedMessage.Sender, LegacyAiAssistantSender, StringComparison.Ordinal))
                                loadedMessage.Sender = AiAssistantSender;

                            // If the app exited mid-request, do not resurrect a permanently pending message.
                            loadedMessage.IsPending = false;
                            // Tool messages are treated as intermediate output, so they load
                            // hidden together with the other intermediate output.
                            if (loadedMessage.IsToolMessage)
                                loadedMessage.IsIntermediateOutput = true;
                            loadedMessage.IsVisible = !loadedMessage.IsIntermediateOutput;

                            // Undo never survives a saved transcript reload.
                            foreach (var group in loadedMessage.EditProposalChangeGroups ?? [])
                                group.IsFinalized = true;
                        }

                        _conversationId = document.ConversationId;
                        _currentChatFilePath = chat.FilePath;
                        // The file's own creation time wins; the summary's time is used when the
                        // document has none.
                        _currentChatCreatedAt = document.CreatedAt == default ? chat.CreatedAt : document.CreatedAt;
                        CurrentChatTitle = string.IsNullOrWhiteSpace(document.Title) ? chat.Title : document.Title;
                        // A loaded chat still titled "New chat" may be renamed by the next
                        // AI-generated title.
                        _currentChatNeedsTitle = string.Equals(CurrentChatTitle, "New chat", StringComparison.OrdinalIgnoreCase);
                        IsChatListVisible = false;
                        _replacingTranscript = true;
                        try { _messages.ReplaceAll(loadedMessages); }
                        finally { _replacingTranscript = false; }
                        NotifyPropertyChanged(nameof(HasMessages));
                    });
                }
                catch (OperationCanceledException)
                {
                    // A newer selection or a Room change superseded this history request
                    // before it completed. Leave the current chat untouched.
                }
                finally
                {
                    // Clears the field only if it still holds this load's source, so a newer
                    // request's source is not lost.
                    Interlocked.CompareExchange(ref _historyCancellation, null, historyCancellation);
                }
            }
            catch (Exception exception)
            {
                Serilog.Log.Warning(exception, "AI chat could not be loaded");
                // Leave the current transcript untouched if the selected file cannot be read.
            }
        }
        /// <summary>
        /// Refreshes `Chats` for the current room. Without a preferred path, it also clears the
        /// list and starts a new chat. With one, it keeps the open chat and only swaps the list
        /// once loading finishes. Results are dropped if the context or a newer refresh has
        /// superseded them.
        /// </summary>
        private async void LoadChatsForCurrentRoom(string? preferredChatFilePath = null)
        {
            var listGeneration = ++_historyListGeneration;
            var generation = _chatGeneration;
            var chatDirectory = GetChatDirectory(create: false);

            // No room folder means there is no saved chat history to show any more. Reset the visible list
            // and the current conversation so history from a previous room never lingers while a new one opens.
            if (chatDirectory is null)
            {
                Chats.Clear();
                StartNewChat();
                return;
            }

            if (preferredChatFilePath is null)
            {
                Chats.Clear();
                StartNewChat();
                // `StartNewChat` increments the generation through `CancelCurrentContext`, so the
                // value is captured again here to match the new context.
                generation = _chatGeneration;
            }

            using var historyCancellation = new CancellationTokenSource();
            // Registering this refresh cancels whichever history request was registered before it,
            // including an unfinished chat load.
            CancelRequest(Interlocked.Exchange(ref _historyCancellation, historyCancellation));

            try
            {
                await WaitForHistoryWritesBeforeReadingAsync();
                var chats = await AiChatHistoryStore.ListAsync(chatDirectory, historyCancellation.Token);
                await _dispatcher.InvokeAsync(() =>
                {
                    // Ignore results for a superseded request or a previous room.
                    if (generation != _chatGeneration || listGeneration != _historyListGeneration)
                        return;

                    Chats.Clear();
                    foreach (var chat in chats)
                        Chats.Add(chat);
                });
            }
            catch (OperationCanceledException)
            {
                // A newer refresh or explicit chat selection superseded this request.
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                Serilog.Log.Warning(exception, "AI chat list could not be read");
            }
            finally
            {
                Interlocked.CompareExchange(ref _historyCancellation, null, historyCancellation);
            }
        }

        /// <summary>
        /// Only a chat without a file gets one. The name combines the local creation time, a GUID
        /// and the sanitized "New chat", so two new chats started in the same second still get
        /// different files.
        /// </summary>
        private void EnsureCurrentChat()
        {
            if (_currentChatFilePath is not null)
                return;

            _currentChatCreatedAt = DateTime.Now;
            var fileName = $"{_currentChatCreatedAt:yyyyMMdd_HHmmss}_{Guid.NewGuid():N}_{SanitizeFileName("New chat")}.json";
            _currentChatNeedsTitle = true;
            CurrentChatTitle = "New chat";
            _currentChatFilePath = Path.Combine(GetChatDirectory(create: true)!, fileName);
        }
        /// <summary>
        /// Renames the transcript file and the title once per automatically named chat. Queued
        /// writes are flushed first, so the file holds the latest content when it is moved, and the
        /// generation is checked after each await. A file error keeps the old name and leaves the
        /// chat eligible for a later rename; a cancellation propagates to the send path.
        /// </summary>
        private async Task ApplyGeneratedChatTitleAsync(string? generatedTitle, CancellationToken cancellationToken)
        {
            // Only automatically named chats are renamed. A user or previously saved title remains stable.
            if (!_currentChatNeedsTitle || _currentChatFilePath is null)
                return;

            var title = NormalizeGeneratedChatTitle(generatedTitle);
            if (title is null)
                return;

            var directory = Path.GetDirectoryName(_currentChatFilePath);
            if (string.IsNullOrWhiteSpace(directory))
                return;

            var newFilePath = CreateAvailableChatFilePath(directory, _currentChatCreatedAt, title);
            try
            {
                var generation = _chatGeneration;
                await _chatHistory.FlushAsync();
                cancellationToken.ThrowIfCancellationRequested();
                if (generation != _chatGeneration)
                    throw new OperationCanceledException(cancellationToken);

                if (!string.Equals(_currentChatFilePath, newFilePath, StringComparison.OrdinalIgnoreCase))
                {
                    // Move the saved transcript to its final name before showing the name.
                    var previousPath = _currentChatFilePath;
                    await Task.Run(() =>
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        // The move happens only if the transcript file exists; any ".summary" file
                        // next to the old name is deleted so that it does not refer to a file that
                        // no longer exists.
                        if (File.Exists(previousPath))
                            File.Move(previousPath, newFilePath);
                        // Transcript renaming must not leave an orphan summary sidecar behind.
                        if (File.Exists(previousPath + ".summary"))
                            File.Delete(previousPath + ".summary");
                    }, cancellationToken);
                    cancellationToken.ThrowIfCancellationRequested();
                    if (generation != _chatGeneration)
                        throw new OperationCanceledException(cancellationToken);

                    _currentChatFilePath = newFilePath;
                }

                CurrentChatTitle = title;
                _currentChatNeedsTitle = false;
            }
            catch (IOException)
            {
                // Keep the transcript accessible under its original filename if the final rename is unavailable.
            }
            catch (UnauthorizedAccessException)
            {
            }
        }

        /// <summary>
        /// Only changes of the AI availability property requery Send.
        /// </summary>
        private void CloudConnectionState_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(CloudConnectionState.IsDesignerAiAvailable))
                (SendCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Collapses whitespace runs into single spaces, trims quotes and punctuation, and cuts the
        /// result to 60 characters. For example, a title of "Door puzzle setup." wrapped in quotes,
        /// with extra spaces and line breaks, becomes Door puzzle setup. Blank and placeholder
        /// titles return null.
        /// </summary>
        private static string? NormalizeGeneratedChatTitle(string? title)
        {
            if (string.IsNullOrWhiteSpace(title))
                return null;

            var normalized = string.Join(" ", title.Split([' ', '\r', '\n', '\t'], StringSplitOptions.RemoveEmptyEntries));
            normalized = normalized.Trim(' ', '"', '\'', '.', ',', ':', ';', '-', '–', '—');
            if (normalized.Length > 60)
                normalized = normalized[..60].TrimEnd();

            return string.IsNullOrWhiteSpace(normalized)
                || string.Equals(normalized, "New chat", StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, "AI chat", StringComparison.OrdinalIgnoreCase)
                ? null
                : normalized;
        }

        /// <summary>
        /// The base name is the creation time plus the sanitized title. Suffixes start at 2 while a
        /// file other than the current transcript already uses the name, so a second chat with the
        /// same time and title becomes "_2". The current path counts as free.
        /// </summary>
        private string CreateAvailableChatFilePath(string directory, DateTime createdAt, string title)
        {
            var baseName = createdAt.ToString("yyyyMMdd_HHmmss") + "_" + SanitizeFileName(title);
            var filePath = Path.Combine(directory, baseName + ".json");
            for (var suffix = 2; File.Exists(filePath)
                && !string.Equals(filePath, _currentChatFilePath, StringComparison.OrdinalIgnoreCase); suffix++)
            {
                filePath = Path.Combine(directory, $"{baseName}_{suffix}.json");
            }

            return filePath;
        }

        /// <summary>
        /// Returns null without a room or room path. It creates the folder only when asked, so
        /// listing chats never creates an empty folder.
        /// </summary>
        private string? GetChatDirectory(bool create)
        {
            // Match the room's existing saved design folder instead of changing where project files are stored.
            var room = RoomDirector.Instance.CurrentRoom;
            if (room is null || string.IsNullOrWhiteSpace(room.RoomPath))
                return null;

            var chatDirectory = Path.Combine(room.RoomPath, "AI-Chats");
            if (create)
                Directory.CreateDirectory(chatDirectory);

            return chatDirectory;
        }

        /// <summary>
        /// Pending messages are skipped, so a request in progress is never saved as "Thinking...".
        /// The JSON is handed to `_chatHistory`, whose `FlushAsync` is awaited before reads and
        /// renames.
        /// </summary>
        private void SaveCurrentChat()
        {
            if (_currentChatFilePath is null)
                return;

            var now = DateTime.Now;
            var document = new AISupportChatDocument
            {
                Title = CurrentChatTitle,
                ConversationId = _conversationId,
                CreatedAt = _currentChatCreatedAt == DateTime.MinValue ? now : _currentChatCreatedAt,
                UpdatedAt = now,
                Messages = Messages.Where(message => !message.IsPending).ToList(),
                Diagnostics = _chatDiagnostics.ToList()
            };

            var json = JsonSerializer.Serialize(document, new JsonSerializerOptions { WriteIndented = true });
            _chatHistory.Save(_currentChatFilePath, json);
        }

        /// <summary>
        /// A file that deserializes to JSON null yields an empty document rather than null.
        /// </summary>
        private static AISupportChatDocument ReadChatDocument(string filePath)
        {
            return JsonSerializer.Deserialize<AISupportChatDocument>(File.ReadAllText(filePath)) ?? new AISupportChatDocument();
        }

        /// <summary>
        /// Invalid file-name characters become '-', and leading or trailing spaces, dots and dashes
        /// are trimmed. An empty result falls back to "AI chat", and the name is cut to 60
        /// characters. For example, on Windows "A/B?" becomes "A-B".
        /// </summary>
        private static string SanitizeFileName(string title)
        {
            var invalidChars = Path.GetInvalidFileNameChars();
            var sanitized = new string(title.Select(ch => Array.IndexOf(invalidChars, ch) >= 0 ? '-' : ch).ToArray());
            sanitized = sanitized.Trim(' ', '.', '-');
            if (string.IsNullOrWhiteSpace(sanitized))
                sanitized = "AI chat";

            return sanitized.Length <= 60 ? sanitized : sanitized[..60];
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        private void NotifyPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        /// <summary>
        /// Fills the backing list directly and raises the `Count` and indexer notifications and one
        /// Reset afterwards, instead of one Add event per message. `CheckReentrancy` blocks a
        /// replacement from inside another collection-changed handler.
        /// </summary>
        private sealed class ChatMessageCollection : ObservableCollection<AISupportMessageModel>
        {
            // A loaded transcript is one presentation state. Reset notifications are sufficient
            // for the visible list, which immediately re-queries its existing IsVisible filter.
            internal void ReplaceAll(IReadOnlyList<AISupportMessageModel> messages)
            {
                CheckReentrancy();
                Items.Clear();
                foreach (var message in messages)
                    Items.Add(message);

                OnPropertyChanged(new PropertyChangedEventArgs(nameof(Count)));
                OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
                OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
            }
        }

        /// <summary>
        /// Serialized shape of a transcript file, holding the chat's messages and its diagnostics.
        /// </summary>
        private sealed class AISupportChatDocument
        {
            public string Title { get; set; }
            public string ConversationId { get; set; }
            public DateTime CreatedAt { get; set; }
            public DateTime UpdatedAt { get; set; }
            public List<AISupportMessageModel> Messages { get; set; } = [];
            public List<AISupportRequestDiagnosticModel> Diagnostics { get; set; } = [];
        }

        /// <summary>
        /// Persisted record of one request, covering its timing, outcome, last phase and error
        /// details, for matching with the id shown to the user.
        /// </summary>
        private sealed class AISupportRequestDiagnosticModel
        {
            public string? DiagnosticId { get; set; }
            public DateTime StartedAtUtc { get; set; }
            public DateTime? CompletedAtUtc { get; set; }
            public long? DurationMilliseconds { get; set; }
            public string? Outcome { get; set; }
            public string? LastPhase { get; set; }
            public int? HttpStatusCode { get; set; }
            public string? ErrorCode { get; set; }
            public string? ErrorCategory { get; set; }
            public string? ServerRequestId { get; set; }
            public string? DesignerVersion { get; set; }
        }

        /// <summary>
        /// Result of `ParseEditTarget`; both parts are null for blank input, and `EventName` is
        /// null when no separator split matched.
        /// </summary>
        private sealed record AISupportEditTarget(string? ComponentName, string? EventName);

        /// <summary>
        /// Parameterless command with its own `CanExecuteChanged` event, which is raised only
        /// through `RaiseCanExecuteChanged`; the other two command types hook into `CommandManager`
        /// instead.
        /// </summary>
        private sealed class RelayCommand : ICommand
        {
            private readonly Action _execute;
            private readonly Func<bool>? _canExecute;

            public RelayCommand(Action execute, Func<bool>? canExecute = null)
            {
                _execute = execute;
                _canExecute = canExecute;
            }

            public bool CanExecute(object? parameter) => _canExecute?.Invoke() ?? true;
            public void Execute(object? parameter) => _execute();
            public event EventHandler? CanExecuteChanged;
            public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// The parameter must be of type T. A parameter of another type, including null for a
        /// reference type, makes `CanExecute` false, and `Execute` then does nothing.
        /// </summary>
        private sealed class RelayCommand<T> : ICommand
        {
            private readonly Action<T> _execute;
            private readonly Func<T, bool>? _canExecute;

            public RelayCommand(Action<T> execute, Func<T, bool>? canExecute = null)
            {
                _execute = execute;
                _canExecute = canExecute;
            }

            public bool CanExecute(object? parameter) => parameter is T value && (_canExecute?.Invoke(value) ?? true);
            public void Execute(object? parameter)
            {
                if (parameter is T value)
                    _execute(value);
            }

            public event EventHandler? CanExecuteChanged
            {
                add => CommandManager.RequerySuggested += value;
                remove => CommandManager.RequerySuggested -= value;
            }
        }

        /// <summary>
        /// Command for asynchronous work. The parameter is ignored, and `RaiseCanExecuteChanged`
        /// asks `CommandManager` to requery every command.
        /// </summary>
        private sealed class AsyncRelayCommand : ICommand
        {
            private readonly Func<Task> _execute;
            private readonly Func<bool>? _canExecute;

            public AsyncRelayCommand(Func<Task> execute, Func<bool>? canExecute = null)
            {
                _execute = execute;
                _canExecute = canExecute;
            }

            public bool CanExecute(object? parameter)
            {
                return _canExecute?.Invoke() ?? true;
            }

            /// <summary>
            /// `async void` is required by `ICommand`; the awaited task runs to completion without
            /// returning anything to the caller.
            /// </summary>
            public async void Execute(object? parameter)
            {
                await _execute();
            }

            public event EventHandler? CanExecuteChanged
            {
                add => CommandManager.RequerySuggested += value;
                remove => CommandManager.RequerySuggested -= value;
            }

            public void RaiseCanExecuteChanged()
            {
                CommandManager.InvalidateRequerySuggested();
            }
        }
    }
}
