namespace Calvavio.ErcCoreServer.Dtos;

/// <summary>
/// A hint sent to the hint viewers of the room.
/// </summary>
public class DtoHint
{
    public string Text { get; set; }

    public string AudioFile { get; set; }

    public string ImageFile { get; set; }

    public string VideoFile { get; set; }

    /// <summary>The scenes of a light hint (controller id and scene id).</summary>
    public Calvavio.ErcBasics.Config.CfgHintScene[] LightScenes { get; set; }
}
