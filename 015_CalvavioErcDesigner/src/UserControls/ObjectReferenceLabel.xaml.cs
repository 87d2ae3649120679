/*
 * A WPF label control resolves a logic object reference, given as an ObjectModel or a string id,
 * into an object and the text to show. Changes to Reference or Text, each Loaded, and the
 * organization tracker's Changed event all rerun Resolve. The tracker subscription is weak and
 * lasts only from Loaded to Unloaded, so a detached label stops listening.
 */
using Calvavio.ErcDesigner.DataModels;
using Calvavio.ErcDesigner.Services;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Calvavio.ErcDesigner.UserControls;

/// <summary>
/// Displays a logic object reference with the name resolved from the current
/// catalog.
/// </summary>
public partial class ObjectReferenceLabel : UserControl
{
    public static readonly DependencyProperty ReferenceProperty =
        DependencyProperty.Register(nameof(Reference), typeof(object), typeof(ObjectReferenceLabel),
            new PropertyMetadata(null, ReferenceChanged));

    /// <summary>
    /// Text shares the ReferenceChanged callback, so setting an explicit override recomputes
    /// DisplayText at once.
    /// </summary>
    public static readonly DependencyProperty TextProperty =
        DependencyProperty.Register(nameof(Text), typeof(string), typeof(ObjectReferenceLabel),
            new PropertyMetadata(null, ReferenceChanged));

    /// <summary>
    /// ResolvedObject and DisplayText have no public setters; only Resolve writes them.
    /// </summary>
    public static readonly DependencyProperty ResolvedObjectProperty =
        DependencyProperty.Register(nameof(ResolvedObject), typeof(ObjectModel), typeof(ObjectReferenceLabel));

    public static readonly DependencyProperty DisplayTextProperty =
        DependencyProperty.Register(nameof(DisplayText), typeof(string), typeof(ObjectReferenceLabel),
            new PropertyMetadata(""));

    private RoomOrganizationTracker _tracker;

    public object Reference
    {
        get => GetValue(ReferenceProperty);
        set => SetValue(ReferenceProperty, value);
    }

    public string Text
    {
        get => (string)GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }

    public ObjectModel ResolvedObject => (ObjectModel)GetValue(ResolvedObjectProperty);

    public string DisplayText => (string)GetValue(DisplayTextProperty);

    public ObjectReferenceLabel()
    {
        InitializeComponent();
        Loaded += (_, _) =>
        {
            // Guards against a repeated Loaded adding a second handler.
            if (_tracker is null)
            {
                _tracker = RoomDirector.Instance.OrganizationTracker;
                WeakEventManager<RoomOrganizationTracker, System.EventArgs>.AddHandler(
                    _tracker, nameof(RoomOrganizationTracker.Changed), CatalogChanged);
            }
            Resolve();
        };
        Unloaded += (_, _) =>
        {
            if (_tracker is null)
                return;
            WeakEventManager<RoomOrganizationTracker, System.EventArgs>.RemoveHandler(
                _tracker, nameof(RoomOrganizationTracker.Changed), CatalogChanged);
            // Clearing the field lets the next Loaded subscribe again, possibly to a different
            // tracker instance.
            _tracker = null;
        };
    }

    private static void ReferenceChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e) =>
        ((ObjectReferenceLabel)sender).Resolve();

    private void CatalogChanged(object sender, System.EventArgs e) => Resolve();

    private void Resolve()
    {
        var resolved = Reference as ObjectModel;
        // An empty string counts as no reference, and a value that is neither an ObjectModel nor a
        // string resolves to null.
        if (resolved is null && Reference is string id && id.Length > 0)
        {
            // The object collection is searched before the tracker's items; before Loaded, the
            // singleton's current tracker is used.
            resolved = RoomDirector.Instance.ObjectCollection.FirstOrDefault(candidate => candidate.Id == id)
                       ?? (_tracker ?? RoomDirector.Instance.OrganizationTracker).Items
                           .FirstOrDefault(candidate => candidate.Id == id);
        }

        SetValue(ResolvedObjectProperty, resolved);
        // Precedence is Text, then Name for a LogicComponentModel or Id for other objects, then
        // the raw string, else empty; for example, an unresolved Reference "abc" with Text null
        // shows "abc".
        SetValue(DisplayTextProperty, Text
                                      ?? (resolved is LogicComponentModel ? resolved.Name : resolved?.Id)
                                      ?? (Reference as string ?? ""));
    }
}
