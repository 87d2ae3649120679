/*
 * Uploads log files for the chosen period through LogSender while showing progress on the
 * director's shared progress model, but only when the hub connection is in the Connected state;
 * otherwise it throws. Any failure is enriched, logged and rethrown, and the progress display is
 * always completed and hidden afterwards.
 */
using System.Net.Http;
using Calvavio.ErcBasicsUi.Helpers;
using Calvavio.ErcBasicsUi.Types;
using Calvavio.ErcCoreWebClient;
using Calvavio.ErcDesigner.CoreConnection;
using Calvavio.ErcDesigner.DataModels;
using Serilog;

namespace Calvavio.ErcDesigner.Services
{
    internal class SupportService
    {
        public static async Task SendLogsAsync(string reference, LogPeriod logPeriod)
        {
            var progress = RoomDirector.Instance.Progress;
            progress.Title = "Transferring Log files.";
            progress.Subject = "";
            progress.Value = 0;
            progress.Active = true;

            try
            {
                var hubConnector = ConnectionService.Instance.HubConnector;
                if (hubConnector != null && hubConnector.ConnectionState == HubConnectionState.Connected)
                {
                    var api = ConnectionService.Instance.ErcCoreApi;
                    // The transfer counts as local when the selected server's computer name
                    // matches this machine, ignoring case.
                    var isLocal = ConnectionService.Instance.ConnectionModel.SelectedServer.ComputerName
                        .Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase);
                    var (startDateTime, endDateTime) = LogPeriodHelper.GetDateRange(logPeriod);

                    // The callback reports a percentage and the current file name, which update
                    // the progress bar as files are sent.
                    await LogSender.TransferLogsToCalvavioAsync(reference, startDateTime, endDateTime, api, isLocal,
                        (percent, fileName) =>
                        {
                            progress.Value = percent;
                            progress.Subject = fileName;
                        });
                }
                else
                {
                    var ex = new Exception("There is no connection with the ERC Server on the Host Computer");
                    throw ex;
                }
            }
            catch (Exception exxx)
            {
                var ex = ApiExceptionHelper.EnrichPossibleApiException(exxx);
                Log.Error(ex, "Exception in SendLogsAsync.");
                // The rethrown exception keeps only the message; the full enriched exception goes
                // to the log.
                throw new Exception(ex.Message);
            }
            finally
            {
                progress.Value = 100;
                // Lets the full bar stay visible for 100 milliseconds before the indicator is
                // deactivated.
                await Task.Delay(100);
                progress.Active = false;
            }
        }
    }
}
