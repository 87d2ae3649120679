/*
 * Plays a light-pattern definition on one light by sending each frame as a hard-set attribute
 * command over the hub connection, timed by a stopwatch. Before the first frame it validates the
 * pattern, checks the connection and mode, and sends any start settings once. Output is paced at
 * the pattern's frame rate, while the speed factor picks which source frame each output tick
 * sends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Drawing;
using System.Threading.Tasks;
using Calvavio.ErcBasics.Dtos;
using Calvavio.ErcBasics.Helpers;
using Calvavio.ErcBasics.LightEffects;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcDesigner.CoreConnection;
using Calvavio.ErcDesigner.DataModels;

namespace Calvavio.ErcDesigner.Services
{
    /// <summary>
    /// ByteValue and Intensity exclude each other; CreateTestStartAttributes rejects both together.
    /// </summary>
    internal sealed record LightEffectTestSettings(Color? Color, double? Temperature, double? Intensity, int? ByteValue = null);

    internal static class LightEffectPlayer
    {
        public static async Task PlayAsync(LightEffectDefinition effect, LightModel light, bool loop, double speedFactor, LightEffectTestSettings testSettings, CancellationToken cancellationToken)
        {
            LightEffectFileService.EnsurePlayable(effect);
            EnsureConnected();
            await ApplyTestStartSettingsAsync(light.Id, testSettings).ConfigureAwait(false);
            // Speed is held between half and double.
            speedFactor = Math.Clamp(speedFactor, 0.5, 2);

            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            long nextOutputFrameNumber = 0;
            long lastSentSourceFrameNumber = -1;

            // Cancellation ends playback quietly only when it comes from the given token. Other
            // errors reach the caller, including the connection checks SendFrameAsync repeats.
            try
            {
                while (!cancellationToken.IsCancellationRequested)
                {
                    // Output ticks follow the pattern's own rate, and speed scales only the source
                    // index. Example: at 25 frames per second and speed 2, after one second the
                    // tick is 25 and the source frame is 50, so every other frame is skipped. At
                    // speed 0.5 each frame is sent twice.
                    long elapsedOutputFrameNumber = (long)(stopwatch.Elapsed.TotalSeconds * effect.FrameRate);
                    // After a slow send the tick jumps to the elapsed one instead of bursting to
                    // catch up.
                    long outputFrameNumber = Math.Max(nextOutputFrameNumber, elapsedOutputFrameNumber);
                    long sourceFrameNumber = (long)(stopwatch.Elapsed.TotalSeconds * effect.FrameRate * speedFactor);

                    // Without looping, playback ends once the index passes the last frame. The
                    // last frame is sent first if it was skipped, so the light ends on the final
                    // state.
                    if (!loop && sourceFrameNumber >= effect.Frames.Length)
                    {
                        if (lastSentSourceFrameNumber == effect.Frames.Length - 1)
                        {
                            break;
                        }

                        await SendFrameAsync(light.Id, effect.Frames[^1]).ConfigureAwait(false);
                        break;
                    }

                    // The modulo wraps the index when looping.
                    var frame = effect.Frames[sourceFrameNumber % effect.Frames.Length];
                    await SendFrameAsync(light.Id, frame).ConfigureAwait(false);
                    lastSentSourceFrameNumber = sourceFrameNumber;

                    nextOutputFrameNumber = outputFrameNumber + 1;
                    // Sleeps until the next tick's time. When a send took longer than a tick, the
                    // wait is negative and the next frame goes out at once.
                    var wait = TimeSpan.FromSeconds(nextOutputFrameNumber / (double)effect.FrameRate) - stopwatch.Elapsed;
                    if (wait > TimeSpan.Zero)
                    {
                        await Task.Delay(wait, cancellationToken).ConfigureAwait(false);
                    }
                }
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
            }
        }

        private static Task ApplyTestStartSettingsAsync(string lightId, LightEffectTestSettings settings)
        {
            var attributes = CreateTestStartAttributes(settings);
            // No command is sent when there are no start attributes.
            return attributes.Length == 0
                ? Task.CompletedTask
                : ConnectionService.Instance.HubConnector.InvokeCommand(lightId, CommandType.HardSetOutputAttributes, attributes.ToArray());
        }

        /// <summary>
        /// Null settings give an empty array. ByteValue (0 to 255) wins over Intensity, and
        /// Temperature wins over Color. Example: Intensity 0.5, Temperature 3000 and a color give
        /// Intensity then Temperature, and the color is dropped.
        /// </summary>
        internal static DtoTypedAttribute[] CreateTestStartAttributes(LightEffectTestSettings? settings)
        {
            if (settings?.ByteValue is int byteValue && (byteValue is < 0 or > 255 || settings.Intensity != null))
            {
                throw new ArgumentException("Use either Intensity or an integer ByteValue between 0 and 255.");
            }

            var attributes = new List<DtoTypedAttribute>();
            if (settings?.ByteValue is int rawValue)
            {
                attributes.Add(DtoTypedAttribute.FromValue(BuiltInAttributeKeys.ByteValue, rawValue));
            }
            else if (settings != null)
            {
                if (settings.Intensity != null)
                {
                    attributes.Add(DtoTypedAttribute.FromValue(BuiltInAttributeKeys.Intensity, settings.Intensity.Value));
                }
            }

            if (settings?.Temperature != null)
            {
                attributes.Add(DtoTypedAttribute.FromValue(BuiltInAttributeKeys.Temperature, settings.Temperature.Value));
            }
            else if (settings?.Color != null)
            {
                attributes.Add(DtoTypedAttribute.FromValue(BuiltInAttributeKeys.Color, settings.Color.Value));
            }

            return attributes.ToArray();
        }

        /// <summary>
        /// Checks the connection on every frame, so a disconnect or mode change during playback
        /// throws and ends it. Intensity goes with either Temperature or the parsed Color, and
        /// Temperature takes priority. A frame with none of them sends an empty list.
        /// </summary>
        private static Task SendFrameAsync(string lightId, LightEffectFrame frame)
        {
            EnsureConnected();

            var attributes = new List<DtoTypedAttribute>();
            if (frame.Intensity != null)
            {
                attributes.Add(DtoTypedAttribute.FromValue(BuiltInAttributeKeys.Intensity, frame.Intensity.Value));
            }

            if (frame.Temperature != null)
            {
                attributes.Add(DtoTypedAttribute.FromValue(BuiltInAttributeKeys.Temperature, frame.Temperature.Value));
            }
            else if (!string.IsNullOrWhiteSpace(frame.Color))
            {
                attributes.Add(DtoTypedAttribute.FromValue(BuiltInAttributeKeys.Color, ColorHelper.Parse(frame.Color!)));
            }

            return ConnectionService.Instance.HubConnector.InvokeCommand(lightId, CommandType.HardSetOutputAttributes, attributes.ToArray());
        }

        /// <summary>
        /// Requires a connected hub and Configured test mode, checked in that order.
        /// </summary>
        private static void EnsureConnected()
        {
            if (ConnectionService.Instance.HubConnector?.IsConnected != true)
            {
                throw new InvalidOperationException("Connect the Designer to the ERC Core before testing a Light Pattern.");
            }

            if (ConnectionService.Instance.ConnectionModel.TestMode != TestMode.Configured)
            {
                throw new InvalidOperationException("First load the Designer configuration with 'Load Setup'. Light Patterns can only be tested in Configured mode, before loading Logics or activating Live.");
            }
        }
    }
}
