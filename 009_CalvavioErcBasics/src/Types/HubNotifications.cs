/*
 * Notification kinds numbered implicitly from 0 in declaration order. Inserting or moving a member
 * therefore shifts the value of every member after it.
 */
namespace Calvavio.ErcBasics.Types
{
    public enum HubNotifications
    {
        NotifyDataPoint,        /*1st*/
        NotifyErcStatus,        /*2nd*/
        ExternalServiceRequest,
        AquireExternalServices,
        NotifyGameInfo,
        NotifyBoxDiscoveryChange,
        NotifyTaskState,
        NotifyUnreadyConditions,
        LogicLogMessage,
        NotifyConfigFinished,
        NotifyGameHostQuickControl
    }
}
