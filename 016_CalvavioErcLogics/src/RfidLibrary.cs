/*
 * Holds a table built from the configured RFID tokens, keyed by Name and mapping to Value. Lookups
 * give the paired Value, or the input unchanged when it is not a key.
 */
namespace Calvavio.ErcLogics;

internal class RfidLibrary
{
	private static RfidLibrary? _instance;
	private Dictionary<string, string> _rfidList = [];

	internal static RfidLibrary Instance
	{
		get
		{
			if (_instance == null)
			{
				_instance = new RfidLibrary();				
			}			
			return _instance;
		}
	}
	internal string RfidTranslate(string rfidToken)
	{		
		return _rfidList.TryGetValue(rfidToken, out var value) ? value : rfidToken;		
	}
	
	internal void Start(Calvavio.ErcBasics.Config.LogicConfiguration logicConfiguration)
	{		
		// When names repeat, the first token with that name wins.
		_rfidList = logicConfiguration.RfidTokens
        .GroupBy(x => x.Name)
        .ToDictionary(group => group.Key, group => group.First().Value);
	}

	internal void Stop()
	{
		_rfidList.Clear();
	}
}
