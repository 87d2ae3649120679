/*
 * Shows the command buttons for one object's time bar and turns a click on one of them into a new
 * command on that bar. The bar's model is used as the data context, and its CommandInfoList
 * supplies the buttons. A new command gets defaults for its type and a trigger time just after the
 * latest existing command, and is then selected. The delete button asks the enclosing TimeBarList
 * to remove the whole bar. UnbindForReuse clears the data context and Rebind restores it.
 */
using Calvavio.ErcDesigner.DataModels;
using Calvavio.ErcDesigner.Services;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcBasicsUi.Helpers;
using System.Windows;
using System.Windows.Controls;
using Telerik.Windows.Controls;

namespace Calvavio.ErcDesigner.UserControls;

/// <summary>
/// A function bar for adding commands to an object.
/// </summary>
public partial class ObjectFunctionBar : UserControl
{
    // Private member variables
    private readonly ObjectTimeBar _objectTimeBar;

    // Public accessors
    public ObjectTimeBar ObjectTimeBar => _objectTimeBar;
    public ObjectTimeBarModel ObjectTimeBarModel => _objectTimeBar.ObjectTimeBarModel;

    // Constructor
    public ObjectFunctionBar(ObjectTimeBar objectTimeBar)
    {
        _objectTimeBar = objectTimeBar;
        // The data context is set before InitializeComponent, so bindings created from the XAML
        // already find the model.
        DataContext = ObjectTimeBarModel;
        InitializeComponent();
        // Rebind fills the command buttons, which need the elements that InitializeComponent
        // creates.
        Rebind();
    }

    //
    // Delayed data binding for better performance
    //
    internal void UnbindForReuse()
    {
        DataContext = null;
    }

    internal void Rebind()
    {
        DataContext = ObjectTimeBarModel;

        // Avoid refresh if command list is the same
        if (!(commandButtons.ItemsSource is CommandInfoModel[] oldCommandInfoList &&
            oldCommandInfoList.SequenceEqual(ObjectTimeBarModel.CommandInfoList)))
        {
            // Only reached when the current source is not a CommandInfoModel array or its elements
            // differ from the model's list. An equal list keeps the existing buttons instead of
            // regenerating them.
            commandButtons.ItemsSource = ObjectTimeBarModel.CommandInfoList;
        }
    }

    //
    // Event handlers
    //
    private void CommandButton_Click(object sender, RoutedEventArgs e)
    {
        // Create new command
        var commandInfo = (e.Source as RadButton)!.DataContext as CommandInfoModel;

        var commandModel = new CommandModel(
            commandInfo!.CommandType,
            ObjectTimeBarModel.ObjectModel.Id,
            TimeSpan.Zero);

        // Adjust trigger time
        double newTime = 0.0;
        // Ordering by trigger time and taking the last gives the latest command. This is null when
        // the bar has no commands, so the new command then starts at zero.
        double? previousTriggerTime = ObjectTimeBarModel.Commands.OrderBy(cmd => cmd.TriggerTimeSeconds).LastOrDefault()?.TriggerTimeSeconds;

        if (previousTriggerTime != null)
        {
            // The latest time is converted to pixels and the trigger pointer width is added before
            // converting back. That places the new pointer next to the last one on screen. The
            // width falls back to 10 when the resource is missing or not a double.
            double x = TimeBarList.SecondsToPixels(previousTriggerTime.Value, ObjectTimeBar.ScalePixelsPerSecond);
            newTime = TimeBarList.PixelsToSeconds(
                x + ((TryFindResource("TriggerPointerWidth") as double?) ?? 10), ObjectTimeBar.ScalePixelsPerSecond);
        }

        // Set default parameters that make sense for the specific command
        switch (commandModel.CommandInfo.CommandType)
        {
            case CommandType.FadeInObject:
                commandModel.DurationAttribute = 0.5;
                break;
            case CommandType.FadeOutObject:
                commandModel.DurationAttribute = 1.0;
                commandModel.DurationAttribute2 = 1.0;
                break;
            case CommandType.SetObjectColor:
                commandModel.SetColorAttribute(System.Windows.Media.Colors.White);
                break;
            case CommandType.AnimateObjectColor:
                commandModel.SetColorAttribute(System.Windows.Media.Colors.White);
                commandModel.DurationFromPrevious = true;
                commandModel.DurationAttribute = 1.0;
                // For example, a spacing result of 2.2 s becomes a trigger at 3.2 s.
                newTime += 1.0;
                break;
            case CommandType.ScaleObject:
            case CommandType.RotateObject:
                commandModel.DurationFromPrevious = true;
                commandModel.DurationAttribute = 1.0;
                newTime += 1.0;
                break;
            default:
                break;
        }

        // This is assigned after the switch so that the one-second shifts are included.
        commandModel.TriggerTimeSeconds = newTime;

        // Add to command list
        ObjectTimeBarModel.Commands.Add(commandModel);
        ObjectTimeBar.SelectCommand(commandModel);
    }

    private void DeleteButton_Click(object sender, RoutedEventArgs e)
    {
        // Delete the whole command list
        if (WpfHelper.FindParent<TimeBarList>(this) is TimeBarList timeBarList)
        {
            // Removes the entire bar for this object. Nothing happens when no TimeBarList ancestor
            // is found.
            timeBarList.DeleteTimeBar(ObjectTimeBarModel);
        }
    }
}
