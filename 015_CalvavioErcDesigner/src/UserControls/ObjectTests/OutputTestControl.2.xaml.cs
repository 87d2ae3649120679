/*
 * Sends an activate or deactivate command for the bound OutputModel, then records the sent state
 * as 1 or 0 on its test command. The click handlers go through an instance method that passes the
 * hub connector as the send delegate to the static overload.
 */
using System.Windows;
using System.Windows.Controls;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcDesigner.CoreConnection;
using Calvavio.ErcDesigner.DataModels;

namespace Calvavio.ErcDesigner.UserControls.ObjectTests;

/// <summary>
/// Interaction logic for OutputTestControl.xaml
/// </summary>
public partial class OutputTestControl : UserControl
{
    public OutputTestControl()
    {
        InitializeComponent();
    }

    private async void Set_Click(object sender, RoutedEventArgs e) => await SetStateAsync(true);

    private async void Reset_Click(object sender, RoutedEventArgs e) => await SetStateAsync(false);

    private Task SetStateAsync(bool active)
    {
        // If the control is not bound to an OutputModel, nothing is sent.
        if (DataContext is not OutputModel output)
        {
            return Task.CompletedTask;
        }

        return SetStateAsync(
            output,
            active,
            (id, command) => ConnectionService.Instance.HubConnector.InvokeCommand(id, command));
    }

    internal static async Task SetStateAsync(
        OutputModel output,
        bool active,
        Func<string, CommandType, Task> send)
    {
        await send(output.Id, active ? CommandType.OutputActivate : CommandType.OutputDeactivate);
        // This is set only after the send completes, so a faulted send leaves it unchanged.
        output.TestCommand.ValueAttribute = active ? 1 : 0;
    }
}
