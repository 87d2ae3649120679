namespace Calvavio.ErcLogics
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Linq;
    using ErcBasics.Types;
    using ErcControl;
    using ErcControl.Dispatcher;
    using Serilog;

    /// <summary>
    /// The default functionality available in scripts.
    /// </summary>
    internal static class ScriptFunctionWrapper
    {
        #region Fields

        /// <summary>
        /// Command definitions that have been defined by the script.
        /// </summary>
        public static readonly List<CommandDefinition> _commands = new();

        /// <summary>
        /// The script context.
        /// </summary>
        public static string _context;

        #endregion Fields

        #region Internal Methods

        /// <summary>
        /// Sets the script function context.
        /// </summary>
        public static void SetContext(string taskTitle, string function)
        {
            _context = $"Script: {taskTitle}.{function}";
        }

        /// <summary>
        /// Dispatches collected commands from the script, if any.
        /// </summary>
        /// <remarks>Note that all the collected command definitions are currently executed as a single batch.</remarks>
        public static void ExecuteCommands()
        {
            if (_commands.Any())
            {
                var commands = _commands.ToArray();
                _commands.Clear();

                using (EventSourceContext.Begin(string.IsNullOrEmpty(EventSourceContext.Current) ? _context : $"{EventSourceContext.Current} > {_context}"))
                {
                    var commandSequence = new CommandSequence(commands, _context);
                    commandSequence.Start();
                }
            }
        }

        #endregion Internal Methods

        #region Private Methods

        /// <summary>
        /// Queues a command parsed from script code.
        /// </summary>
        /// <remarks>This is called from within the application JavaScript context to arrange native dispatching outside.</remarks>
        private static void AddCommand(CommandDefinition cdef)
        {
            var actValue = LogicMaster.Instance.DataPointManager.GetDataPoint(cdef.ObjectId);
            if (actValue.HasValue)
            {
                _commands.Add(cdef);

                Log.Debug("Script {Context} queued {CommandType} for {ObjectId}", _context, cdef.CommandType, cdef.ObjectId);
            }
            else
            {
                LogicLogger.LogError(_context, $"Object does not exist: {LogicLogFormatter.Command(cdef)}");
            }
        }

        #endregion Private Methods

        #region Functions available in Scripts

        /// <summary>
        /// Queues a command to execute at the specified start time that will set the object to active.
        /// </summary>
        /// <param name="objectId">The identifier of the object to set active.</param>
        /// <param name="startTimeSecs"> The scheduled start time for the command in seconds.</param>
        public static void SetActive(string objectId, double startTimeSecs)
        {
            AddCommand(
                new CommandDefinition()
                {
                    CommandType = CommandType.ActiveState,
                    ObjectId = objectId,
                    PointInTime = TimeSpan.FromSeconds(startTimeSecs)
                });
        }

        /// <summary>
        /// Queues a command to execute at the specified start time that will set the object to inactive.
        /// </summary>
        /// <param name="objectId">The identifier of the object to set inactive.</param>
        /// <param name="startTimeSecs">The scheduled start time for the command in seconds.</param>
        public static void SetInactive(string objectId, double startTimeSecs)
        {
            AddCommand(
                new CommandDefinition()
                {
                    CommandType = CommandType.InactvState,
                    ObjectId = objectId,
                    PointInTime = TimeSpan.FromSeconds(startTimeSecs)
                });
        }


        /// <summary>
        /// Queues a command to execute at the specified start time that will set the value of the object with the specified identifier to the specified value.<br/>
        /// </summary>
        /// <param name="objectId">The identifier of the object to change the value of. </param>
        /// <param name="startTimeSecs">The scheduled start time for the command in seconds. </param>
        public static void SetValue(string objectId, double startTimeSecs, int value)
        {
            AddCommand(
                new CommandDefinition()
                    {
                        CommandType = CommandType.SetValue,
                        ObjectId = objectId,
                        PointInTime = TimeSpan.FromSeconds(startTimeSecs),
                        Attributes =
                        {
                            { "Value", value }
                        }
                    });
        }

        /// <summary>
        /// Queues a command to execute at the specified start time that will set the variable of the object with the specified identifier to the specified parameter.<br/>
        /// </summary>
        /// <param name="objectId">The identifier of the object to change the variable of. </param>
        /// <param name="startTimeSecs">The scheduled start time for the command in seconds.</param>
        public static void SetVariable(string objectId, double startTimeSecs, string value)
        {
            AddCommand(
                new CommandDefinition()
                {
                    CommandType = CommandType.SetValue,
                    ObjectId = objectId,
                    PointInTime = TimeSpan.FromSeconds(startTimeSecs),
                    Attributes =
                    {
                        { "Param", value ?? string.Empty }
                    }
                });
        }

        /// <summary>
        /// Queues a command to execute at the specified start time that will, for the specified duration, 
        /// 'pulse' the object with the specified object identifier by setting its value to 
        /// the maximum positive value, and then back to 0 when the duration has expired. <br/>
        /// The actuator then continues from its current value.
        /// </summary>
        /// <param name="objectId">The identifier of the object to pulse. </param>
        /// <param name="startTimeSecs"> The scheduled start time for the command in seconds. </param>
        /// <param name="durationSecs">The duration of the pulse in seconds. </param>
        public static void Pulse(string objectId, double startTimeSecs, double durationSecs)
        {
            AddCommand(
                new CommandDefinition()
                {
                    CommandType = CommandType.Pulse,
                    ObjectId = objectId,
                    PointInTime = TimeSpan.FromSeconds(startTimeSecs),
                    Attributes =
                        {
                            { "Duration", TimeSpan.FromSeconds(durationSecs) }
                        }
                });
        }

        /// <summary>
        ///Queues a command to execute at the specified start time that will, 
        /// for the first 'duration' of the total, 
        /// 'pulse' the object with the specified object identifier by setting its value to 
        /// the maximum positive value, and then back to 0 when the duration has expired. 
        /// For the second 'duration', the value will then be set to the maximum negative value, and then back to 0 again after this second duration. <br/>
        /// The actuator then continues from its current value.
        /// </summary>
        /// <param name="objectId">The identifier of the object to pulse. </param>
        /// <param name="startTimeSecs">The scheduled start time for the command in seconds. </param>
        /// <param name="durationSecs">The duration of the positive pulse in seconds. </param>
        /// <param name="duration2Secs">The duration of the negative pulse in seconds. </param>
        public static void PulseTrain(string objectId, double startTimeSecs, double durationSecs, double duration2Secs)
        {
            AddCommand(
                new CommandDefinition()
                {
                    CommandType = CommandType.PulseOutputRepeating,
                    ObjectId = objectId,
                    PointInTime = TimeSpan.FromSeconds(startTimeSecs),
                    Attributes =
                        {
                            { "Duration", TimeSpan.FromSeconds(durationSecs) },
                            { "Duration2", TimeSpan.FromSeconds(duration2Secs) }
                        }
                });
        }

        /// <summary>
        /// Sets the lighting, if the specified parameters are not null. Supports normalized versions of color/temperature/brightness.
        /// </summary>
        /// <param name="objectId">The target object identifier.</param>
        /// <param name="startTimeSecs">The scheduled delivery time in seconds.</param>
        /// <param name="rgbColor">The 24 bit color (24 lowest bits being R,G,B).</param>
        /// <param name="temperature">The temperature hue in percentages.</param>
        /// <param name="brightness">The brightness as percentages.</param>
        public static void SetLight(string objectId, double startTimeSecs,
            int? rgbColor,
            double? temperature,
            double? brightness)
        {
            var settings = new Dictionary<string, object>();
            
            if (rgbColor != null)
            {
                settings.Add("Color", Color.FromArgb(unchecked((int)0xFF000000) | rgbColor.Value));
            }
            
            if (temperature != null)
            {
                settings.Add("Temperature", temperature / 100);
            }

            if (brightness != null)
            {
                settings.Add("Intensity", brightness / 100); 
            }

            if (settings.Any())
            {
                AddCommand(
                    new CommandDefinition()
                        {
                            CommandType = CommandType.SetValues,
                            ObjectId = objectId,
                            PointInTime = TimeSpan.FromSeconds(startTimeSecs),
                            Attributes = settings
                        });
            }
        }

        /// <summary>
        /// Transitions the lighting over the specified duration to the specified parameters that are not null. Supports normalized versions of color/temperature/brightness.
        /// </summary>
        /// <param name="objectId">The target object identifier.</param>
        /// <param name="startTimeSecs">The scheduled delivery time in seconds.</param>
        /// <param name="rgbColor">The 24 bit color.</param>
        /// <param name="temperature">The temperature hue in percentages.</param>
        /// <param name="brightness">The brightness as percentages.</param>
        /// <param name="durationSecs">The transition time in seconds.</param>
        public static void TransitionLight(string objectId, double startTimeSecs,
            int? rgbColor,
            double? temperature,
            double? brightness,
            double durationSecs)
        {
            var settings = new Dictionary<string, object>();
            
            if (rgbColor != null)
            {
                settings.Add("Color", Color.FromArgb(unchecked((int)0xFF000000) | rgbColor.Value));
            }
            
            if (temperature != null)
            {
                settings.Add("Temperature", temperature / 100); 
            }

            if (brightness != null)
            {
                settings.Add("Intensity", brightness / 100); 
            }

            if (settings.Any())
            {
                settings.Add("Duration", TimeSpan.FromSeconds(durationSecs));
                AddCommand(
                    new CommandDefinition()
                    {
                        CommandType = CommandType.Fade,
                        ObjectId = objectId,
                        PointInTime = TimeSpan.FromSeconds(startTimeSecs),
                        Attributes = settings
                    });
            }
        }

        /// <summary>
        /// Sets LED lighting to a value in the native DALI arc-power range: 0 is off, 1-254 covers the dim range, and 255 is full brightness.
        /// </summary>
        /// <param name="objectId">The target object identifier.</param>
        /// <param name="startTimeSecs">The scheduled delivery time in seconds.</param>
        /// <param name="rgbColor">The optional 24 bit color.</param>
        /// <param name="temperature">The optional white-balance hue in percentages.</param>
        /// <param name="byteValue">The DALI arc-power value: 0=off, 1-254=dim range, 255=full.</param>
        public static void SetLightByte(string objectId, double startTimeSecs,
            int? rgbColor,
            double? temperature,
            double byteValue)
        {
            AddByteLightCommand(objectId, startTimeSecs, rgbColor, temperature, byteValue, null);
        }

        /// <summary>
        /// Transitions LED lighting to a value in the native DALI arc-power range: 0 is off, 1-254 covers the dim range, and 255 is full brightness.
        /// </summary>
        /// <param name="objectId">The target object identifier.</param>
        /// <param name="startTimeSecs">The scheduled delivery time in seconds.</param>
        /// <param name="rgbColor">The optional 24 bit color.</param>
        /// <param name="temperature">The optional white-balance hue in percentages.</param>
        /// <param name="byteValue">The DALI arc-power value: 0=off, 1-254=dim range, 255=full.</param>
        /// <param name="durationSecs">The transition time in seconds.</param>
        public static void TransitionLightByte(string objectId, double startTimeSecs,
            int? rgbColor,
            double? temperature,
            double byteValue,
            double durationSecs)
        {
            AddByteLightCommand(objectId, startTimeSecs, rgbColor, temperature, byteValue, durationSecs);
        }

        private static void AddByteLightCommand(string objectId, double startTimeSecs,
            int? rgbColor,
            double? temperature,
            double byteValue,
            double? durationSecs)
        {
            if (!double.IsFinite(byteValue) || byteValue is < 0 or > 255 || byteValue != Math.Truncate(byteValue))
            {
                throw new ArgumentOutOfRangeException(nameof(byteValue), "Byte values must be whole integers between 0 and 255.");
            }

            var settings = new Dictionary<string, object>
            {
                ["ByteValue"] = (int)byteValue
            };

            if (rgbColor != null)
            {
                settings.Add("Color", Color.FromArgb(unchecked((int)0xFF000000) | rgbColor.Value));
            }

            if (temperature != null)
            {
                settings.Add("Temperature", temperature.Value / 100);
            }

            if (durationSecs != null)
            {
                settings.Add("Duration", TimeSpan.FromSeconds(durationSecs.Value));
            }

            AddCommand(
                new CommandDefinition()
                {
                    CommandType = durationSecs == null ? CommandType.SetValues : CommandType.Fade,
                    ObjectId = objectId,
                    PointInTime = TimeSpan.FromSeconds(startTimeSecs),
                    Attributes = settings
                });
        }

        /// <summary>
        /// Starts a built-in LED effect pattern on a light.
        /// </summary>
        /// <param name="objectId">The target light object identifier.</param>
        /// <param name="startTimeSecs">The scheduled delivery time in seconds.</param>
        /// <param name="patternFile">The implicit light pattern to play.</param>
        /// <param name="loop">Whether playback should repeat until stopped.</param>
        /// <param name="byteValue">The DALI arc-power value: 0=off, 1-254=dim range, 255=full.</param>
        /// <param name="speedFactor">The application playback tempo multiplier.</param>
        public static void PlayPatternByte(string objectId, double startTimeSecs,
            string patternFile,
            bool loop,
            double byteValue,
            double speedFactor)
        {
            if (!double.IsFinite(byteValue) || byteValue is < 0 or > 255 || byteValue != Math.Truncate(byteValue))
            {
                throw new ArgumentOutOfRangeException(nameof(byteValue), "Byte values must be whole integers between 0 and 255.");
            }

            AddCommand(
                new CommandDefinition()
                    {
                        CommandType = CommandType.PlayLightPattern,
                        ObjectId = objectId,
                        PointInTime = TimeSpan.FromSeconds(startTimeSecs),
                        Attributes = new Dictionary<string, object>
                        {
                            ["PatternFile"] = patternFile,
                            ["Loop"] = loop,
                            ["ByteValue"] = (int)byteValue,
                            ["SpeedFactor"] = Math.Clamp(speedFactor, 0.5, 2.0)
                        }
                    });
        }

        /// <summary>
        /// Starts a built-in LED effect pattern on a light.
        /// </summary>
        /// <param name="objectId">The target light object identifier.</param>
        /// <param name="startTimeSecs">The scheduled delivery time in seconds.</param>
        /// <param name="patternFile">The implicit pattern file name.</param>
        /// <param name="loop">Whether playback should repeat until stopped.</param>
        /// <param name="masterIntensity">The maximum pattern intensity as percentages.</param>
        /// <param name="speedFactor">The playback tempo multiplier.</param>
        public static void PlayPattern(string objectId, double startTimeSecs,
            string patternFile,
            bool loop,
            double masterIntensity,
            double speedFactor)
        {
            var intensity = Math.Clamp(masterIntensity, 0, 100) / 100;
            AddCommand(
                new CommandDefinition()
                    {
                        CommandType = CommandType.PlayLightPattern,
                        ObjectId = objectId,
                        PointInTime = TimeSpan.FromSeconds(startTimeSecs),
                        Attributes =
                        {
                            { "PatternFile", patternFile },
                            { "Loop", loop },
                            { "Intensity", intensity },
                            { "SpeedFactor", Math.Clamp(speedFactor, 0.5, 2.0) }
                        }
                    });
        }


        /// <summary>
        /// Sets the value of the object with the specified identifier to the specified percentage value.
        /// </summary>
        /// <param name="objectId">The identifier of the object to set the value of.</param>
        /// <param name="startTimeSecs">The scheduled start time for the command.</param>
        /// <param name="percentage">The value to set, in percentages.</param>
        public static void SetPercentage(string objectId, double startTimeSecs, double percentage)
        {
            var settings = new Dictionary<string, object>();

            settings.Add("Proportion", percentage / 100);

            AddCommand(
                new CommandDefinition()
                    {
                        CommandType = CommandType.SetRelativeOutput,
                        ObjectId = objectId,
                        PointInTime = TimeSpan.FromSeconds(startTimeSecs),
                        Attributes = settings
                    });
        }

        /// <summary>
        /// Transitions the value of the object with the specified identifier to the specified percentage over the specified duration.
        /// </summary>
        /// <param name="objectId">The identifier of the object to change the value of. </param>
        /// <param name="startTimeSecs">The scheduled start time of the command.</param>
        /// <param name="percentage">The percentage target value.</param>
        /// <param name="durationSecs">The transition time in seconds.</param>
        public static void TransitionPercentage(string objectId, double startTimeSecs, double percentage, double durationSecs)
        {
            var settings = new Dictionary<string, object>();
            settings.Add("Proportion", percentage / 100);
            settings.Add("Duration", TimeSpan.FromSeconds(durationSecs));

            AddCommand(
                new CommandDefinition()
                    {
                        CommandType = CommandType.SetRelativeOutputProp,
                        ObjectId = objectId,
                        PointInTime = TimeSpan.FromSeconds(startTimeSecs),
                        Attributes = settings
                    });
        }

        /// <summary>
        /// Queues a command to play the specified scene at the specified start time.
        /// </summary>
        /// <param name="objectId">The scene object identifier. </param>
        /// <param name="startTimeSecs">The scheduled delivery time in seconds. </param>
        /// <param name="scene">The scene file name. </param>
        public static void PlayScene(string objectId, double startTimeSecs, string scene)
        {
            AddCommand(
                new CommandDefinition()
                    {
                        CommandType = CommandType.Scene,
                        ObjectId = objectId,
                        PointInTime = TimeSpan.FromSeconds(startTimeSecs),
                        Attributes =
                        {
                            { "Scene", scene }
                        }
                    });
        }

        /// <summary>
        /// Queues a command to play the specified media file (or an incomplete resource identifier) on an audio or video channel.
        /// </summary>
        /// <param name="objectId">The identifier of the audio of video channel object. </param>
        /// <param name="startTimeSecs">The scheduled delivery time in seconds.</param>
        /// <param name="mediaFile">The media file name. </param>
        /// <param name="startPosSecs">The seek position in seconds.</param>
        /// <param name="volume">The volume percentage. </param>
        /// <param name="loopMedia">Whether the file should loop when the end is reached. </param>
        public static void PlayMedia(string objectId, double startTimeSecs, string mediaFile,
            double startPosSecs,
            double? volume,
            bool loopMedia)
        {
            var settings = new Dictionary<string, object>
            {
                { "MediaFile", mediaFile },
                { "Position", startPosSecs },
                { "Loop",  loopMedia }
            };

            if (volume != null)
            {
                settings.Add("Volume", volume / 100);
            }

            AddCommand(
                new CommandDefinition()
                    {
                        CommandType = CommandType.Media,
                        ObjectId = objectId,
                        PointInTime = TimeSpan.FromSeconds(startTimeSecs),
                        Attributes = settings
                    });
        }

        /// <summary>
        /// Queues a command to stop playback on an audio or video channel, optionally fading volume to the specified value during the specified duration.
        /// </summary>
        /// <param name="objectId">The identifier of the audio of video channel object. </param>
        /// <param name="startTimeSecs">The scheduled start time for the command.</param>
        /// <param name="volume">An optional volume percentage. </param>
        /// <param name="durationSecs">The transition time in seconds.</param>
        public static void StopMedia(string objectId, double startTimeSecs, double? volume, double durationSecs)
        {
            var settings = new Dictionary<string, object>();

            if (volume != null)
            {
                settings.Add("Volume", volume / 100);
                settings.Add("Duration", TimeSpan.FromSeconds(durationSecs));
            }

            AddCommand(
                new CommandDefinition()
                    {
                        CommandType = CommandType.Stop,
                        ObjectId = objectId,
                        PointInTime = TimeSpan.FromSeconds(startTimeSecs),
                        Attributes = settings
                    });
        }

        /// <summary>
        /// Queues a command to show the specified media item (or an incomplete resource identifier) on an image channel.
        /// </summary>
        /// <param name="objectId">The identifier of the image channel object.</param>
        /// <param name="startTimeSecs">The scheduled start time for the command.</param>
        /// <param name="mediaFile">The media file name.</param>
        public static void ShowImage(string objectId, double startTimeSecs, string mediaFile)
        {
            AddCommand(
                new CommandDefinition()
                    {
                        CommandType = CommandType.Image,
                        ObjectId = objectId,
                        PointInTime = TimeSpan.FromSeconds(startTimeSecs),
                        Attributes =
                        {
                            { "MediaFile", mediaFile }
                        }
                    });
        }

        /// <summary>
        /// Queues a command to show the current image on an image channel (or hold a fading or transitioning image).
        /// </summary>
        /// <param name="objectId">The identifier of the image channel object.</param>
        /// <param name="startTimeSecs">The scheduled start time for the command.</param>
        public static void ShowView(string objectId, double startTimeSecs)
        {
            AddCommand(
                new CommandDefinition()
                    {
                        CommandType = CommandType.View,
                        ObjectId = objectId,
                        PointInTime = TimeSpan.FromSeconds(startTimeSecs)
                    });
        }

        /// <summary>
        /// Queues a command to fade an audio output channel to the specified volume level over the specified duration.
        /// </summary>
        /// <param name="objectId">The identifier of the audio channel object.</param>
        /// <param name="startTimeSecs">The scheduled start time for the command.</param>
        /// <param name="volume">The volume percentage.</param>
        /// <param name="durationSecs">The transition time in seconds.</param>
        public static void FadeVolume(string objectId, double startTimeSecs, double volume,
            double durationSecs)
        {
            AddCommand(
                new CommandDefinition()
                    {
                        CommandType = CommandType.Volume,
                        ObjectId = objectId,
                        PointInTime = TimeSpan.FromSeconds(startTimeSecs),
                        Attributes =
                        {
                            { "Volume", volume / 100 },
                            { "Duration",  TimeSpan.FromSeconds(durationSecs) }
                        }
                    });
        }

        /// <summary>
        /// Queues a command to set a ducking level on audio channel (from 0 to 100%).
        /// </summary>
        /// <param name="objectId">The identifier of the audio channel object.</param>
        /// <param name="startTimeSecs">The scheduled start time for the command.</param>
        /// <param name="level">The ducking level percentage (0-100%).</param>
        public static void SetDuckingLevel(string objectId, double startTimeSecs, double level)
        {
            AddCommand(
                new CommandDefinition()
                    {
                        CommandType = CommandType.DuckLevel,
                        ObjectId = objectId,
                        PointInTime = TimeSpan.FromSeconds(startTimeSecs),
                        Attributes =
                        {
                            { "Level", level /100 }
                        }
                    });
        }

        /// <summary>
        /// Enables operator audio input on an audio player channel.
        /// </summary>
        /// <param name="objectId">The identifier of the audio player channel.</param>
        /// <param name="startTimeSecs">The scheduled start time for the command.</param>
        /// <param name="audioPlayerChannel">The output channel to feed with the audio input.</param>
        /// <param name="volume">The volume percentage (0-100%), or null.</param>
        public static void EnableInput(string objectId, double startTimeSecs, 
            string audioPlayerChannel, double? volume)
        {
            var settings = new Dictionary<string, object>
            {
                { "AudioPlayerChannel", audioPlayerChannel }
            };
            if (volume != null)
            {
                settings.Add("Volume", volume / 100);
            }

            AddCommand(
                new CommandDefinition()
                    {
                        CommandType = CommandType.SimpleAudioOpenChannel,
                        ObjectId = objectId,
                        PointInTime = TimeSpan.FromSeconds(startTimeSecs),
                        Attributes = settings
                    });
        }

        /// <summary>
        /// Disables operator audio input on an audio player channel.
        /// </summary>
        /// <param name="objectId">The identifier of the audio player channel.</param>
        /// <param name="startTimeSecs">The scheduled start time for the command.</param>
        public static void DisableInput(string objectId, double startTimeSecs)
        {
            AddCommand(
                new CommandDefinition()
                    {
                        CommandType = CommandType.SimpleAudioCloseChannel,
                        ObjectId = objectId,
                        PointInTime = TimeSpan.FromSeconds(startTimeSecs)
                    });
        }

        /// <summary>
        /// Queues a command to display the specified text on a text channel
        /// from the specified time for the duration of the remaining time.
        /// </summary>
        /// <param name="objectId">the identifier of the text channel object.</param>
        /// <param name="startTimeSecs">The scheduled start time for the command.</param>
        /// <param name="text">The text.</param>
        /// <remarks>If an empty string or null is specified, the text is cleared.</remarks>
        public static void ShowText(string objectId, double startTimeSecs, string text)
        {
            AddCommand(
                new CommandDefinition()
                    {
                        CommandType = CommandType.Text,
                        ObjectId = objectId,
                        PointInTime = TimeSpan.FromSeconds(startTimeSecs),
                        Attributes =
                        {
                            { "Text", text }
                        }
                    });
        }

        /// <summary>
        /// Queues a command to hide the content of the specified channel.
        /// </summary>
        /// <param name="objectId">The identifier of the channel object.</param>
        /// <param name="startTimeSecs">The scheduled start time for the command.</param>
        public static void Hide(string objectId, double startTimeSecs)
        {
            AddCommand(
                new CommandDefinition()
                    {
                        CommandType = CommandType.Hide,
                        ObjectId = objectId,
                        PointInTime = TimeSpan.FromSeconds(startTimeSecs)
                    });
        }

        /// <summary>
        /// Queues a command to execute the specified command parameter on the specified serial driver.
        /// </summary>
        /// <param name="objectId">The identifier of the serial driver object.</param>
        /// <param name="startTimeSecs">The scheduled start time for the command.</param>
        /// <param name="param">The command parameter.</param>
        public static void Execute(string objectId, double startTimeSecs, string param)
        {
            AddCommand(
                new CommandDefinition()
                    {
                        CommandType = CommandType.Execute,
                        ObjectId = objectId,
                        PointInTime = TimeSpan.FromSeconds(startTimeSecs),
                        Attributes =
                        {
                            { "Param", param }
                        }
                    });
        }

        /// <summary>
        /// Adds a command directed at a logic counter of the specified <see cref="PresentationType"/>
        /// </summary>
        /// <param name="lcName">The name of the logic counter.</param>
        /// <param name="presentationType">The type of logic counter, implicit via function.</param>
        /// <param name="cdef">The command definition for the counter.</param>
        private static void AddLogicsCommand(string lcName, PresentationType presentationType, CommandDefinition cdef)
        {
            var displayTask = LogicComponentManager.Instance.GetLogicComponentsByTaskName(lcName, presentationType).FirstOrDefault();
            if (displayTask != null)
            {
                cdef.ObjectId = displayTask.Id;
                _commands.Add(cdef);

                Log.Debug("Script {Context} queued {CommandType} for {ObjectId}", _context, cdef.CommandType, cdef.ObjectId);
            }
            else
            {
                LogicLogger.LogError(_context, $"Component '{lcName}' does not exist: {LogicLogFormatter.Command(cdef)}");
            }
        }

        /// <summary>
        /// Queues a command to lock the specified named lock at the specified start time.
        /// </summary>
        /// <param name="name">The name of the lock.</param>
        /// <param name="startTimeSecs">The scheduled start time for the command.</param>
        public static void Lock(string name, double startTimeSecs)
        {
            AddLogicsCommand(name, PresentationType.Lock,
                new CommandDefinition()
                    {
                        CommandType = CommandType.LockOperation,
                        PointInTime = TimeSpan.FromSeconds(startTimeSecs)
                    });
        }

        /// <summary>
        /// Queues a command to unlock the specified named lock at the specified start time.
        /// </summary>
        /// <param name="name">The name of the lock.</param>
        /// <param name="startTimeSecs">The scheduled start time for the command.</param>
        public static void Unlock(string name, double startTimeSecs)
        {
            AddLogicsCommand(name, PresentationType.Lock,
                new CommandDefinition()
                    {
                        CommandType = CommandType.UnlockOperation,
                        PointInTime = TimeSpan.FromSeconds(startTimeSecs)
                    });
        }

        /// <summary>
        /// Queues a command to switch on the specified named ON/OFF counter at the specified start time.
        /// </summary>
        /// <param name="name">The name of the ON/OFF task counter.</param>
        /// <param name="startTimeSecs">The scheduled start time for the command.</param>
        /// <remarks>The named logic counter must be displayable and support "ON/OFF Choice".</remarks>
        public static void SwitchOn(string name, double startTimeSecs)
        {
            AddLogicsCommand(name, PresentationType.Switch,
                new CommandDefinition()
                    {
                        CommandType = CommandType.SwitchOnOperation,
                        PointInTime = TimeSpan.FromSeconds(startTimeSecs)
                    });
        }

        /// <summary>
        /// Queues a command to switch off the specified named ON/OFF counter at the specified start time.
        /// </summary>
        /// <param name="name">The name of the ON/OFF task counter.</param>
        /// <param name="startTimeSecs">The scheduled start time for the command.</param>
        /// <remarks>The named logic counter must be displayable and support "ON/OFF Choice".</remarks>
        public static void SwitchOff(string name, double startTimeSecs)
        {
            AddLogicsCommand(name, PresentationType.Switch,
                new CommandDefinition()
                    {
                        CommandType = CommandType.SwitchOffOperation,
                        PointInTime = TimeSpan.FromSeconds(startTimeSecs)
                    });
        }

        /// <summary>
        /// Queues a command to launch the specified named operation display at the specified start time.
        /// </summary>
        /// <param name="name">The name of the operation.</param>
        /// <param name="startTimeSecs">The scheduled start time for the command.</param>
        /// <param name="repeatCount">The number of iterations.</param>
        /// <param name="repeatInterval">The interval between iterations.</param>
        public static void LaunchOperation(string name, double startTimeSecs, int repeatCount, double repeatInterval)
        {
            AddLogicsCommand(name, PresentationType.Operation,
                new CommandDefinition()
                    {
                        CommandType = CommandType.StartOperation,
                        PointInTime = TimeSpan.FromSeconds(startTimeSecs),
                        Attributes =
                        {
                            { "RepeatCount", repeatCount },
                            { "Duration",  TimeSpan.FromSeconds(repeatInterval) }
                        }
                    });
        }

        /// <summary>
        /// Queues a command to cancel the specified named operation display at the specified start time.
        /// </summary>
        /// <param name="name">The name of the operation.</param>
        /// <param name="startTimeSecs">The scheduled start time for the command.</param>
        public static void CancelOperation(string name, double startTimeSecs)
        {
            AddLogicsCommand(name, PresentationType.Operation,
                new CommandDefinition()
                    {
                        CommandType = CommandType.CancelOperation,
                        PointInTime = TimeSpan.FromSeconds(startTimeSecs)
                    });
        }

        /// <summary>
        /// Gets the state of the object with the specified identifier.
        /// </summary>
        /// <param name="objectId">The object identifier.</param>
        /// <returns>A variant. If no value exists for the specified identifier, an error will be logged and a value of 0 will be returned.</returns>
        public static object GetState(string objectId)
        {
            if (!string.IsNullOrEmpty(objectId))
            {
                var state = ActualValueStore.Instance.GetValue(objectId);
                if (state == null)
                {
                    LogicLogger.LogError(_context, $"ObjectId does not exist in {nameof(GetState)}. ObjectId: {objectId}");
                    state = 0;
                }
                return state;
            }
            LogicLogger.LogError(_context, $"ObjectId is undefined in {nameof(GetState)}. ObjectId: {objectId}");
            return 0;
        }


        /// <summary>
        /// Writes the specified object to the console.
        /// </summary>
        /// <param name="message">The message.</param>
        public static void ConsoleLog(object message)
        {
            LogicLogger.LogConsole(_context, message?.ToString() ?? "null");
        }

        #endregion Functions available in Scripts
    }
}
