/*
 * Both windows are tied to one Core server: disconnecting or switching server clears all state, so
 * the timer and the one-time expiry check start over.
 */
namespace Calvavio.ErcBasicsUi.Models;

/// <summary>
/// Tracks two independent recovery windows: loss of the Cloud check and a license
/// that is close to expiry when its status is first reported.
/// </summary>
public sealed class CloudLicenseAttention
{
    public static readonly TimeSpan ConnectionRecoveryPeriod = TimeSpan.FromMinutes(15);
    public static readonly TimeSpan StartupRecoveryPeriod = TimeSpan.FromSeconds(30);

    private string _server;
    private DateTime? _unreachableSince;
    private DateTime? _firstLicenseStatus;
    private bool _startupChecked;

    public void ObserveConnection(string server, bool connectedToCore, bool cloudReachable, DateTime now)
    {
        if (!connectedToCore ||
            !string.Equals(_server, server, StringComparison.Ordinal))
        {
            _server = connectedToCore ?  server : null;
            _unreachableSince = null;
            _firstLicenseStatus = null;
            _startupChecked = false;
        }

        // A reachable cloud resets the unreachable timer, so a warning needs 15 unbroken minutes;
        // the first failed observation starts the clock.
        if (!connectedToCore || cloudReachable)
        {
            _unreachableSince = null;
        }
        else if (_unreachableSince == null)
        {
            _unreachableSince = now;
        }
    }

    public bool HasConnectionWarning(DateTime now) =>
        _unreachableSince.HasValue &&
        now - _unreachableSince.Value >= ConnectionRecoveryPeriod;

    public bool ShouldShowStartupExpiryNotice(
        bool available, bool active, DateTime expiryUtc, DateTime now)
    {
        if (_server == null || !available || !active ||
            expiryUtc == DateTime.MinValue || _startupChecked)
        {
            return false;
        }

        // The 30-second wait counts from the first qualifying call, e.g. first call at t, a call
        // at t+10s returns false, a call at t+31s decides.
        _firstLicenseStatus ??= now;
        if (now - _firstLicenseStatus.Value < StartupRecoveryPeriod)
            return false;

        // Marked checked before the expiry test, so the notice is evaluated at most once per
        // server connection whatever the result; it shows only for more than 0 and under 3 days
        // left.
        _startupChecked = true;
        TimeSpan remaining = expiryUtc - now;
        return remaining > TimeSpan.Zero && remaining < TimeSpan.FromDays(3);
    }
}
