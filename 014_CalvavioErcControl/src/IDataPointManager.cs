/*
 * Looks up a data point by id, which may yield null, and lists the ids that can be watched.
 */
namespace Calvavio.ErcControl
{
    public interface IDataPointManager
    {
        DataPoint? GetDataPoint(string id);
        string[] GetWatchableDataPointIds();
    }
}
