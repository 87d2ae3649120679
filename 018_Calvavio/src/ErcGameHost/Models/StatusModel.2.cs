/*
 * Holds one room status entry (its id, resource type and monitoring flag) and its current value,
 * and tells WPF bindings when that value changes. The text value drives the monitor display:
 * MonitorValue falls back to "-", and InputIsPositive reads the text as a bool or an
 * invariant-culture number above zero to pick the fill and text brushes. The AsText setter also
 * raises change events for these derived properties. SetStateAsColor maps an int state to a black
 * or blue brush. Every AsColorBrush assignment recomputes AdaptedTextBrush from the brush's
 * luminance, so text on the colour stays readable.
 */
using Calvavio.ErcBasics.Helpers;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcGameHost.Helpers;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows.Media;

namespace Calvavio.ErcGameHost.Models
{
    public class StatusModel : INotifyPropertyChanged
    {
        private readonly string _id;
        private readonly string _name;
        private readonly ResourceType _resourceType;
        private readonly SmartObjectType _externalObjectType;
        private readonly bool _monitoringEnabled;
        public string Id => _id;
        public string Name => _name;
        public ResourceType ResourceType => _resourceType;
        public SmartObjectType ExternalObjectType => _externalObjectType;
        public bool MonitoringEnabled => _monitoringEnabled;

        public string MonitorValue
        {
            get
            {
                // Empty or whitespace-only text shows as "-".
                if (!string.IsNullOrWhiteSpace(AsText))
                {
                    return AsText;
                }
                return "-";
            }
        }
        private bool InputIsPositive
        {
            get
            {
                // Tries "true"/"false" first, ignoring case; anything else must be an
                // invariant-culture number above zero. For example "0.5" is positive, while "0",
                // "-1", "abc" and "1,5" are not, because Float style allows no thousands
                // separator.
                if (!bool.TryParse(AsText, out bool boolValue))
                {
                    return double.TryParse(AsText, NumberStyles.Float, CultureInfo.InvariantCulture, out double doubleValue) && doubleValue > 0;
                }
                return boolValue;
            }
        }
        /// <summary>
        /// These brushes have no backing field; the AsText setter raises their change events.
        /// </summary>
        public Brush MonitorInputBrush => InputIsPositive ? InputOnBrush : InputOffBrush;
        public Brush MonitorInputTextBrush => InputIsPositive ? Brushes.Black : Brushes.White;

        /// <summary>
        /// The brushes are frozen, so they cannot be changed and the same two instances can be
        /// shared by every status model.
        /// </summary>
        private static readonly SolidColorBrush InputOffBrush = FrozenBrush(0x15, 0x39, 0x57);
        private static readonly SolidColorBrush InputOnBrush = FrozenBrush(0x62, 0xBD, 0xFF);
        private static SolidColorBrush FrozenBrush(byte red, byte green, byte blue)
        {
            var brush = new SolidColorBrush(Color.FromRgb(red, green, blue));
            brush.Freeze();
            return brush;
        }
        public SolidColorBrush _asColorBrush = new SolidColorBrush(Colors.Black);
        public int _asState = 0;
        public string _asText = string.Empty;
        public DataType _dataType;
        private SolidColorBrush _adaptedTextBrush = new SolidColorBrush(Colors.White);

        /// <summary>
        /// This constructor leaves _externalObjectType at its enum default.
        /// </summary>
        public StatusModel(string id, ResourceType type, bool monitoringEnabled)
        {
            _id = id;
            // If TextHelper returns null, Name becomes an empty string.
            _name = TextHelper.AddSpacesInId(id) ?? "";
            _resourceType = type;
            _monitoringEnabled = monitoringEnabled;
        }
        public StatusModel(string id, ResourceType type, SmartObjectType externalObjectType, bool monitoringEnabled)
        {
            _id = id;
            _name = TextHelper.AddSpacesInId(id) ?? "";
            _resourceType = type;
            _externalObjectType = externalObjectType;
            _monitoringEnabled = monitoringEnabled;
        }

        // Event triggered when a property value changes
        public event PropertyChangedEventHandler? PropertyChanged;

        // Helper method to raise PropertyChanged event
        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        /// <summary>
        /// A state of 0 gives black; any other value, negatives included, gives blue. A new brush
        /// is built on every call, so the setter always sees a different reference.
        /// </summary>
        public void SetStateAsColor(int intValue)
        {
            if (intValue == 0)
            {
                AsColorBrush = new SolidColorBrush(Colors.Black);
            }
            else
            {
                AsColorBrush = new SolidColorBrush(Color.FromRgb(43, 180, 251));
            }
        }
        public SolidColorBrush AsColorBrush
        {
            get => _asColorBrush;
            set
            {
                // Brushes are compared by reference, so a new brush with the same colour still
                // counts as a change.
                if (value != _asColorBrush)
                {
                    _asColorBrush = value;
                    NotifyPropertyChanged(nameof(AsColorBrush));
                }
                // This runs even when the brush did not change, so AdaptedTextBrush is recomputed
                // on every assignment.
                UpdateTextColorBasedOnBackground();
            }
        }

        // Property with change notification
        public int AsState
        {
            get => _asState;
            set
            {
                if (value != _asState)
                {
                    _asState = value;
                    NotifyPropertyChanged(nameof(AsState));
                }
            }
        }
        public string AsText
        {
            get => _asText;
            set
            {
                if (value != _asText)
                {
                    _asText = value;
                    NotifyPropertyChanged(nameof(AsText));
                    NotifyPropertyChanged(nameof(MonitorValue));
                    NotifyPropertyChanged(nameof(MonitorInputBrush));
                    NotifyPropertyChanged(nameof(MonitorInputTextBrush));
                }
            }
        }

        public SolidColorBrush AdaptedTextBrush
        {
            get => _adaptedTextBrush;
            set
            {
                if (value != _adaptedTextBrush)
                {
                    _adaptedTextBrush = value;
                    NotifyPropertyChanged(nameof(AdaptedTextBrush));
                }
            }
        }


        // Method to update text brush
        private void UpdateTextColorBasedOnBackground()
        {
            var c = AsColorBrush.Color;
            // The weights are the Rec. 601 luma weights. The blue state (43,180,251) gives about
            // 12.9+105.7+28.6=147.2, which is above 128, so the text is black. Black gives 0, so
            // the text is white.
            double luminance = 0.299 * c.R + 0.587 * c.G + 0.114 * c.B;
            AdaptedTextBrush = luminance > 128 ? new SolidColorBrush(Colors.Black) : new SolidColorBrush(Colors.White);
        }
    }
}
