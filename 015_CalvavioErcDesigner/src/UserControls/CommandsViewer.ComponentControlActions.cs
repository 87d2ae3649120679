/*
 * Sends a test action for a logic component to the core service, but only while the shared
 * connection is in operational test mode. Start goes through its own service call. Other actions
 * are queued on the hub, and any failure is logged and shown in a message box.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using Calvavio.ErcBasics.Dtos;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcCoreWebClient;
using Calvavio.ErcDesigner.CoreConnection;
using Calvavio.ErcDesigner.DataModels;
using Calvavio.ErcDesigner.Helpers;
using Serilog;

namespace Calvavio.ErcDesigner.UserControls
{
    internal static class ComponentControlActions
    {
        internal static async Task SendAsync(LogicComponentModel model, ActionType actionType)
        {
            // TestMode is a static, shared setting, so it gates every component.
            if (LogicComponentModel.ConnectionModel.TestMode != TestMode.TestOperational)
                return;

            try
            {
                var service = ConnectionService.Instance;
                if (actionType == ActionType.Start)
                {
                    await service.StartGameAsync(model.Id);
                    return;
                }

                if(actionType != ActionType.Stop)
                {
                    // Pending effect sequence edits are flushed before every action except Stop.
                    await service.FlushEffectSequenceEditsAsync();
                }
                // Checked again, because the mode may change while the flush is awaited.
                if(LogicComponentModel.ConnectionModel.TestMode != TestMode.TestOperational)
                    return;
                // Queues the action for "VisualTaskManager", with the component Id sent as TaskId.
                await service.HubConnector.EnqueueAction("VisualTaskManager", actionType, new DtoTypedAttribute[]
                {
                    DtoTypedAttribute.FromValue("TaskId", model.Id)
                }, true);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Component test action failed.");
                // Shows the API's message taken from the exception where one can be found.
                RadMessageBox.Show(
                    "Component action failed. Error: " + ApiExceptionHelper.GetPossibleApiMessage(ex),
                    MessageBoxButton.OK,
                    false);
            }
        }
    }
}
