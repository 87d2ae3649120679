/*
 * Holds connection details for one Hue bridge. The bridge id is fixed by the constructor. The IP
 * address, API key and client key are settable, and each raises PropertyChanged only when the new
 * string differs by value from the old one.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Calvavio.ErcDesigner.DataModels {
    public class HueBridgeBasicInfoModel : INotifyPropertyChanged {
        public event PropertyChangedEventHandler? PropertyChanged;

        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "") {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// The parameter shares the field's name, so the field is reached through this.
        /// </summary>
        public HueBridgeBasicInfoModel(string _bridgeId) {
            this._bridgeId = _bridgeId;
        }

        /// <summary>
        /// BridgeId has no setter and so never notifies.
        /// </summary>
        public string BridgeId { get { return this._bridgeId; } }

        public string IpAddress {
            get { return this._ipAddress; }
            set {
                if(this._ipAddress != value) {
                    this._ipAddress = value;
                    NotifyPropertyChanged();
                }
            }
        }

        public string ApiKey {
            get { return this._apiKey; }
            set {
                if(this._apiKey != value) {
                    this._apiKey = value;
                    NotifyPropertyChanged();
                }
            }
        }

        public string ClientKey {
            get { return this._clientKey; }
            set {
                if(this._clientKey != value) {
                    this._clientKey = value;
                    NotifyPropertyChanged();
                }
            }
        }

        private string _bridgeId;
        private string _ipAddress;
        private string _apiKey;
        private string _clientKey;
    }
}
