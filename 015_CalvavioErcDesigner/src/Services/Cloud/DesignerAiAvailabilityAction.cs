/*
 * Lists availability actions for Designer AI; None is the zero default.
 */
using Calvavio.Cloud.Common.AIChat;

namespace Calvavio.ErcDesigner.Services.Cloud;

public enum DesignerAiAvailabilityAction
{
    None,
    OpenServerSettings,
    SignIn,
    OpenCloudPortal,
    Retry,
}
