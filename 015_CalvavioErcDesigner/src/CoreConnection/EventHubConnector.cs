/*
 * Binds a SignalR hub connection to the Designer UI. The constructor registers one handler per
 * pushed hub message and forwards each to the event service, the connection service, or view
 * models reached through RoomDirector, mostly by queuing work on the WPF dispatcher. The public
 * methods send requests to the hub; each catches and logs any exception, and only EnqueueAction
 * and InvokeCommand can rethrow, when the caller asks for it.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.AspNetCore.SignalR.Client;
using Calvavio.ErcBasics.Dtos;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcCoreWebClient;
using Calvavio.Logging;

namespace Calvavio.ErcDesigner.CoreConnection;

internal class EventHubConnector : HubConnector
{
    private readonly EventService _eventService;

    public EventHubConnector(string url) : base(url, true, "Operator")
    {
        // EventService reads brushes from the main window, so Application.Current and its
        // MainWindow must exist when this connector is built.
        _eventService = new EventService();

        // On close, pulse animations stop and outputs fall back to steady brushes. The work is
        // queued on the dispatcher because Closed can fire off the UI thread, and nothing happens
        // when there is no WPF application.
        _hubConnection.Closed += _ =>
        {
            Application.Current?.Dispatcher.InvokeAsync(_eventService.ClearPulseAnimations);
            return Task.CompletedTask;
        };

        // Data point updates are handed to EventService directly, which itself blocks until the
        // change has run on the UI thread.
        _hubConnection.On<DtoDataPointStatus>("NotifyDataPoint",
            dataPointStatus =>
                _eventService.UpdateDataPoint(dataPointStatus.ObjectId,dataPointStatus.ResourceType,dataPointStatus.Value,dataPointStatus.DataType,dataPointStatus.OutputPulse));

        // Core status is passed on without dispatching, on the hub's callback thread.
        _hubConnection.On<DtoErcCoreStatus>("NotifyErcStatus",
            coreStatus => { ConnectionService.Instance.SetCoreStatus(coreStatus); });

        _hubConnection.On("NotifyConfigFinished",
            () =>
            {
                // Queued without waiting, so the hub handler returns at once while config-finished
                // handling runs later on the UI thread.
                Application.Current?.Dispatcher.InvokeAsync(async () =>
                {
                    await RoomDirector.Instance.LightViewModel.HandleConfigFinishedAsync();
                });
            });

        _hubConnection.On<DtoGameInfo>("NotifyGameInfo",
            gameInfo =>
            {
                // Unlike the other handlers, this uses blocking Invoke, so the hub callback waits
                // until SetGameInfo has run on the UI thread.
                Application.Current?.Dispatcher.Invoke(() =>
                {
                    ConnectionService.Instance.SetGameInfo(gameInfo);
                });
            });

        _hubConnection.On("NotifyBoxDiscoveryChange",
            () =>
            {
                Application.Current?.Dispatcher.InvokeAsync(async () =>
                {
                    // A discovery change triggers a hardware info refresh with true passed
                    // through; the handler does not wait for it.
                    await ConnectionService.Instance.UpdateHardwareInfoAsync(true);
                });
            });

        _hubConnection.On<DtoLogicLogMessage>("LogicLogMessage",
            logMessage =>
            {
                Application.Current?.Dispatcher.InvokeAsync(() =>
                {
                    RoomDirector.Instance.LogicsConsoleViewModel.AddLogMessage(logMessage);
                });
            });

        // The task status DTO is unpacked into id, state, on flag and activation time for the
        // logic component view.
        _hubConnection.On<DtoTaskStatus>("NotifyTaskState",
            taskStatus =>
            {
                Application.Current?.Dispatcher.InvokeAsync(() =>
                {
                    RoomDirector.Instance.LogicComponentViewModel.UpdateTaskState(taskStatus.Id,taskStatus.TaskState,taskStatus.IsOn,taskStatus.ActivationTime);
                });
            });
    }

    /// <summary>
    /// Each request method reports failures only through TraceLog and swallows them, so callers
    /// cannot tell a failed request from a sent one.
    /// </summary>
    public async Task RequestErcStatus()
    {
        try
        {
            await _hubConnection.InvokeAsync("RequestErcStatus");
        }
        catch (Exception ex)
        {
            TraceLog.Error("Exception in EventHubConnector.RequestErcStatus. Exception: " + ex.Message);
        }
    }

    public async Task RequestGameInfo()
    {
        try
        {
            await _hubConnection.InvokeAsync("RequestGameInfo");
        }
        catch (Exception ex)
        {
            TraceLog.Error("Exception in EventHubConnector.RequestGameInfo. Exception: " + ex.Message);
        }
    }

    public async Task RequestDataPoints()
    {
        try
        {
            await _hubConnection.InvokeAsync("RequestDataPoints");
        }
        catch (Exception ex)
        {
            TraceLog.Error("Exception in EventHubConnector.RequestDataPoints. Exception: " + ex.Message);
        }
    }

    public async Task RequestTaskStatus()
    {
        try
        {
            await _hubConnection.InvokeAsync("RequestTaskStatus");
        }
        catch (Exception ex)
        {
            TraceLog.Error("Exception in EventHubConnector.RequestTaskStatus. Exception: " + ex.Message);
        }
    }

    /// <summary>
    /// The action type travels as its enum name string; attributeList may be null and is passed on
    /// unchanged.
    /// </summary>
    public async Task EnqueueAction(string id, ActionType actionType, DtoTypedAttribute[] attributeList = null, bool throwOnFailure = false)
    {
        try
        {
            await _hubConnection.InvokeAsync("EnqueueAction", id, actionType.ToString(), attributeList);
        }
        catch (Exception ex)
        {
            TraceLog.Error("Exception in EventHubConnector.EnqueueAction. Exception: " + ex.Message);
            // The bare throw rethrows the original exception after logging, so with throwOnFailure
            // the caller gets both the log entry and the failure.
            if (throwOnFailure)
                throw;
        }
    }

    public async Task InvokeCommand(string id, CommandType commandType, DtoTypedAttribute[] attributeList = null, bool throwOnFailure = false)
    {
        try
        {
            await _hubConnection.InvokeAsync("InvokeCommand", id, commandType.ToString(), attributeList);
        }
        catch (Exception ex)
        {
            TraceLog.Error("Exception in EventHubConnector.InvokeCommand. Exception: " + ex.Message);
            if (throwOnFailure)
                throw;
        }
    }

    /// <summary>
    /// The two groups are joined in order. If the first join fails, the second is not attempted,
    /// and either failure is only logged.
    /// </summary>
    public async Task JoinGroupSignalrGroups()
    {
        try
        {
            await _hubConnection.InvokeAsync("JoinGroup", "GameControllers");
            await _hubConnection.InvokeAsync("JoinGroup", "DebugGroup");
        }
        catch (Exception ex)
        {
            TraceLog.Error("Exception in WebConnector.JoinGroupGameControllers. Exception: " + ex.Message);
        }
    }
}
