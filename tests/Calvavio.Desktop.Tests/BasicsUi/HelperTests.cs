/*
 * Checks two UI helpers: the date range a log period maps to, and how enum values get display
 * names from the language resources.
 */
using System.Globalization;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcBasicsUi.Helpers;
using Calvavio.ErcBasicsUi.Types;

namespace Calvavio.Desktop.Tests.BasicsUi;

public class HelperTests
{
    [Fact]
    public void LogPeriod_RunsFromTheFirstDayToToday()
    {
        // LastWeek ends today and starts six days earlier, which makes seven calendar days
        // counting both ends.
        var (start, end) = LogPeriodHelper.GetDateRange(LogPeriod.LastWeek);
        Assert.Equal(DateTime.Today, end);
        Assert.Equal(TimeSpan.FromDays(6), end - start);
    }

    [Fact]
    public void EnumName_ComesFromTheLanguageResources_ElseTheMemberName()
    {
        var culture = CultureInfo.CurrentUICulture;
        // The invariant UI culture selects the default resources. The finally block restores the
        // previous culture so later tests keep theirs.
        CultureInfo.CurrentUICulture = CultureInfo.InvariantCulture;
        try
        {
            Assert.Equal("No certificate", NameHelper.GetEnumName(CertificateErrorType.NoCertificate));
            Assert.Equal("Nocertificate", NameHelper.GetEnumAsObjectName(CertificateErrorType.NoCertificate));
            Assert.Equal("Last2Days", NameHelper.GetEnumName(LogPeriod.Last2Days));
        }
        finally { CultureInfo.CurrentUICulture = culture; }
    }
}
