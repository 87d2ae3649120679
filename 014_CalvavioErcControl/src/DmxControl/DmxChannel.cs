/*
 * Describes one channel of a DMX fixture, and AnalyseAttribute turns the inverted dimmer channel
 * types into their plain types with Invert set.
 */
using Calvavio.ErcBasics.Types;

namespace Calvavio.ErcControl.DmxControl
{
	public class DmxChannel
	{

		public int Offset { get; set; }

		public int Resolution { get; set; }

		public string PartName { get; set; }

		public DmxChannelType ChannelType { get; set; }

		public bool Invert { get; set; }


		/// <summary>
		/// Other channel types are left unchanged and Invert keeps its current value.
		/// </summary>
		public void AnalyseAttribute()
		{
            switch (this.ChannelType)
            {
				case DmxChannelType.InvDmmPositive:
					ChannelType = DmxChannelType.DmmPositive;
					Invert = true;
					break;
				case DmxChannelType.InvDmmUnsigned:
					ChannelType = DmxChannelType.DmmUnsigned;
					Invert = true;
					break;
				case DmxChannelType.InvDmmNegative:
					ChannelType = DmxChannelType.DmmNegative;
					Invert = true;
					break;
			}
		}
	}
}
