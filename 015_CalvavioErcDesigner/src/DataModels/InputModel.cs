/*
 * Input resource object that adds an invert flag and notifies bound views whenever it changes.
 */
using Calvavio.ErcBasics.Types;

namespace Calvavio.ErcDesigner.DataModels
{
	public class InputModel : ObjectModel
	{
		private bool _invert;

		public override ResourceType ResourceType => ResourceType.Input;

		public bool Invert
		{
			get { return _invert; }
			set
			{
				if (value != _invert)
				{
					_invert = value;
					NotifyPropertyChanged();
				}
			}
		}
	}
}
