/*
 * Maps configured RFID token names to their values. Unknown tokens pass through unchanged.
 */
using Calvavio.ErcBasics.Config;

namespace Calvavio.ErcGameHost;

internal class RfidLibrary
{
    private Dictionary<string, string> _rfidList = [];

    internal string RfidTranslate(string rfidToken)
    {
        return _rfidList.TryGetValue(rfidToken, out string? value) ? value : rfidToken;
    }

    /// <summary>
    /// Replaces the whole map. When names repeat, the first entry's Value wins, so ToDictionary
    /// never throws on duplicates.
    /// </summary>
    internal void Load(LogicConfiguration logicConfiguration) =>
        _rfidList = logicConfiguration.RfidTokens
                        .GroupBy(x => x.Name)
                        .ToDictionary(
                            group => group.Key,
                            group => group.First().Value);

    internal void Clear() => _rfidList.Clear();
}
