/*
 * Tracks whether project changes are saved or at least covered by a recovery point. It compares
 * three hashes: the last captured project, the last saved file and the last recovery point or
 * copy. An edit flag and a revision counter cover edits made since the last capture. Completion
 * calls clear the edit flag only if their revision still matches, and a timestamp marks when
 * changes first became unprotected. Every change raises one event with an empty property name, so
 * bindings refresh all properties.
 */
using System.ComponentModel;

namespace Calvavio.ErcDesigner.DataModels;

public sealed class ProjectSaveStatus(Func<DateTime> utcNow = null) : INotifyPropertyChanged
{
    /// <summary>
    /// An injectable clock lets the five-minute urgency check run against a fixed time; the default
    /// is the system UTC clock.
    /// </summary>
    private readonly Func<DateTime> _utcNow = utcNow ?? (() => DateTime.UtcNow);
    private string _capturedHash, _savedHash, _recoveryHash, _error;
    private DateTime? _unprotectedSince;
    private bool _edited, _recoveryError;
    private long _editRevision;
    public event PropertyChangedEventHandler PropertyChanged;

    public DateTime? LastSaved { get; private set; }
    public DateTime? LastRecovery { get; private set; }
    public string LastRecoveryPath { get; private set; }
    public string SavedCopyPath { get; private set; }
    public bool HasUnsavedChanges => _edited || _capturedHash != _savedHash;
    /// <summary>
    /// Changes count as protected when either the saved file or the recovery point matches the
    /// captured hash.
    /// </summary>
    public bool HasUnprotectedChanges => _edited || (_capturedHash != _savedHash && _capturedHash != _recoveryHash);
    public bool HasWarning => !string.IsNullOrEmpty(_error);
    /// <summary>
    /// Example: with a warning set and changes unprotected since 10:00 UTC, the status becomes
    /// urgent at 10:05 or later.
    /// </summary>
    public bool IsUrgent => HasWarning
        && HasUnprotectedChanges
        && _unprotectedSince is { } since
        && _utcNow() - since >= TimeSpan.FromMinutes(5);
    public string ErrorDetails => _error ?? string.Empty;
    /// <summary>Timestamp of the latest successfully written project file.</summary>
    public string LastSuccessfulSaveText => LastSaved?.ToLocalTime().ToString("G") ?? "not saved yet";
    /// <summary>Short recovery failure text used by both status and notification surfaces.</summary>
    public string FailureMessage => _recoveryError
        ? "⚠ Automatic save failed. Your changes remain open."
        : "⚠ Project storage needs attention. Your changes remain open.";
    public string Summary => !HasWarning
        ? $"{(HasUnsavedChanges ? "Unsaved changes. " : "")}Project saved: {Format(LastSaved)}. Recovery point: {Format(LastRecovery)}."
        : $"⚠ {(IsUrgent ? "Recent changes are not protected. " : "")}{(_recoveryError ? "Automatic recovery is unavailable." : "Project storage needs attention.")} Last recovery: {Format(LastRecovery)}.";
    static string Format(DateTime? time) => time?.ToLocalTime().ToString("g") ?? "none yet";
    public long EditRevision => _editRevision;
    public void Reset(string savedHash, DateTime? savedAt)
    {
        _capturedHash = _savedHash = savedHash;
        _error = _recoveryHash = null;
        LastSaved = savedAt;
        LastRecovery = null;
        SavedCopyPath = LastRecoveryPath = null;
        _edited = false;
        _unprotectedSince = null;
        // Bumping the revision means a save or recovery started before the reset cannot later
        // clear the edit flag.
        _editRevision++;
        Changed();
    }

    public void MarkEdited()
    {
        _edited = true;
        _editRevision++;
        // Only the first unprotected edit sets the timestamp, so the urgency clock is not
        // restarted by later edits.
        _unprotectedSince ??= _utcNow();
        Changed();
    }

    public void Capture(string hash)
    {
        // The new snapshot replaces pending edits, after which the hashes alone decide whether
        // unprotected time is kept or started.
        _capturedHash = hash;
        _edited = false;
        if (!HasUnprotectedChanges)
            _unprotectedSince = null;
        else
            _unprotectedSince ??= _utcNow();
        Changed();
    }

    public void Saved(string hash, long revision, DateTime savedAt)
    {
        _savedHash = hash;
        _error = null;
        LastSaved = savedAt;
        // Example: a save started at revision 3 finishes after an edit moved the revision to 4, so
        // the edit flag stays set.
        if (revision == _editRevision) _edited = false;
        if (!HasUnprotectedChanges) _unprotectedSince = null;
        Changed();
    }

    public void Recovered(string hash, long revision, string path, DateTime? recoveredAt = null)
    {
        _recoveryHash = hash;
        LastRecovery = recoveredAt ?? _utcNow();
        LastRecoveryPath = path;
        if (revision == _editRevision) _edited = false;
        // A successful recovery clears only a recovery error; a save error remains until a save
        // succeeds.
        if (_recoveryError) _error = null;
        if (!HasUnprotectedChanges) _unprotectedSince = null;
        Changed();
    }

    /// <summary>Record a failed recovery or save, keeping the relevant storage action.</summary>
    public void Failed(Exception error, string path, bool recovery = true)
    {
        _recoveryError = recovery;
        // The error text is the path, a line break, and the innermost exception's message.
        _error = $"{path}\n{error.GetBaseException().Message}";
        Changed();
    }

    public void Copied(string path, string hash, long revision)
    {
        SavedCopyPath = path;
        _recoveryHash = hash;
        if (revision == _editRevision) _edited = false;
        if (!HasUnprotectedChanges) _unprotectedSince = null;
        Changed();
    }

    public void Refresh() => Changed();
    /// <summary>
    /// An empty property name tells bindings that all properties may have changed.
    /// </summary>
    void Changed() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
}
