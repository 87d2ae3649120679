/*
 * An internal object whose type and test value are editable and notify views. SendTestCommandAsync
 * sends the test value to the hub as a SetLogField command.
 */
using System.Threading.Tasks;
using Calvavio.ErcBasics.Dtos;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcDesigner.CoreConnection;

namespace Calvavio.ErcDesigner.DataModels {
	public class InternalObjectModel : ObjectModel {
        public override ResourceType ResourceType { get { return ResourceType.InternalObject; } }
        public InternalObjectType                     ObjectType {
			get { return _objectType; }
			set {
				if (value != _objectType) {
					_objectType = value;
					NotifyPropertyChanged();
				}
			}
		}

		public string TestValue {
			get {
				return _testValue;
			}
			set {
				if(value != _testValue) {
					_testValue = value;
					NotifyPropertyChanged();
				}
			}
		}

		private InternalObjectType _objectType;
		private string             _testValue = string.Empty;

		/// <summary>
		/// The value goes out as a single "Param" attribute. A null value is replaced by the empty
		/// string.
		/// </summary>
		internal async Task SendTestCommandAsync() {
			// With no hub connector the method returns without sending anything and without error.
			if(ConnectionService.Instance.HubConnector != null) {
                await ConnectionService.Instance.HubConnector.InvokeCommand(
                    this.Id,
                    CommandType.SetLogField,
                    DtoTypedAttribute.FromValue("Param", _testValue ?? string.Empty)
                );
			}
		}
	}
}
