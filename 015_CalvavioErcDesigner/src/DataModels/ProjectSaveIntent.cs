/*
 * Enumerates three project save intents: Manual, Recovery and Close.
 */
namespace Calvavio.ErcDesigner.DataModels
{
    internal enum ProjectSaveIntent
    {
        Manual,
        Recovery,
        Close
    }
}
