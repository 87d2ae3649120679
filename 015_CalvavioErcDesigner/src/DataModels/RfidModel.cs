/*
 * Models an RFID reader object in the designer and keeps a derived CanAddToLib flag. The flag is
 * true only when a DeviceChannel is set, the raw reading is not "-", and Value renders as "-".
 */
using System.Runtime.CompilerServices;
using Calvavio.ErcBasics.Config;
using Calvavio.ErcBasics.Types;

namespace Calvavio.ErcDesigner.DataModels
{
    public class RfidModel : ObjectModel
    {
        public override ResourceType ResourceType => ResourceType.RfidReader;

        private string _rawValue = null!;
        public string RawValue
        {
            get => _rawValue;
            set
            {
                if (value != _rawValue)
                {
                    _rawValue = value;
                    NotifyPropertyChanged();
                }
                // This runs on every assignment, even when the value is unchanged, so re-setting
                // RawValue rechecks DeviceChannel and Value.
                CanAddToLib = DeviceChannel != null && RawValue != "-" && Value.ToString() == "-";
            }
        }

        private bool _canAddToLib;
        public bool CanAddToLib
        {
            get => _canAddToLib;
            set
            {
                if (_canAddToLib != value)
                {
                    _canAddToLib = value;
                    NotifyPropertyChanged();;
                }
            }
        }
    }
}
