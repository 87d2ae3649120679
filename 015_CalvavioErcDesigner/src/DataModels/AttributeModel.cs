/*
 * Binds a named attribute and its value, raising a change notice only when either one changes.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Calvavio.ErcDesigner.DataModels
{
    public class AttributeModel : INotifyPropertyChanged
    {
        private string _attribute;
        private object _value;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the calling property's name, so setters call it with no
        /// argument.
        /// </summary>
        protected void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public string Attribute
        {
            get { return _attribute; }
            set
            {
                if (value != _attribute)
                {
                    _attribute = value;
                    NotifyPropertyChanged();
                }
            }
        }

        public object Value
        {
            get { return _value; }
            set
            {
                // Compares object references, so two separately boxed equal numbers count as a
                // change, and so do equal strings that are distinct instances.
                if (value != _value)
                {
                    _value = value;
                    NotifyPropertyChanged();
                }
            }
        }
    }
}
