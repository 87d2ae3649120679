/*
 * One task tile: title, state, duration, solution note and the button for the function the task
 * offers now (TaskModel.FunctionAvailability), sent through VisualTasksService.
 */
using System.Windows;
using System.Windows.Controls;
using Calvavio.ErcGameHost.Models;
using Calvavio.ErcGameHost.Services;

namespace Calvavio.ErcGameHost.Device;

public partial class VisualTask : UserControl
{
    public VisualTask()
    {
        InitializeComponent();
        DataContextChanged += (_, e) =>
        {
            if (e.NewValue is TaskModel task)
                task.VisualTask = this;
        };
    }

    private TaskModel? Task => DataContext as TaskModel;

    private async void FunctionButton_Click(object sender, RoutedEventArgs e)
    {
        if (Task is { } task)
            await VisualTasksService.Instance.ExecuteFunctionAsync(task, task.FunctionAvailability);
    }

    private async void ResetButton_Click(object sender, RoutedEventArgs e)
    {
        if (Task is { } task)
            await VisualTasksService.Instance.ExecuteFunctionAsync(task, TaskModel.FunctionAvailabilityType.Reset);
    }
}
