/*
 * Four time spans, ordered from shortest to longest: today, two days, one week, two weeks.
 */
namespace Calvavio.ErcBasicsUi.Types
{
    public enum LogPeriod
    {
        Today,
        Last2Days,
        LastWeek,
        Last2Weeks
    }
}
