/*
 * Bindable model of one game session: state, pause, timing, completion, languages, skill level and
 * team settings. Most setters store a value and raise PropertyChanged only when it really changes.
 * Several also derive display text or indications. NotifyPropertyChanged also re-raises the
 * derived game-settings properties whenever a settings input changes. GameState and IsPaused both
 * feed UpdateStatePresentation, which produces StateText and StateIndication. SetRemainingTime
 * reads MaxEscapeTime, so that value must be set before progress is meaningful.
 */
using Calvavio.ErcBasics.Types;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace Calvavio.ErcGameHost.Models;

public class GameInfoModel : INotifyPropertyChanged
{
    public int TeamCountMinimum
    {
        get => _teamCountMinimum;
        // Also raises TeamCountChoices, because the choice list is computed from both bounds.
        set
        {
            if (_teamCountMinimum != value)
            {
                _teamCountMinimum = value;
                NotifyPropertyChanged(nameof(TeamCountMinimum));
                NotifyPropertyChanged(nameof(TeamCountChoices));
            }
        }
    }

    public int TeamCountMaximum
    {
        get => _teamCountMaximum;
        set
        {
            if (_teamCountMaximum != value)
            {
                _teamCountMaximum = value;
                NotifyPropertyChanged(nameof(TeamCountMaximum));
                NotifyPropertyChanged(nameof(TeamCountChoices));
            }
        }
    }

    /// <summary>
    /// Computed on every read. With minimum 2 and maximum 4, Range(2, 3) yields 2, 3, 4. A minimum
    /// of 0 or below, or a maximum below the minimum, yields an empty sequence.
    /// </summary>
    public IEnumerable<int> TeamCountChoices
    {
        get
        {
            if (TeamCountMinimum <= 0 || TeamCountMaximum < TeamCountMinimum)
                return Array.Empty<int>();

            return Enumerable.Range(TeamCountMinimum, TeamCountMaximum - TeamCountMinimum + 1);
        }
    }

    public bool RequestTeamCount
    {
        get => _requestTeamCount;
        set
        {
            if (_requestTeamCount != value)
            {
                _requestTeamCount = value;
                NotifyPropertyChanged(nameof(RequestTeamCount));
            }
        }
    }

    public bool RequestTeamInfo
    {
        get => _requestTeamInfo;
        set
        {
            if (_requestTeamInfo != value)
            {
                _requestTeamInfo = value;
                NotifyPropertyChanged(nameof(RequestTeamInfo));
            }
        }
    }

    public bool ForceGameSettings
    {
        get => _forceGameSettings;
        set
        {
            if (_forceGameSettings != value)
            {
                _forceGameSettings = value;
                NotifyPropertyChanged(nameof(ForceGameSettings));
            }
        }
    }

    public int? TeamCount
    {
        get => _teamCount;
        set
        {
            if (_teamCount != value)
            {
                _teamCount = value;
                NotifyPropertyChanged(nameof(TeamCount));
            }
        }
    }

    public string TeamInfo
    {
        get => _teamInfo;
        // A null value is stored as "". When the field already holds "", a null assignment still
        // counts as a change and raises the notification again.
        set
        {
            if (_teamInfo != value)
            {
                _teamInfo = value ?? "";
                NotifyPropertyChanged(nameof(TeamInfo));
            }
        }
    }

    public string[] MissingGameSettings
    {
        get => _missingGameSettings;
        // Raises the notification on every assignment, with no equality check. Null becomes an
        // empty array, so GameSettingsRequired can always read Length.
        set
        {
            _missingGameSettings = value ?? Array.Empty<string>();
            NotifyPropertyChanged(nameof(MissingGameSettings));
        }
    }

    /// <summary>
    /// True when the operator has something to choose: more than one language, more than one skill
    /// level, or a requested team count or team info.
    /// </summary>
    public bool HasGameSettings =>
        LanguageChangeAvailable || SkillLevelChangeAvailable || RequestTeamCount || RequestTeamInfo;

    public bool GameSettingsRequired => MissingGameSettings.Length > 0;

    /// <summary>
    /// Builds a comma-separated summary. Language and skill level appear only if they match an
    /// entry in their list, ignoring case. The team count appears only if it is positive. A
    /// required-settings marker is put first. For example: Languages [de, en], Language "en",
    /// SkillLevels [Easy, Normal], SkillLevel "Normal", RequestTeamCount with TeamCount 3, and a
    /// missing setting give "Game settings required, en, Normal, 3p".
    /// </summary>
    public string GameSettingsSummary
    {
        get
        {
            var parts = new List<string>();

            if (LanguageChangeAvailable && Languages.Contains(Language, StringComparer.OrdinalIgnoreCase))
                parts.Add(Language);

            if (SkillLevelChangeAvailable && SkillLevels.Contains(SkillLevel, StringComparer.OrdinalIgnoreCase))
                parts.Add(SkillLevel);

            if (RequestTeamCount && TeamCount is > 0)
                parts.Add($"{TeamCount}p");

            if (RequestTeamInfo && !string.IsNullOrWhiteSpace(TeamInfo))
                parts.Add(TeamInfo);

            if (MissingGameSettings.Length > 0)
                parts.Insert(0, "Game settings required");

            return string.Join(", ", parts);
        }
    }

    /// <summary>
    /// Zero means no maximum is known, and SetRemainingTime then reports TimeProgress as 0.
    /// </summary>
    private TimeSpan _maxEscapeTime = TimeSpan.Zero;

    private string _remainingSecondsText;

    private string _stateText = "Unknown";

    private string _gameInfoText = "None";

    private SeverityLevel _stateIndication;

    private TimeSpan _gameCorrectionTime;

    private string _gameCorrectionTimeText = "0:00";

    private SeverityLevel _correctionTimeIndication;

    private string[] _languages = Array.Empty<string>();

    private string _language = "";

    private string _languageDisplayText = "";

    private string[] _skillLevels = Array.Empty<string>();

    /// <summary>
    /// The skill level starts as "Normal" even though the skill level list starts empty.
    /// </summary>
    private string _skillLevel = "Normal";

    private bool _requestTeamCount;

    private int _teamCountMinimum;

    private int _teamCountMaximum;

    private bool _requestTeamInfo;

    private bool _forceGameSettings;

    private int? _teamCount;

    private string _teamInfo = "";

    private string[] _missingGameSettings = Array.Empty<string>();

    private double _timeProgress;
    private string _completionFactorText = "0%";
    private double _completionFactor;
    private SeverityLevel _completionHealth = SeverityLevel.Normal;
    private string[] _unreadyConditions = Array.Empty<string>();

    private GameState _gameState;
    private bool _timeRunning;
    private bool _isPaused;

    /// <summary>
    /// The languages are empty at this point, so LanguageDisplayText starts as "N/A".
    /// </summary>
    public GameInfoModel()
    {
        this.SetLanguageDisplayText();
    }

    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// Raises the named property first. For the settings inputs it then raises HasGameSettings,
    /// GameSettingsSummary and GameSettingsRequired, so bindings to these computed properties
    /// refresh without each setter naming them. LanguageChangeAvailable and
    /// SkillLevelChangeAvailable are not in the list, but Languages and SkillLevels cover them.
    /// </summary>
    private void NotifyPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = "")
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        switch (propertyName)
        {
            case nameof(Languages):
            case nameof(Language):
            case nameof(SkillLevels):
            case nameof(SkillLevel):
            case nameof(RequestTeamCount):
            case nameof(TeamCount):
            case nameof(RequestTeamInfo):
            case nameof(TeamInfo):
            case nameof(MissingGameSettings):
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HasGameSettings)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(GameSettingsSummary)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(GameSettingsRequired)));
                break;
        }
    }

    /// <summary>
    /// Rückgabe, ob das Spiel läuft, dann steht auch im GameInfoModel etwas zum laufenden Spiel bereit.
    /// </summary>
    public bool GameIsRunning
    {
        get
        {
            // Only Running and RunningFailed count as running. This also decides whether IsPaused
            // overrides the state display.
            if (_gameState is GameState.Running or GameState.RunningFailed)
                return true;
            else
                return false;
        }
    }

    /// <summary>
    /// Gibt an ob die Zeit läuft.
    /// Um die Zeit anzuhalten wird an den Server ein Pause-Request gesendet.
    /// Damit wird auf dem Client nicht die Zeit direkt angehalten, sondern mit einer Verzögerung der reguläre GameState=Pause empfangen.
    /// Mit TimeRunning kann zwischen verschiedenen GameStates für laufende Spiele unterschieden werden und nur auf Änderung bezüglich
    /// laufender Spiel geachtet werden.
    /// </summary>
    public bool TimeRunning
    {
        get => _timeRunning;
        set
        {
            if (value != _timeRunning)
            {
                _timeRunning = value;
                NotifyPropertyChanged(nameof(TimeRunning));
            }
        }
    }

    public bool IsPaused
    {
        get => _isPaused;
        set
        {
            // UpdateStatePresentation runs before IsPaused is raised, so StateText and
            // StateIndication notifications reach listeners first.
            if (value != _isPaused)
            {
                _isPaused = value;
                UpdateStatePresentation();
                NotifyPropertyChanged(nameof(IsPaused));
            }
        }
    }

    /// <summary>
    /// The completion factor of the game. On hundred percent the player escaped (escape room), have found the treasure (hide and seek), reached the last checkpoint (race game).
    /// Should rise monotonically up to 100%. Unlike TimeProgress, a pause does not has the be a pause for this value (but can be).
    /// </summary>
    public double CompletionFactor
    {
        get => _completionFactor;
        set
        {
            if (value != _completionFactor)
            {
                _completionFactor = value;
                NotifyPropertyChanged(nameof(CompletionFactor));
            }
            // The text is recomputed on every assignment and truncates toward zero: 0.756 gives
            // "75%", and 1.0 gives "100%".
            this.CompletionFactorText = $"{(int)(_completionFactor * 100)}%";
        }
    }

    public string CompletionFactorText
    {
        get => _completionFactorText;
        set
        {
            if (value != _completionFactorText)
            {
                _completionFactorText = value;
                NotifyPropertyChanged(nameof(CompletionFactorText));
            }
        }
    }

    public SeverityLevel CompletionHealth
    {
        get => _completionHealth;
        set
        {
            if (value != _completionHealth)
            {
                _completionHealth = value;
                NotifyPropertyChanged(nameof(CompletionHealth));
            }
        }
    }

    public double TimeProgress
    {
        get => _timeProgress;
        set
        {
            if (value != _timeProgress)
            {
                _timeProgress = value;
                NotifyPropertyChanged(nameof(TimeProgress));
            }
        }
    }

    public string RemainingSecondsText
    {
        get => _remainingSecondsText;
        set
        {
            if (value != _remainingSecondsText)
            {
                _remainingSecondsText = value;
                NotifyPropertyChanged(nameof(RemainingSecondsText));
            }
        }
    }

    /// <summary>
    /// The minutes come from TotalMinutes, so hours are folded in: 90 minutes remaining gives
    /// "90:00". TimeProgress is the elapsed fraction and is not clamped. With MaxEscapeTime at 60
    /// minutes and 45:30 remaining, it is (3600 − 2730) / 3600 ≈ 0.24.
    /// </summary>
    public void SetRemainingTime(TimeSpan remainingTime)
    {
        RemainingSecondsText = $"{(int)remainingTime.TotalMinutes:00}:{remainingTime.Seconds:00}";
        if (_maxEscapeTime != TimeSpan.Zero)
        {
            TimeProgress = (_maxEscapeTime - remainingTime).TotalSeconds / _maxEscapeTime.TotalSeconds;
        }
        else
            TimeProgress = 0;
    }

    public string StateText
    {
        get => _stateText;
        set
        {
            if (value != _stateText)
            {
                _stateText = value;
                NotifyPropertyChanged("StateText");
            }
        }
    }

    public string GameInfoText
    {
        get => _gameInfoText;
        set
        {
            if (value != _gameInfoText)
            {
                _gameInfoText = value;
                NotifyPropertyChanged("GameInfoText");
            }
        }
    }

    public string[] Languages
    {
        get => _languages;
        set
        {
            // Arrays are compared by reference, so a new array with the same contents still counts
            // as a change. Null is stored as an empty array, and the display text is refreshed
            // afterwards.
            if (value != _languages)
            {
                _languages = value ?? Array.Empty<string>();
                NotifyPropertyChanged(nameof(Languages));
                NotifyPropertyChanged(nameof(LanguageChangeAvailable));
                this.SetLanguageDisplayText();
            }
        }
    }

    /// <summary>
    /// A single language offers nothing to switch, so at least two are required.
    /// </summary>
    public bool LanguageChangeAvailable => _languages.Length > 1;

    public string Language
    {
        get => _language;
        set
        {
            // Null is stored as it is here; SetLanguageDisplayText and GameSettingsSummary both
            // treat it as no language selected.
            if (value != _language)
            {
                _language = value;
                NotifyPropertyChanged(nameof(Language));
                this.SetLanguageDisplayText();
            }
        }
    }

    public string LanguageDisplayText
    {
        get => _languageDisplayText;
        set
        {
            if (value != _languageDisplayText)
            {
                _languageDisplayText = value;
                NotifyPropertyChanged(nameof(LanguageDisplayText));
            }
        }
    }

    public string[] SkillLevels
    {
        get => _skillLevels;
        set
        {
            // Reference comparison, as with Languages. Null becomes an empty array, and
            // SkillLevelDisplayText is raised too because bindings may depend on it.
            if (value != _skillLevels)
            {
                _skillLevels = value ?? Array.Empty<string>();
                NotifyPropertyChanged(nameof(SkillLevels));
                NotifyPropertyChanged(nameof(SkillLevelChangeAvailable));
                NotifyPropertyChanged(nameof(SkillLevelDisplayText));
            }
        }
    }

    public bool SkillLevelChangeAvailable => _skillLevels.Length > 1;

    /// <summary>
    /// Mirrors SkillLevel exactly; it exists so it can be raised alongside SkillLevel and
    /// SkillLevels.
    /// </summary>
    public string SkillLevelDisplayText => SkillLevel;

    public string SkillLevel
    {
        get => _skillLevel;
        set
        {
            // A null value is stored as "".
            if (_skillLevel != value)
            {
                _skillLevel = value ?? "";
                NotifyPropertyChanged(nameof(SkillLevel));
                NotifyPropertyChanged(nameof(SkillLevelDisplayText));
            }
        }
    }

    public SeverityLevel StateIndication
    {
        get => _stateIndication;
        set
        {
            if (value != _stateIndication)
            {
                _stateIndication = value;
                NotifyPropertyChanged(nameof(StateIndication));
            }
        }
    }

    public TimeSpan GameCorrectionTime
    {
        get => _gameCorrectionTime;
        // The text and the indication are recomputed on every assignment. The text uses the
        // Minutes and Seconds components, so 2 min 5 s gives "2:05". A negative correction sets
        // Alarm; zero or more sets None.
        set
        {
            if (value != _gameCorrectionTime)
            {
                _gameCorrectionTime = value;
                NotifyPropertyChanged(nameof(GameCorrectionTime));
            }
            this.GameCorrectionTimeText = $"{_gameCorrectionTime.Minutes}:{_gameCorrectionTime.Seconds:00}";
            if (_gameCorrectionTime < TimeSpan.Zero)
            {
                CorrectionTimeIndication = SeverityLevel.Alarm;
            }
            else
            {
                CorrectionTimeIndication = SeverityLevel.None;
            }
        }
    }

    public string GameCorrectionTimeText
    {
        get => _gameCorrectionTimeText;
        set
        {
            if (value != _gameCorrectionTimeText)
            {
                _gameCorrectionTimeText = value;
                NotifyPropertyChanged(nameof(GameCorrectionTimeText));
            }
        }
    }

    public SeverityLevel CorrectionTimeIndication
    {
        get => _correctionTimeIndication;
        set
        {
            if (value != _correctionTimeIndication)
            {
                _correctionTimeIndication = value;
                NotifyPropertyChanged(nameof(CorrectionTimeIndication));
            }
        }
    }

    public string[] UnreadyConditions
    {
        get => _unreadyConditions;
        set
        {
            if (value != _unreadyConditions)
            {
                _unreadyConditions = value;
                NotifyPropertyChanged(nameof(UnreadyConditions));
            }
        }
    }
    public TimeSpan MaxEscapeTime
    {
        get => _maxEscapeTime;
        // Changing the maximum does not recompute TimeProgress; it takes effect at the next
        // SetRemainingTime call.
        set
        {
            if (value != _maxEscapeTime)
            {
                _maxEscapeTime = value;
                NotifyPropertyChanged(nameof(MaxEscapeTime));
            }
        }
    }


    public GameState GameState
    {
        get => _gameState;
        // UpdateStatePresentation runs before GameState is raised, so the derived text is current
        // when listeners react.
        set
        {
            if (value != _gameState)
            {
                _gameState = value;
                UpdateStatePresentation();
                NotifyPropertyChanged(nameof(GameState));
            }
        }
    }

    private void UpdateStatePresentation()
    {
        // A pause only overrides the display while the game counts as running (Running or RunningFailed).
        if (_isPaused && this.GameIsRunning)
        {
            this.StateText = "Paused";
            this.StateIndication = SeverityLevel.Warning;
            return;
        }

        // Reached when the game is not paused, or when it is paused but not running. A paused
        // Ready game therefore still shows "Ready" with Normal. Any state not listed falls back to
        // "None".
        switch (_gameState)
        {
            case GameState.RunningFailed:
            case GameState.FinishedFailed:
                this.StateText = "Failed";
                this.StateIndication = SeverityLevel.Alarm;
                break;

            case GameState.FinishedSuccess:
                this.StateText = "Success";
                this.StateIndication = SeverityLevel.Good;
                break;

            case GameState.Ready:
                this.StateText = "Ready";
                this.StateIndication = SeverityLevel.Normal;
                break;

            case GameState.Stopped:
                this.StateText = "Stopped";
                this.StateIndication = SeverityLevel.Warning;
                break;

            case GameState.Running:
                this.StateText = "Running";
                this.StateIndication = SeverityLevel.Highlight;
                break;

            default:
                this.StateText = "None";
                this.StateIndication = SeverityLevel.None;
                break;
        }
    }

    /// <summary>
    /// An empty language list shows "N/A". Otherwise a null or empty Language shows "Default", and
    /// any other value shows the language itself.
    /// </summary>
    public void SetLanguageDisplayText()
    {
        if (_languages.Length == 0)
            this.LanguageDisplayText = "N/A";
        else
        {
            if (string.IsNullOrEmpty(this.Language))
                LanguageDisplayText = "Default";
            else
                LanguageDisplayText = _language;
        }
    }
}
