/*
 * Mutable name and file path pair without change notification.
 */
namespace Calvavio.ErcDesigner.DataModels
{
	public class HistoryModel
	{
		public string? Name { get; set; }
		public string? FilePath { get; set; }
	}
}
