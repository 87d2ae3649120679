/*
 * Holds an activation key and a flag for whether the key is valid. Each raises PropertyChanged
 * only when its value actually changes, so bound controls refresh. The server name is read once at
 * construction from the license client's selected server.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Calvavio.ErcDesigner.CoreConnection;

namespace Calvavio.ErcDesigner.ViewModels
{
    public class LicenseViewModel : INotifyPropertyChanged
    {
        #region Fields

        private bool _isValidKey;
        private string _activationKey;

        #endregion Fields

        #region Properties

        public string ServerName { get; private set; }

        #endregion Properties

        #region Constructors

        public LicenseViewModel()
        {
            // The null-conditional gives a null ServerName instead of an exception when no server
            // is selected.
            ServerName = LicenseClientContext.Instance.ConnectionModel.SelectedServer?.ComputerName;
        }

        #endregion Constructors

        #region Events

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion Events

        #region Methods

        /// <summary>
        /// CallerMemberName supplies the caller's name when no argument is given; both setters pass
        /// the name explicitly.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion Methods

        #region Properties

        public string ActivationKey
        {
            get => _activationKey;
            set
            {
                // String comparison by value, so assigning an equal key raises no event.
                if (_activationKey != value)
                {
                    _activationKey = value;

                    OnPropertyChanged(nameof(ActivationKey));
                }
            }
        }

        public bool IsValidKey
        {
            get => _isValidKey;
            set
            {
                // Same guard as ActivationKey: a repeated true or false raises no event.
                if (_isValidKey != value)
                {
                    _isValidKey = value;

                    OnPropertyChanged(nameof(IsValidKey));
                }
            }
        }


        #endregion Properties
    }
}
