/*
 * Builds a display model for one hint, either from its configuration or from free operator text,
 * and keeps only the content that fits the hint's effective type. Both constructors store that
 * content and then call UpdateInfoText. UpdateInfoText derives three operator strings from it: a
 * single-line info text, a multi-line variant and a compact entry for the selection list. Language
 * lookups read RoomManager's current game language and configured languages at the moment they are
 * called. Change notifications let bound views refresh when the strings are rebuilt.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Calvavio.ErcBasics.Config;
using Calvavio.ErcBasics.Helpers;
using Calvavio.ErcBasics.Types;

namespace Calvavio.ErcGameHost.Models
{
    /// <summary>
    /// UI model for a hint (optionally with textual content, media, and explanation).
    /// </summary>
    public class HintModel : INotifyPropertyChanged
    {
        private readonly string _name;
        private readonly string _id;
        /// <summary>
        /// Never null: holds the configured texts, one per language, or an empty array when the
        /// type carries no text.
        /// </summary>
        private readonly string[] _textList;
        /// <summary>
        /// The three media file names are null unless the hint is Combined.
        /// </summary>
        private readonly string? _videoFile;
        private readonly string? _imageFile;
        private readonly string? _audioFile;
        private readonly string? _explanation;
        private readonly string? _relatedTaskId;
        /// <summary>
        /// The scenes a Light hint applies; empty for the other types.
        /// </summary>
        private readonly CfgHintScene[] _lightScenes = [];

        /// <summary>
        /// Cached display strings, rebuilt together by UpdateInfoText.
        /// </summary>
        private string? _infoText;
        private string? _infoTextMultiLine;
        private string? _selectionDisplayText;

        /// <summary>
        /// Initializes a new instance of the <see cref="HintModel"/> class.
        /// </summary>
        /// <param name="cfgHint">The configuration hint containing hint details.</param>
        public HintModel(CfgHint cfgHint)
        {
            _id = cfgHint.Id;
            _name = cfgHint.Name;

            // The effective type decides which content is kept. Text and Combined keep the text
            // list (null becomes empty), only Combined keeps media, only Light keeps its scenes,
            // and explanation and task id are always kept.
            Type = cfgHint.GetEffectiveType();
            _textList = Type == HintType.Text || Type == HintType.Media ? cfgHint.TextList ?? [] : [];
            _videoFile = Type == HintType.Media ? cfgHint.VideoFileName : null;
            _imageFile = Type == HintType.Media ? cfgHint.ImageFileName : null;
            _audioFile = Type == HintType.Media ? cfgHint.AudioFileName : null;
            _explanation = cfgHint.Explanation;
            _relatedTaskId = cfgHint.RelatedTaskId;
            _lightScenes = Type == HintType.Light ? cfgHint.LightScenes ?? [] : [];

            // Must run last, because the details read the fields assigned above.
            UpdateInfoText();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="HintModel"/> class with custom text.
        /// </summary>
        /// <param name="customText">The custom text for the hint.</param>
        public HintModel(string customText)
        {
            // Only the type and the single text are set here. Name and Id are not assigned, so the
            // bracket prefix built by UpdateInfoText holds no name.
            Type = HintType.Text;
            _textList = [customText];

            UpdateInfoText();
        }

        /// <summary>
        /// Occurs when a property value changes.
        /// </summary>
        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// CallerMemberName supplies the calling property's name, so setters can call this without
        /// an argument.
        /// </summary>
        protected void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Gets the name of the hint.
        /// </summary>
        public string Name => _name;

        /// <summary>
        /// Gets the unique identifier of the hint.
        /// </summary>
        public string Id => _id;

        /// <summary>
        /// Gets the effective type of the hint.
        /// </summary>
        public HintType Type { get; }

        /// <summary>
        /// Gets the text list of the hint.
        /// </summary>
        public string[] TextList => _textList;

        /// <summary>
        /// Gets the video file name of the hint.
        /// </summary>
        public string? VideoFile => _videoFile;

        /// <summary>
        /// Gets the image file name of the hint.
        /// </summary>
        public string? ImageFile => _imageFile;

        /// <summary>
        /// Gets the audio file name of the hint.
        /// </summary>
        public string? AudioFile => _audioFile;

        /// <summary>
        /// Gets the light scenes of the hint (controller id and scene id).
        /// </summary>
        public CfgHintScene[] LightScenes => _lightScenes;

        /// <summary>
        /// Gets the related logic component's unique identifier of the hint.
        /// </summary>
        public string? RelatedLogicComponentId => _relatedTaskId;

        /// <summary>
        /// Gets or sets the information text displayed in the UI.
        /// </summary>
        public string? InfoText
        {
            get { return _infoText; }
            set
            {
                // Raises PropertyChanged only when the text actually changes; the same rule holds
                // for the two setters below.
                if (value != _infoText)
                {
                    _infoText = value;
                    NotifyPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Gets or sets the multi-line information text displayed in the UI.
        /// </summary>
        public string? InfoTextMultiLine
        {
            get { return _infoTextMultiLine; }
            set
            {
                if (value != _infoTextMultiLine)
                {
                    _infoTextMultiLine = value;
                    NotifyPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Gets or sets the compact text shown in hint selection list.
        /// </summary>
        public string? SelectionDisplayText
        {
            get => _selectionDisplayText;
            // Private because only UpdateInfoText writes it.
            private set
            {
                if (value != _selectionDisplayText)
                {
                    _selectionDisplayText = value;
                    NotifyPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Gets one of the several language-based texts based on current global game language. As fallback, the
        /// text for first language will be returned.
        /// </summary>
        /// <returns>The text for the selected language.</returns>
        public string? GetLanguageBasedText()
        {
            // Uses the current game language, so the result changes when the players' language
            // changes.
            return GameLanguageHelper.GetLanguageBasedText(_textList, RoomManager.Instance.GameInfo.Language);
        }

        private string? GetDisplayText()
        {
            // Uses the first configured language (null when none are configured) instead of the
            // current one, so operator text does not follow the players' language.
            return GameLanguageHelper.GetLanguageBasedText(_textList, RoomManager.Instance.GameInfo.Languages?.FirstOrDefault());
        }

        /// <summary>
        /// Generates a prefix string that includes the game language based on configured game languages.
        /// </summary>
        /// <returns>The language-based prefix string.</returns>
        public static string GetLanguageBasedPrefix()
        {
            // Returns an empty prefix when no languages are configured or the current language
            // equals the first one, compared ignoring case. Example: Languages ["de", "en"] with
            // Language "en" gives "[en]", and with Language "DE" gives "".
            var languages = RoomManager.Instance.GameInfo.Languages;
            if (languages == null || languages.Length == 0 ||
                string.Equals(languages[0], RoomManager.Instance.GameInfo.Language, System.StringComparison.OrdinalIgnoreCase))
            {
                return "";
            }
            else
            {
                return "[" + RoomManager.Instance.GameInfo.Language + "]";
            }
        }

        /// <summary>
        /// Picks details by priority. A non-Text hint with an explanation yields only that
        /// explanation. A Light hint yields "Light". Otherwise media file names are used, and the
        /// first-language text only when there are none. Text hints never show their explanation.
        /// </summary>
        private List<string> GetOperatorDetails(bool includeLabels)
        {
            if ((Type != HintType.Text) && !string.IsNullOrWhiteSpace(_explanation))
            {
                return [_explanation];
            }

            if (Type == HintType.Light)
            {
                return ["Light"];
            }

            var details = new List<string>();
            // Fixed order Video, Image, Audio. Example: video "clips/door.mp4" and audio
            // "a/knock.wav" give ["Video: door", "Audio: knock"] with labels, and ["door",
            // "knock"] without them.
            foreach (var (label, file) in new[]
            {
                ("Video", _videoFile),
                ("Image", _imageFile),
                ("Audio", _audioFile)
            })
            {
                if (!string.IsNullOrWhiteSpace(file))
                {
                    var name = Path.GetFileNameWithoutExtension(file);
                    details.Add(includeLabels ? $"{label}: {name}" : name);
                }
            }

            // Text is a fallback only, so a hint with any media shows no text.
            if (details.Count == 0)
            {
                var displayText = GetDisplayText();
                if (displayText != null && !string.IsNullOrWhiteSpace(displayText))
                {
                    details.Add(includeLabels ? $"Text: {displayText}" : displayText);
                }
            }

            return details;
        }

        /// <summary>
        /// Updates the information text based on the hint's properties.
        /// </summary>
        public void UpdateInfoText()
        {
            // Example: name "Safe" with the details above gives InfoText "[Safe] Video: door,
            // Audio: knock" and SelectionDisplayText "door  •  knock". Public so callers can
            // rebuild the strings, since the text detail reads the configured languages at call
            // time.
            var details = GetOperatorDetails(true);
            InfoText = $"[{_name}] {string.Join(", ", details)}";
            InfoTextMultiLine = $"[{_name}]" + '\n' + string.Join('\n', details);
            SelectionDisplayText = string.Join("  •  ", GetOperatorDetails(false));
        }
    }
}
