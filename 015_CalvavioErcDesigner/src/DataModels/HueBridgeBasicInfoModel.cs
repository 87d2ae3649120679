/*
 * Holds a bridge's connection details for binding: the id is fixed at construction, while the
 * address and both keys are editable and notify only on a real change.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Calvavio.ErcDesigner.DataModels
{
	public class HueBridgeBasicInfoModel : INotifyPropertyChanged
	{
		/// <summary>
		/// The constructor sets only the id, so the other three stay null until they are assigned.
		/// </summary>
		private string _bridgeId, _ipAddress, _apiKey, _clientKey;

		public HueBridgeBasicInfoModel(string _bridgeId)
		{
			this._bridgeId = _bridgeId;
		}

		public string BridgeId { get => _bridgeId; }

		public event PropertyChangedEventHandler? PropertyChanged;
		private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}

		public string IpAddress
		{
			get { return _ipAddress; }
			set
			{
				if (_ipAddress != value)
				{
					_ipAddress = value;
					NotifyPropertyChanged();
				}
			}
		}

		public string ApiKey
		{
			get { return _apiKey; }
			set
			{
				if (_apiKey != value)
				{
					_apiKey = value;
					NotifyPropertyChanged();
				}
			}
		}

		public string ClientKey
		{
			get { return _clientKey; }
			set
			{
				if (_clientKey != value)
				{
					_clientKey = value;
					NotifyPropertyChanged();
				}
			}
		}
	}
}
