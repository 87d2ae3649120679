/*
 * Declares the outbound channel the controller uses to publish data point, status, game, task,
 * unready-condition and discovery updates, plus external service requests, logic log messages and
 * async start and stop. Most notify methods take an optional connection id; DataPointManager
 * passes null for ordinary value changes and the requester's id when replaying all values.
 */
using Calvavio.CommandInterface.Dtos;
using Calvavio.ErcBasics.Dtos;
using DtoGameInfo = Calvavio.ErcBasics.Dtos.DtoGameInfo;

namespace Calvavio.ErcControl
{
    public interface IEventNotifier
    {
        void AquireExternalServices();
        void NotifyDataPoint(DtoDataPointStatus dataPointStatus, string? connectionId = null);
        void NotifyBoxDiscoveryChange(string? connectionId = null);
        void NotifyErcStatus(DtoErcCoreStatus coreStatus, string? connectionId = null);
        void NotifyGameInfo(DtoGameInfo gameInfo, string? connectionId = null);
        void NotifyUnreadyConditions(DtoUnreadyCondition[] unreadyConditions, string? connectionId = null);
        void NotifyConfigFinished();
        void NotifyGameHostQuickControl(string quickControlId);
        void NotifyTaskState(DtoTaskStatus taskStatus, string? connectionId = null);
        void SendExternalServiceRequest(DtoRequest dtoRequest, string connectionId);
        void SendLogicLogMessage(DtoLogicLogMessage dtoLogMessage);

        Task StartAsync();
        Task StopAsync();

        /// <summary>
        /// Default implementation calls the synchronous SendLogicLogMessage and returns an
        /// already-completed task, so an implementer need only provide the synchronous method; an
        /// exception from it is thrown directly, not stored in the task.
        /// </summary>
        public Task SendLogicLogMessageAsync(DtoLogicLogMessage dtoLogMessage)
        {
            SendLogicLogMessage(dtoLogMessage);
            return Task.CompletedTask;
        }
    }
}
