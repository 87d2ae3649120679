/*
 * Lists availability actions for Designer AI; None is the zero default.
 */

namespace Calvavio.ErcDesigner.Services.Cloud;

public enum DesignerAiAvailabilityAction
{
    None,
    OpenServerSettings,
    SignIn,
    OpenCloudPortal,
    Retry,
}
