/*
 * Sends one test action to a component, but only while the connection is in TestOperational mode.
 * Otherwise it returns quietly. StartGame goes through StartGameAsync and Stop through
 * StopGameAsync (the game controls of a test run). Every other action except Enable first flushes
 * pending effect sequence edits, then checks the mode again and enqueues the action to
 * VisualTaskManager with the component Id as TaskId (PauseTime and ResumeTime to the
 * GameController, which keeps the game time). Any failure is logged and shown in a message box.
 */
using Calvavio.ErcBasics.Dtos;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcDesigner.CoreConnection;
using Calvavio.ErcDesigner.DataModels;
using Calvavio.ErcDesigner.Helpers;
using Serilog;
using System;
using System.Threading.Tasks;
using System.Windows;

namespace Calvavio.ErcDesigner.UserControls
{
    /// <summary>
    /// Shared component control actions used by the terminal test UI and room editor rows.
    /// </summary>
    internal static class ComponentControlActions
    {
        internal static async Task SendAsync(LogicComponentModel model, ActionType actionType)
        {
            if (LogicComponentModel.ConnectionModel.TestMode != TestMode.TestOperational)
            {
                return;
            }

            try
            {
                ConnectionService service = ConnectionService.Instance;
                if (actionType == ActionType.StartGame)
                {
                    await service.StartGameAsync(model.Id);
                    return;
                }

                if (actionType == ActionType.Stop)
                {
                    await service.StopGameAsync();
                    return;
                }

                // Enable is the only action sent without flushing the pending effect sequence
                // edits first.
                if (actionType != ActionType.Enable)
                {
                    await service.FlushEffectSequenceEditsAsync();
                }

                // The flush awaits, so the test mode may have changed in the meantime. Checking
                // again stops the action from being queued after leaving TestOperational.
                if (LogicComponentModel.ConnectionModel.TestMode != TestMode.TestOperational)
                {
                    return;
                }

                string channel = actionType is ActionType.PauseTime or ActionType.ResumeTime ? "GameController" : "VisualTaskManager";
                await service.HubConnector.EnqueueAction(channel, actionType, [
                    DtoTypedAttribute.FromValue("TaskId", model.Id)
                ], true);
            }
            catch (Exception ex)
            {
                // Covers failures from the flush, the game start and the enqueue alike. The user
                // sees the API message taken from the exception.
                Log.Error(ex, "Component test action failed.");
                RadMessageBox.Show("Component action failed. Error: " + ErcCoreWebClient.ApiExceptionHelper.GetPossibleApiMessage(ex), MessageBoxButton.OK, false);
            }
        }
    }
}
