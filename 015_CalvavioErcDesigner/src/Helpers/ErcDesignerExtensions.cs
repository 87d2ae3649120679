/*
 * Event argument types for designer events; they carry a selected command model, a trigger
 * pointer, or a scroll request raised when a trigger pointer reaches a limit, and one carries
 * nothing.
 */
using Calvavio.ErcDesigner.DataModels;
using Calvavio.ErcDesigner.Types;
using Calvavio.ErcDesigner.UserControls;

namespace Calvavio.ErcDesigner.Helpers;

public class SelectedCommandChangedArgs : EventArgs
{
    internal CommandModel? CommandModel { get; set; }
}
public class TimeBarListModifiedEventArgs : EventArgs;

public class TriggerPointerEventArgs : EventArgs
{
    public TriggerPointer? TriggerPointer { get; set; }
}

public class TriggerPointerLimitReachedEventArgs : EventArgs
{
    public ScrollRequestType ScrollRequest { get; set; }
}
