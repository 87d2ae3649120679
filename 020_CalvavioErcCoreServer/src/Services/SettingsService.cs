/*
 * Builds the audio configuration for each device from the core service's resource configuration,
 * and keeps in memory the latest audio capabilities reported by each box. The configuration is
 * rebuilt on every call. Capabilities live only in a thread-safe map until the next report for the
 * same box overwrites them.
 */
using Calvavio.ErcBasics.Config;
using Calvavio.ErcBasics.Dtos;
using Calvavio.ErcCoreServer.Dtos;
using Calvavio.ErcCoreServer.Types;
using Serilog;
using System.Collections.Concurrent;
using System.Linq;

namespace Calvavio.ErcCoreServer.Services
{
    public class SettingsService
    {
        private readonly ErcCoreService _ercCoreService;
        private readonly ConcurrentDictionary<string, DtoAudioCapabilities> _audioCapabilitiesMap = new();

        public SettingsService(ErcCoreService ercCoreService)
        {
            _ercCoreService = ercCoreService;
        }

        public DtoAudioConfiguration GetAudioConfiguration(string deviceId)
        {
            // A missing resource configuration and an unknown device id both end in NotFound.
            CfgDevice? deviceSettings = _ercCoreService.ResourceConfiguration?.Devices.FirstOrDefault(dv => dv.Id == deviceId);
            if (deviceSettings is null) throw new ServiceException(ServiceResult.NotFound, "Device settings not found for the specified deviceId.");
            Log.Information("Building audio configuration for device {DeviceId}", deviceId);
            return BuildAudioConfiguration(deviceSettings);
        }

        public static DtoAudioConfiguration BuildAudioConfiguration(CfgDevice device)
        {
            // Only enabled cards are listed. Each card's volume is divided by 100, so 75 becomes
            // 0.75.
            var audioCardSettingsList = device.AudioCards
                .Where(card => card.Enabled)
                .Select(card => new DtoAudioCardSettings()
                {
                    IsAsio = device.AudioIsAsio,
                    AudioCardId = card.AudioCardId,
                    MasterVolume = card.MasterVolume / 100.0
                })
                .ToArray();

            // Channels without output settings are left out. A channel whose outputs all sit on
            // disabled cards still appears, with an empty output list.
            var audioPlayers = device.Channels
                .Where(ch => ch.AudioOutputSettingsList != null && ch.AudioOutputSettingsList.Length > 0)
                .Select(ch => new DtoAudioPlayerChannel
                {
                    Name = ch.ExternalObjectName,
                    AudioOutputs = ch.AudioOutputSettingsList
                        .Where(settings => !device.AudioCards.Any(card => !card.Enabled && card.AudioCardId == settings.AudioCardId))
                        .SelectMany(outputSettings => outputSettings.AudioOutputs.Select(routing => new DtoAudioOutputRouting
                        {
                            AudioCardId = outputSettings.AudioCardId,
                            OutputNumber = routing.OutputNumber,
                            Mode = routing.Mode,
                        }))
                        .ToArray()
                })
                .ToArray();

            // Any channel with input settings yields an input entry, whatever its outputs are.
            var audioInputs = device.Channels
                .Where(ch => ch.AudioInputSettings is not null)
                .Select(ch => new DtoAudioInputChannel
                {
                    Name = ch.ExternalObjectName,
                    AudioInputDeviceId = ch.AudioInputSettings!.AudioInputDeviceId
                })
                .ToArray();

            return new DtoAudioConfiguration
            {
                AudioCardSettingsList = audioCardSettingsList,
                AudioPlayers = audioPlayers,
                AudioInputs = audioInputs
            };
        }

        public void PublishAudioCapabilities(string boxId, DtoAudioCapabilities audioCapabilities)
        {
            // Blank box ids and null capabilities are ignored without error. A later report for
            // the same box replaces the earlier one.
            if (string.IsNullOrWhiteSpace(boxId) || audioCapabilities is null) return;
            _audioCapabilitiesMap[boxId] = audioCapabilities;
        }

        public DtoAudioCapabilities GetAudioCapabilities(string boxId)
        {
            // A null id, or a box that never reported, gives NotFound.
            if (boxId is not null && _audioCapabilitiesMap.TryGetValue(boxId, out var caps)) return caps;
            throw new ServiceException(ServiceResult.NotFound, "Audio capabilities not found for the specified boxId.");
        }
    }
}
