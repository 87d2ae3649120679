/*
 * Holds the audio card choice and master volume for one device and loads the cards available on
 * the connected hardware. The constructor seeds both values from the first entry of the device's
 * audio settings. LoadAsync asks the connection service for the host OS and the cards, keeps only
 * the cards whose ASIO flag matches the device, and repairs the card choice if needed. It reports
 * every outcome, including exceptions, as an AudioLoadResult instead of throwing.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Calvavio.ErcBasics.Exceptions;
using Calvavio.ErcDesigner.CoreConnection;
using Calvavio.ErcDesigner.DataModels;
using Calvavio.ErcDesigner.Types;

namespace Calvavio.ErcDesigner.ViewModels;
public class AudioSettingsViewModel : INotifyPropertyChanged
{
    public bool AsioMode { get; private set; }
    readonly DeviceModel _deviceModel;
    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged([CallerMemberName] string name = null) => PropertyChanged?.Invoke(this, new(name));

    public ObservableCollection<AudioCardModel> AudioCards { get; } = [];

    public AudioSettingsViewModel(DeviceModel deviceModel)
    {
        _deviceModel = deviceModel;

        var audioSettings = _deviceModel.AudioSettingsList.FirstOrDefault();
        // Null when the device has no audio settings, which makes LoadAsync fall back to the first
        // card.
        _audioCardId = audioSettings?.AudioCardId;
        // Defaults to 100 when no settings exist.
        _masterVolume = audioSettings?.MasterVolume ?? 100;
    }

    public async Task<AudioLoadResult> LoadAsync()
    {
        try
        {
            var (os, cards, tokens) =
                await ConnectionService.Instance.GetAudioCapabilities(_deviceModel.HardwareId);

            // A non-ASIO device on a host reporting exactly "Windows" (ordinal, case-sensitive
            // comparison) stops here. AudioCards keeps whatever it held before.
            if (!_deviceModel.IsAsioAudio &&
                string.Equals(os, "Windows", StringComparison.Ordinal))
            {
                return new AudioLoadResult
                {
                    State = AudioLoadState.WindowsOs,
                    OperatingSystem = os
                };
            }

            // Cleared first so that a repeated load does not add duplicate cards.
            AudioCards.Clear();
            foreach (var card in cards.Where(
                         x => x.IsAsio == _deviceModel.IsAsioAudio))
            {
                AudioCards.Add(card);
            }

            if (AudioCards.Count == 0)
            {
                return new AudioLoadResult
                {
                    State = AudioLoadState.NoAudioCards,
                    OperatingSystem = os
                };
            }

            // An empty stored id, or one that is not among the filtered cards, is replaced by the
            // first card. That replacement raises PropertyChanged for AudioCardId.
            if (string.IsNullOrWhiteSpace(AudioCardId) ||
                !AudioCards.Any(c => c.Id == AudioCardId))
            {
                AudioCardId = AudioCards[0].Id;
            }

            return new AudioLoadResult
            {
                State = AudioLoadState.Success,
                OperatingSystem = os
            };
        }
        catch (ErcException ex)
        {
            // Errors reported as ErcException map to NoConnection. Any other exception maps to
            // UnknownError.
            return new AudioLoadResult
            {
                State = AudioLoadState.NoConnection,
                ErrorMessage = ex.Message
            };
        }
        catch (Exception ex)
        {
            return new AudioLoadResult
            {
                State = AudioLoadState.UnknownError,
                ErrorMessage = ex.Message
            };
        }
    }

    private string _audioCardId;
    public string AudioCardId
    {
        get => _audioCardId;
        set
        {
            // Notifies only on an actual change.
            if (_audioCardId != value)
            {
                _audioCardId = value;
                OnPropertyChanged();
            }
        }
    }

    private int _masterVolume;
    public int MasterVolume
    {
        get => _masterVolume;
        set
        {
            if (_masterVolume != value)
            {
                _masterVolume = value;
                OnPropertyChanged();
            }
        }
    }
}
