/*
 * Holds the display state of one monitored resource: an id turned into a readable name, a state
 * colour with a contrasting text brush, and a text value for monitoring. The input indicator
 * colours and the "-" placeholder are computed from AsText on each read. The AsText setter
 * announces those computed properties itself. Changing the colour through AsColorBrush or
 * SetStateAsColor also recomputes AdaptedTextBrush from the colour's brightness.
 */
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Windows.Media;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcGameHost.Helpers;

namespace Calvavio.ErcGameHost.Models
{
    public class StatusModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Shared by all instances; Freeze makes them unmodifiable, so WPF can share them across
        /// elements and threads.
        /// </summary>
        private static readonly SolidColorBrush InputOffBrush = FrozenBrush(21, 57, 87);
        private static readonly SolidColorBrush InputOnBrush = FrozenBrush(98, 189, 255);

        private readonly string _id;
        private readonly string _name;
        private readonly ResourceType _resourceType;
        private readonly SmartObjectType _externalObjectType;
        private readonly bool _monitoringEnabled;

        public int _asState;
        public DataType _dataType;

        public string Id => _id;

        public string Name => _name;

        public ResourceType ResourceType => _resourceType;

        public SmartObjectType ExternalObjectType => _externalObjectType;

        public bool MonitoringEnabled => _monitoringEnabled;

        /// <summary>
        /// Shows "-" for empty or whitespace text.
        /// </summary>
        public string MonitorValue => string.IsNullOrWhiteSpace(AsText) ? "-" : AsText;

        /// <summary>
        /// Boolean text is tried first, case-insensitive, so "True" is on. Otherwise it must be an
        /// invariant-culture number above zero: "0.5" is on, while "0", "-1", "abc" and "0,5" are
        /// off.
        /// </summary>
        private bool InputIsPositive =>
            bool.TryParse(AsText, out bool parsedBool) ? parsedBool :
            double.TryParse(AsText, NumberStyles.Float, CultureInfo.InvariantCulture, out double parsedNumber) && parsedNumber > 0;

        public Brush MonitorInputBrush => InputIsPositive ? InputOnBrush : InputOffBrush;

        /// <summary>
        /// Black text on the light "on" colour and white on the dark "off" colour keep the value
        /// readable.
        /// </summary>
        public Brush MonitorInputTextBrush => InputIsPositive ? Brushes.Black : Brushes.White;

        private static SolidColorBrush FrozenBrush(byte red, byte green, byte blue)
        {
            var brush = new SolidColorBrush(Color.FromRgb(red, green, blue));
            brush.Freeze();

            return brush;
        }

        public SolidColorBrush _asColorBrush = new(Colors.Black);
        public string _asText = string.Empty;

        /// <summary>
        /// White starts out readable on the default black background.
        /// </summary>
        private SolidColorBrush _adaptedTextBrush = new(Colors.White);

        public StatusModel(string id, ResourceType type, bool monitoringEnabled)
        {
            _id = id;
            // Falls back to an empty name when TextHelper returns null.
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

        public event PropertyChangedEventHandler? PropertyChanged;

        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Zero gives black and any other value gives blue. Both go through the AsColorBrush
        /// setter, so the text brush is updated too. A new brush is created on each call, so
        /// listeners are notified even when the colour stays the same.
        /// </summary>
        public void SetStateAsColor(int intValue)
        {
            if (intValue == 0)
            {
                AsColorBrush = new(Colors.Black);
            }
            else
            {
                AsColorBrush = new(Color.FromRgb(43, 180, 251));
            }
        }

        public SolidColorBrush AsColorBrush
        {
            get => _asColorBrush;
            set
            {
                // Compares brush references, not colours.
                if (value != _asColorBrush)
                {
                    _asColorBrush = value;
                    NotifyPropertyChanged();
                }

                // Runs even when the reference is unchanged, so the text brush always matches the
                // current background.
                UpdateTextColorBasedOnBackground(); // Update the adapted text color
            }
        }

        public int AsState
        {
            get => _asState;
            set
            {
                if (value != _asState)
                {
                    _asState = value;
                    NotifyPropertyChanged();
                }
            }
        }

        public string AsText
        {
            get => _asText;
            set
            {
                // MonitorValue, MonitorInputBrush and MonitorInputTextBrush have no setters and
                // are computed from this text, so their changes are raised here.
                if (value != _asText)
                {
                    _asText = value;
                    NotifyPropertyChanged();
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
                // Compares references, and UpdateTextColorBasedOnBackground always creates a new
                // brush, so every recomputation notifies.
                if (value != _adaptedTextBrush)
                {
                    _adaptedTextBrush = value;
                    NotifyPropertyChanged();
                }
            }
        }

        private void UpdateTextColorBasedOnBackground()
        {
            var backgroundColor = AsColorBrush.Color;
            // Perceived brightness from the standard luma weights. Example: blue (43, 180, 251)
            // gives 12.9 + 105.7 + 28.6 ≈ 147.1, which is above 128, so the text is black. Black
            // gives 0, so the text is white.
            double brightness = (0.299 * backgroundColor.R) + (0.587 * backgroundColor.G) + (0.114 * backgroundColor.B);

            // Adjust text color based on brightness
            AdaptedTextBrush = brightness > 128
                ? new SolidColorBrush(Colors.Black) // Dark text on light background
                : new SolidColorBrush(Colors.White); // Light text on dark background
        }
    }
}
