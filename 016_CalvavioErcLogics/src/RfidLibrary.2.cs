/*
 * Maps RFID token names to configured values through one lazily created shared instance. Start
 * builds the lookup from the configuration, RfidTranslate returns the mapped value or the
 * unchanged token when there is no entry, and Stop empties the lookup.
 */
using Calvavio.ErcBasics.Config;

namespace Calvavio.ErcLogics;

internal class RfidLibrary
{
    private static RfidLibrary? _instance;
    internal static RfidLibrary Instance { get { 
            if (_instance == null)
            {
                _instance = new RfidLibrary();
            }
            return _instance;
        } }

    private Dictionary<string, string> _rfidList = new();
    internal string? RfidTranslate(string rfidToken)
    {

        string? val;
        if (_rfidList.TryGetValue(rfidToken, out val))
        {
            return val;
        }
        else
        {
            return rfidToken;
        }
    }
    internal void Start(LogicConfiguration logicConfiguration)
    {
        // Grouping by name keeps only the first value for duplicate names, e.g. two entries named
        // A with values 1 and 2 map A to 1, where ToDictionary alone would throw.
        _rfidList = logicConfiguration.RfidTokens.GroupBy(x => x.Name).ToDictionary(group => group.Key, group => group.First().Value);
    }
    internal void Stop()
    {
        _rfidList.Clear();
    }
}
