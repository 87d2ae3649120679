/*
 * Lets any UIElement offer a one-item "Add to AI Chat" menu on right-click. An attached IsEnabled
 * flag hooks a preview right-button-up handler. The handler climbs from the clicked element toward
 * the flagged element and turns the first recognized designer model into a short "kind name" text.
 * If it finds one, a menu opens at the flagged element. Clicking the item hands that text to the
 * AI support view model, then climbs from the opener to a docking host whose panes include an
 * AISupportPanel and brings that pane forward.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.Diagrams;
using Telerik.Windows.Controls.Docking;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcDesigner.DataModels;
using Calvavio.ErcDesigner.ViewModels;
using Calvavio.ErcDesigner.UserControls;

namespace Calvavio.ErcDesigner.Helpers;

/// <summary>
/// Adds an "Add to AI Chat" context menu for named ERC designer items.
/// </summary>
public static class AiChatContextMenu
{
    public static readonly DependencyProperty IsEnabledProperty =
        DependencyProperty.RegisterAttached("IsEnabled", typeof(bool), typeof(AiChatContextMenu), new PropertyMetadata(false, EnabledChanged));

    public static bool GetIsEnabled(DependencyObject target) => (bool)target.GetValue(IsEnabledProperty);

    public static void SetIsEnabled(DependencyObject target, bool value) => target.SetValue(IsEnabledProperty, value);

    /// <summary>
    /// Adds or removes the handler as the flag toggles; a target that is not a UIElement is
    /// ignored.
    /// </summary>
    private static void EnabledChanged(DependencyObject target, DependencyPropertyChangedEventArgs e)
    {
        if (target is not UIElement element)
            return;

        if ((bool)e.NewValue)
            element.PreviewMouseRightButtonUp += OpenMenu;
        else
            element.PreviewMouseRightButtonUp -= OpenMenu;
    }

    /// <summary>
    /// Switch arms are tried top-down, and rows recurse into their wrapped Item. Example: a
    /// LogicComponentModel named "Pump" with PresentationType.Operation yields "operation Pump";
    /// other presentation types use their lowercased enum name. Null or unrecognized items give
    /// null.
    /// </summary>
    internal static string? ReferenceText(object? item) => item switch
    {
        RoomHierarchyRow row => ReferenceText(row.Item),
        RoomSubgroup subgroup => "subgroup " + subgroup.Name,
        RoomOrganizationNodeModel group => "group " + group.Name,
        LogicComponentModel component => (component.PresentationType switch
        {
            PresentationType.Logic => "logic",
            PresentationType.Operation => "operation",
            _ => component.PresentationType.ToString().ToLowerInvariant()
        }) + " " + component.Name,
        ObjectModel obj => "object " + obj.Name,
        _ => null
    };

    /// <summary>
    /// VisualTreeHelper only accepts visuals, so content elements use their Parent instead. Visuals
    /// with no visual parent fall back to the logical parent.
    /// </summary>
    private static DependencyObject? Parent(DependencyObject item)
        => item is Visual ? VisualTreeHelper.GetParent(item) ?? LogicalTreeHelper.GetParent(item)
            : item is FrameworkContentElement content ? content.Parent
            : LogicalTreeHelper.GetParent(item);

    private static void OpenMenu(object sender, MouseButtonEventArgs e)
    {
        // OriginalSource is the innermost element hit, and sender, the flagged element, bounds the
        // search.
        var reference = FindReference(e.OriginalSource as DependencyObject, (DependencyObject)sender);
        if (reference == null)
            return;

        var menu = CreateMenu((FrameworkElement)sender, reference);
        menu.IsOpen = true;
        // The event is marked handled only when a menu opens; otherwise it routes on as usual.
        e.Handled = true;
    }

    /// <summary>
    /// For each element, three sources are tried in order: a label's resolved object, a diagram
    /// shape's content, then the DataContext. A null source returns null, and a source not under
    /// the boundary is walked to the tree root.
    /// </summary>
    internal static string? FindReference(DependencyObject? source, DependencyObject boundary)
    {
        string? reference = null;
        for (var current = source; current != null; current = Parent(current))
        {
            if (current is ObjectReferenceLabel label)
                reference = ReferenceText(label.ResolvedObject);

            if (reference == null && current is RadDiagramShape shape)
                reference = ReferenceText(shape.Content);

            if (reference == null && current is FrameworkElement element)
                reference = ReferenceText(element.DataContext);

            // The boundary is tested after it is inspected, so the flagged element itself can
            // still supply the reference.
            if (reference != null || current == boundary)
                break;
        }

        return reference;
    }

    internal static ContextMenu CreateMenu(FrameworkElement target, string reference)
    {
        var menu = new ContextMenu { PlacementTarget = target };
        var item = new MenuItem { Header = "Add to AI Chat" };
        // Reference is captured when the context menu opens. Later changes in selections
        // or window focus must not mutate a reference that the user has already chosen.
        item.Click += (_, _) =>
        {
            RoomDirector.Instance.AISupportViewModel.InsertPromptReference(reference);
            // A floating or consolidated pane may be outside the segment. Search the opener's
            // docking host rather than the whole main window.
            for (DependencyObject? parent = target; parent != null; parent = Parent(parent))
            {
                var docking = parent as RadDocking;
                // For a pane, the owning RadDocking is obtained from the docking helper rather
                // than waiting for the walk to reach it.
                if (parent is RadPane contained)
                    docking = DockingLogicalTreeHelper.GetParentDocking(contained);

                if (docking?.Panes.FirstOrDefault(candidate => candidate.Content is AISupportPanel) is { Content: AISupportPanel ai } pane)
                {
                    // The pane is unhidden before it is selected and its prompt is focused.
                    pane.IsHidden = false;
                    pane.IsSelected = true;
                    ai.FocusPrompt();
                    return;
                }
            }
        };
        menu.Items.Add(item);
        return menu;
    }
}
