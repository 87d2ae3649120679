/*
 * Turns dispatched commands for one configured id into DtoCommand messages and sends them through
 * the owning device's driver. The constructor records the channel and the object or light type,
 * then subscribes the object with the shared CommandDispatcher under its id, except for hint
 * viewers. HandleCommand converts each attribute value to a string and applies the current game
 * language. Text values are localized, and media file names get a language prefix. The finished
 * command is passed to the owner's driver.
 */
using Calvavio.CommandInterface.Dtos;
using Calvavio.ErcBasics.Dtos;
using Calvavio.ErcBasics.Helpers;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcControl.Dispatcher;

namespace Calvavio.ErcControl.ExternalServices
{
    public class ExternalObject : ICommandSubscriber
    {
        private readonly ExternalServiceDevice _owner;
        private readonly DeviceChannel _deviceChannel;
        private readonly SmartObjectType _externalObjectType;
        /// <summary>
        /// Stays empty when neither an object type nor a light type is given; it becomes the
        /// ChannelSubType of every command this object sends.
        /// </summary>
        private readonly String _objectType = String.Empty;
        private readonly String _id;
        public String _lastState;

        public String Id => _id;
        public SmartObjectType ExternalObjectType => _externalObjectType;
        public DeviceChannel DeviceChannel => _deviceChannel;

        public ExternalObject(ExternalServiceDevice owner, String id, DeviceChannel deviceChannel, SmartObjectType? externalObjectType = null, LightType? lightType = null)
        {
            _owner = owner;
            _id = id;
            _deviceChannel = deviceChannel;

            // The object type wins when both are given. When only a light type is given,
            // _externalObjectType keeps its enum default and only the subtype string is set.
            if (externalObjectType.HasValue)
            {
                _externalObjectType = externalObjectType.Value;
                _objectType = externalObjectType.Value.ToString();
            }
            else if (lightType.HasValue)
            {
                _objectType = lightType.Value.ToString();
            }

            // Hint viewers are not subscribed here; ExternalServiceDevice.SendHint and HideHint
            // build their commands directly.
            if (_externalObjectType != SmartObjectType.HintViewer)
            {
                CommandDispatcher.Instance.Subscribe(_id, this);
            }
        }

        public void HandleCommand(DispatchableCommand command)
        {
            var dtoCommand = new DtoCommand
            {
                ControlName = _deviceChannel.ExternalObjectName,
                ChannelType = _deviceChannel.ResourceType.ToString(),
                ChannelSubType = _objectType,
                CommandType = command.CommandType.ToString(),
                Attributes = command.Attributes.Select(att => {

                    // Only the string form is sent; the type reported through the out parameter is
                    // discarded.
                    String valueString = TypeHelper.ToStringAndType(att.Value, out var _);

                    if (att.Key == "Text")
                    {
                        // The language is null when no game info is available; it is handed to
                        // GameLanguageHelper unchanged.
                        string? language = _owner.GameInfoService.GetGameInfo()?.CurrentLanguage;
                        valueString = GameLanguageHelper.GetLanguageBasedText(valueString, language);
                    }
                    else if (att.Key == "MediaFile" || att.Key == "HintAudioFile" || att.Key == "HintVideoFile" || att.Key == "HintImageFile")
                    {
                        string? language = _owner.GameInfoService.GetGameInfo()?.CurrentLanguage;
                        if (!string.IsNullOrEmpty(language))
                        {
                            valueString = "[" + language + "]" + valueString;
                        }
                    }
                    return new KeyValuePair<string, string>(att.Key, valueString);
                }).ToDictionary(att => att.Key, att => att.Value)
            };

            // Nothing is sent when the owning device has no driver.
            _owner?.Driver?.SendCommand(dtoCommand);
        }
    }
}
