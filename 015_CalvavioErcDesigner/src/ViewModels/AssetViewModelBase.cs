namespace Calvavio.ErcDesigner.ViewModels
{
    /// <summary>
    /// Holds which editor target (effect sequence, script or none) the logic docking shows in front.
    /// </summary>
    internal static class AssetViewModelBase
    {
        internal static object? ActiveEditor { get; private set; }

        internal static void SetActiveEditor(object? target) => ActiveEditor = target;
    }
}
