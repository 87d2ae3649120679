using Calvavio.ErcBasics.Types;

namespace Calvavio.ErcCoreServer.Dtos;

/// <summary>
/// Audio set-up of an audio box: its cards, its players with their output routing and its inputs.
/// </summary>
public class DtoAudioConfiguration
{
    public DtoAudioCardSettings[] AudioCardSettingsList { get; set; }

    public DtoAudioPlayerChannel[] AudioPlayers { get; set; }

    public DtoAudioInputChannel[] AudioInputs { get; set; }
}

public class DtoAudioCardSettings
{
    public bool IsAsio { get; set; }

    public string AudioCardId { get; set; }

    public double MasterVolume { get; set; }
}

public class DtoAudioPlayerChannel
{
    public string Name { get; set; }

    public DtoAudioOutputRouting[] AudioOutputs { get; set; }
}

public class DtoAudioOutputRouting
{
    public string AudioCardId { get; set; }

    public int OutputNumber { get; set; }

    public AudioRoutingMode Mode { get; set; }
}

public class DtoAudioInputChannel
{
    public string Name { get; set; }

    public string AudioInputDeviceId { get; set; }
}
