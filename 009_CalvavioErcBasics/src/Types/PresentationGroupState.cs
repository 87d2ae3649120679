namespace Calvavio.ErcBasics.Types
{
    /// <summary>
    /// Group progress from NotActive at 0 through Active to Done at 2.
    /// </summary>
    public enum PresentationGroupState
    {
        NotActive = 0,
        Active,
        Done
    }

}
