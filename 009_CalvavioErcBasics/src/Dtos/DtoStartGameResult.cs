namespace Calvavio.ErcBasics.Dtos
{
    /// <summary>
    /// Answer to a game start request: whether the game started, and the emergency controls that
    /// are on and must be confirmed before it may start.
    /// </summary>
    public class DtoStartGameResult
    {
        public bool Started { get; set; }
        public DtoActiveStartOverride[] ActiveOverrides { get; set; } = [];
    }

    /// <summary>
    /// An emergency control that is on at a start request; HeldByEmergencyButton tells whether a
    /// pressed button holds it.
    /// </summary>
    public record DtoActiveStartOverride(string Id, string Title, bool HeldByEmergencyButton);
}
