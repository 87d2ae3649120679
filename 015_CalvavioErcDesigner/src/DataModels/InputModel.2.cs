/*
 * An input object whose Invert flag raises PropertyChanged on change. Its resource type is always
 * Input.
 */
using Calvavio.ErcBasics.Types;

namespace Calvavio.ErcDesigner.DataModels {
	public class InputModel : ObjectModel {
        public override ResourceType ResourceType { get { return ResourceType.Input; } }

		public bool Invert {
			get {
				return _invert;
			}
			set {
				if(value != _invert) {
					_invert = value;
					NotifyPropertyChanged();
				}
			}
		}

		private bool _invert;
	}
}
