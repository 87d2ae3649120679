/*
 * Logical-signal object with a type and a test value that it can send as a SetValue command
 * through the shared hub connection.
 */
using Calvavio.ErcBasics.Dtos;
using Calvavio.ErcBasics.Types;
using System.Threading.Tasks;

namespace Calvavio.ErcDesigner.DataModels
{
	public class InternalObjectModel : ObjectModel
	{
		private InternalObjectType _objectType;
		public override ResourceType ResourceType => ResourceType.InternalObject;

		public InternalObjectType ObjectType
		{
			get { return _objectType; }
			set
			{
				if (value != _objectType)
				{
					_objectType = value;
					NotifyPropertyChanged();
				}
			}
		}

		private string _testValue = string.Empty;

		public string TestValue
		{
			get { return _testValue; }
			set
			{
				if (value != _testValue)
				{
					_testValue = value;
					NotifyPropertyChanged();
				}
			}
		}

		internal async Task SendTestCommandAsync()
		{
			// Without a connection nothing is sent and nothing is reported; otherwise the test
			// value is sent as one attribute named "Param", empty when null.
			var connection = CoreConnection.ConnectionService.Instance.HubConnector;
			if (connection != null)
			{
				await connection.InvokeCommand(this.Id, CommandType.SetValue, [DtoTypedAttribute.FromValue("Param", _testValue ?? string.Empty)], false);
			}
		}
	}
}
