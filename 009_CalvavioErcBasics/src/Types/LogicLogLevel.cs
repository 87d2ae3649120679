namespace Calvavio.ErcBasics.Types
{
	/// <summary>
	/// Log levels with explicit values rising from UserInfo at 0 to Error at 4.
	/// </summary>
	public enum LogicLogLevel
	{
		UserInfo = 0,
		ScriptInfo = 1,
		GameInfo = 2,
		Warning = 3,
		Error = 4

	}


}
