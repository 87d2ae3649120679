/*
 * Code-behind for the output test control. The Set and Reset buttons send SetHigh or SetLow (the
 * names the core's outputs take) for the OutputModel bound as DataContext, then record the state
 * in the output's test command value. The static overload receives the send step as a delegate,
 * so it can run without the shared hub connection.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcDesigner.CoreConnection;
using Calvavio.ErcDesigner.DataModels;

namespace Calvavio.ErcDesigner.UserControls.ObjectTests;

/// <summary>
/// Interaction logic for OutputTestControl.xaml
/// </summary>
public partial class OutputTestControl
{
    public OutputTestControl()
    {
        this.InitializeComponent();
    }

    private async void Set_Click(object sender, RoutedEventArgs e)
    {
        await this.SetStateAsync(true);
    }

    private async void Reset_Click(object sender, RoutedEventArgs e)
    {
        await this.SetStateAsync(false);
    }

    private Task SetStateAsync(bool active)
    {
        if (this.DataContext is not OutputModel output)
        {
            return Task.CompletedTask;
        }
        // Returns an already-completed task when the DataContext is not an OutputModel. The static
        // lambda captures nothing and resolves ConnectionService.Instance's HubConnector on each
        // call; with no hub (not connected) it sends nothing, as OutputModel.SendTestCommandAsync.
        return SetStateAsync(output, active, static (id, command) =>
            ConnectionService.Instance.HubConnector?.InvokeCommand(id, command) ?? Task.CompletedTask);
    }

    internal static async Task SetStateAsync(
        OutputModel output,
        bool active,
        Func<string, CommandType, Task> send)
    {
        // ValueAttribute is written only after the send completes, so an exception from send
        // leaves it unchanged. Active maps to 1 and inactive to 0.
        await send(output.Id, active ? CommandType.SetHigh : CommandType.SetLow);
        output.TestCommand.ValueAttribute = active ? 1 : 0;
    }
}
