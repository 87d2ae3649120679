/*
 * Plain record of one proposed change: area, target, change text and a note.
 */
namespace Calvavio.ErcDesigner.DataModels
{
    public class AISupportChangeRowModel
    {
        public string Area { get; set; }
        public string Target { get; set; }
        public string Change { get; set; }
        public string Note { get; set; }
    }
}
