namespace Calvavio.ErcBasics.Types
{
    /// <summary>
    /// Operating mode that the core reports in its status (sent by name).
    /// </summary>
    public enum ErcMode
    {
        DesignerOrNone,
        Connected,
        Configured,
        Prepared,
        Operational,
        Running,
        Active
    }
}
