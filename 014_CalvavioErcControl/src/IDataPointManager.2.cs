/*
 * Looks up data points by id, returning a nullable result, and lists the watchable ids.
 */
namespace Calvavio.ErcControl;

public interface IDataPointManager
{
    DataPoint? GetDataPoint(string id);
    string[] GetWatchableDataPointIds();
}

public enum DataPointLogMode
{
    EveryChange,
    Never,
    Interval
}
