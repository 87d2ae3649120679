using System.Windows;

namespace Calvavio.ErcDesigner.UserControls;

/// <summary>
/// Payload asking a picker to open a selected model from the composition root.
/// </summary>
/// <param name="Owner">Picker into which the model was dragged.</param>
/// <param name="Item">Caller-owned corpus model to select.</param>
internal sealed record TimelineObjectDrag(ViewModels.ObjectPickerViewModel Owner, DataModels.ObjectModel Item);

/// <summary>
/// Payload for an existing timeline track dragged between picker scopes.
/// </summary>
/// <param name="Owner">Timeline list that currently owns the track.</param>
/// <param name="Track">Track being transferred.</param>
internal sealed record TimelineTrackDrag(TimeBarList Owner, DataModels.ObjectTimeBarModel Track);
