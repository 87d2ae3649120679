/*
 * Holds the selected audio input device id and notifies bindings when it changes.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Calvavio.ErcDesigner.DataModels
{
    public class AudioInputSettings : INotifyPropertyChanged
    {
        /// <summary>
        /// Starts as an empty string rather than null.
        /// </summary>
        private string _audioInputDeviceId = "";

        public event PropertyChangedEventHandler PropertyChanged;

        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public string AudioInputDeviceId
        {
            get { return _audioInputDeviceId; }
            set
            {
                // Uses ordinal string comparison, so only a real change in the id raises a notice;
                // null and empty count as different.
                if (_audioInputDeviceId != value)
                {
                    _audioInputDeviceId = value;
                    NotifyPropertyChanged();
                }
            }
        }
    }
}
