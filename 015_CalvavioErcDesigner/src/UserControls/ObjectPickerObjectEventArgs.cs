using System;

namespace Calvavio.ErcDesigner.UserControls;

public sealed class ObjectPickerObjectEventArgs(DataModels.ObjectModel item) : EventArgs
{
    /// <summary>
    /// Gets the caller-owned corpus model selected by the picker.
    /// </summary>
    public DataModels.ObjectModel Item { get; } = item;
}
