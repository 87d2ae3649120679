namespace Calvavio.ErcBasics.Types
{
	/// <summary>
	/// Provides extension methods for working with <see cref="CommandType"/> enum values.
	/// </summary>
	public static class CommandTypeExtensions
	{
		/// <summary>
		/// Determines whether the specified <see cref="CommandType"/> represents a command that
		/// discretely drives a digital output — on, off, toggle, or flash.
		/// </summary>
		/// <param name="type">The <see cref="CommandType"/> to check.</param>
		/// <returns><c>true</c> if the command discretely drives a digital output (on, off,
		/// toggle, or flash); otherwise, <c>false</c>.</returns>
		public static bool IsDiscreteOutputCommand(this CommandType type)
		{
			// Any command not listed here, including new enum members, counts as non-discrete
			// until it is added to this list.
			switch (type)
			{
				case CommandType.SetOutputOn:             // On/Off/Toggle Output Channels
				case CommandType.SetOutputOff:
				case CommandType.SetOutputChannelToggle:
				// Flash commands count as discrete because they switch the output on or off, not
				// to an intermediate level.
				case CommandType.FlashOutputOn:
				case CommandType.FlashOutputOff:
					return true;

				default:
					return false;
			}
		}
	}
}
