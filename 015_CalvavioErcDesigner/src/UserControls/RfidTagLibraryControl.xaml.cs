/*
 * Manages the RFID tag library of the RoomDirector set as DataContext. It adds tags from a typed
 * or reader-reported serial, deletes the selected tag, and rebuilds the reader list view model
 * whenever the DataContext changes. Each edit first checks that a room is open and that both
 * project-content and logic editing are enabled.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ErcDirector = Calvavio.ErcDesigner.RoomDirector;
using Calvavio.ErcDesigner.ViewModels;
using Button = Telerik.Windows.Controls.RadButton;
using UserControl = System.Windows.Controls.UserControl;

namespace Calvavio.ErcDesigner.UserControls;

public partial class RfidTagLibraryControl : UserControl
{
    public static readonly RoutedEvent OpenRequestedEvent = EventManager.RegisterRoutedEvent(
        "OpenRequested",
        RoutingStrategy.Bubble,
        typeof(RoutedPropertyChangedEventHandler<string>),
        typeof(RfidTagLibraryControl));

    public event RoutedPropertyChangedEventHandler<string> OpenRequested
    {
        add => AddHandler(OpenRequestedEvent, value);
        remove => RemoveHandler(OpenRequestedEvent, value);
    }

    /// <summary>
    /// Raises OpenRequested from source so that it bubbles to an ancestor's handler, with null as
    /// the old value and serial as the new one.
    /// </summary>
    internal static void RequestOpen(FrameworkElement source, string? serial = null)
    {
        source.RaiseEvent(new RoutedPropertyChangedEventArgs<string?>(null, serial, OpenRequestedEvent));
    }

    private RfidTagLibraryViewModel? _readers;

    public RfidTagLibraryControl()
    {
        InitializeComponent();
        // On each DataContext change, disposes the previous reader view model and creates a new
        // one only when the context is a RoomDirector. Otherwise the readers panel gets null.
        DataContextChanged += (_, _) =>
        {
            _readers?.Dispose();
            _readers = Director is null ? null : new RfidTagLibraryViewModel(Director);
            readersPanel.DataContext = _readers;
        };
    }

    private RoomDirector? Director => DataContext as RoomDirector;
    private bool CanEdit => Director?.CurrentRoom is not null
        && Director.ProjectContentEditingEnabled
        && Director.LogicEditEnabled;

    /// <summary>
    /// A serial that matches a stored token, ignoring case, reuses that token: "ab12" selects an
    /// existing "AB12" instead of adding a duplicate. A null or empty serial always adds a new
    /// token. The result is selected and scrolled into view, and null is returned only when editing
    /// is off.
    /// </summary>
    internal DataModels.TokenModel? AddTag(string? serial = "")
    {
        if (!CanEdit)
        {
            return null;
        }

        var viewModel = Director!.RfidViewModel;
        var token = string.IsNullOrEmpty(serial)
            ? null
            : viewModel.RfidTokenList.FirstOrDefault(t =>
                string.Equals(t.Token, serial, StringComparison.OrdinalIgnoreCase));

        if (token is null)
        {
            token = new DataModels.TokenModel(serial);
            viewModel.RfidTokenList.Add(token);
        }

        viewModel.SelectedToken = token;
        rfidLibGridView.ScrollIntoView(token);
        return token;
    }

    internal void DeleteSelected()
    {
        if (!CanEdit)
        {
            return;
        }

        var token = Director!.RfidViewModel.SelectedToken;
        if (token is not null)
        {
            Director.RfidViewModel.RfidTokenList.Remove(token);
        }
    }

    private void NewTag_Click(object sender, RoutedEventArgs e) => AddTag();
    private void DeleteTag_Click(object sender, RoutedEventArgs e) => DeleteSelected();

    private void AddReaderTag_Click(object sender, RoutedEventArgs e)
    {
        // Only rows that report they can be added are taken, and their serial goes through the
        // lookup in AddTag.
        if (sender is FrameworkElement { DataContext: RfidLibraryReaderRow row } && row.CanAddToLibrary)
        {
            AddTag(row.SerialNumber);
        }
    }

    private void Tags_DataLoaded(object? sender, EventArgs e)
    {
        // After loading, selects the first row when the grid has items and nothing is selected.
        if (rfidLibGridView.SelectedItem is null && rfidLibGridView.HasItems)
        {
            rfidLibGridView.SelectedItem = rfidLibGridView.Items[0];
        }
    }

}
