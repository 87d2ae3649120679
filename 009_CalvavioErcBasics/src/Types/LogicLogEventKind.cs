/*
 * Logic log events as bit flags; each kind is one bit, so RunStarted | ComponentCompleted gives 5.
 */
using System;

namespace Calvavio.ErcBasics.Types
{
	[Flags]
	public enum LogicLogEventKind
	{
		None = 0,
		RunStarted = 1 << 0,
		ComponentActivated = 1 << 1,
		ComponentCompleted = 1 << 2,
		OperatorInjected = 1 << 3,
		Test = 1 << 4
	}

}
