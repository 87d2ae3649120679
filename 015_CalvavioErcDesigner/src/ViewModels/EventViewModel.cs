/*
 * Wraps one EventModel, set at construction, and exposes it read-only for binding.
 */
using Calvavio.ErcDesigner.DataModels;
using System.Windows;

namespace Calvavio.ErcDesigner.ViewModels;

public class EventViewModel
{
    private readonly EventModel _eventModel;

    public EventModel EventModel => _eventModel;

    public EventViewModel(EventModel eventModel)
    {
        _eventModel = eventModel;
    }
}
