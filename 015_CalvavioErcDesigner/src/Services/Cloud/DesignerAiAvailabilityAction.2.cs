/*
 * Possible follow-up actions for AI availability; None is the zero default.
 */
namespace Calvavio.ErcDesigner.Services.Cloud
{
    public enum DesignerAiAvailabilityAction
    {
        None,
        OpenServerSettings,
        SignIn,
        OpenCloudPortal,
        Retry
    }
}
