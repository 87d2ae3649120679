/*
 * Holds one DMX channel of a personality: a zero-based offset kept in step with a one-based
 * address, a resolution, the name of the part it belongs to, and an attribute text derived from
 * its channel type or custom type.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Calvavio.ErcBasics.Types;
using System;

namespace Calvavio.ErcDesigner.DataModels
{
    public class DmxChannel : INotifyPropertyChanged
    {
        /// <summary>
        /// _offset starts at 0 and _address at 1, so the pair agrees before either setter runs.
        /// </summary>
        private int _offset;
        private int _address = 1;
        private int _resolution;
        private DmxChannelType _channelType;
        private string _customType;
        private string _partName;
        private string _attribute;

        public event PropertyChangedEventHandler PropertyChanged;

        protected void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public string PartName
        {
            get { return _partName; }
            set
            {
                if (value != _partName)
                {
                    _partName = value;
                    NotifyPropertyChanged();
                }
            }
        }

        public int Offset
        {
            get { return _offset; }
            set
            {
                if (value != _offset)
                {
                    _offset = value;
                    // Address follows as offset + 1; offset 4 sets address 5, whose setter writes
                    // offset 4 back, finds it unchanged and stops, so the mutual update does not
                    // loop.
                    Address = _offset + 1;
                    NotifyPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Written only through Offset, so Address raises its change notice before Offset raises
        /// its own.
        /// </summary>
        public int Address
        {
            get { return _address; }
            private set
            {
                if (value != _address)
                {
                    _address = value;
                    Offset = _address - 1;
                    NotifyPropertyChanged();
                }
            }
        }

        public int Resolution
        {
            get { return _resolution; }
            set
            {
                if (value != _resolution)
                {
                    _resolution = value;
                    NotifyPropertyChanged();
                }
            }
        }

        public string Attribute
        {
            get { return _attribute; }
            private set
            {
                if (value != _attribute)
                {
                    _attribute = value;
                    NotifyPropertyChanged();
                }
            }
        }

        public DmxChannelType ChannelType
        {
            get { return _channelType; }
            set
            {
                if (value != _channelType)
                {
                    _channelType = value;
                    NotifyPropertyChanged();
                    UpdateAttribute();
                }
            }

        }

        public string CustomType
        {
            get { return _customType; }
            set
            {
                if (value != _customType)
                {
                    _customType = value;
                    NotifyPropertyChanged();
                    UpdateAttribute();
                }
            }
        }

        /// <summary>
        /// An Unknown channel type shows the custom type text, and any other type shows its enum
        /// name; both setters call this, so Attribute is recomputed whenever either changes.
        /// </summary>
        private void UpdateAttribute()
        {
            if (_channelType == DmxChannelType.Unknown)
            {
                Attribute = _customType;
            }
            else
            {
                Attribute = _channelType.ToString();
            }
        }
    }
}
