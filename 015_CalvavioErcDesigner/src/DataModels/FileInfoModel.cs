/*
 * Plain holder for a file's name, path, length, and creation and modification times in Unix UTC
 * form.
 */
namespace Calvavio.ErcDesigner.DataModels
{
    public class FileInfoModel
    {
        public string FileName { get; set; }
        public string FilePath { get; set; }
        public long FileLength { get; set; }
        public long CreationTimeUnixUtc { get; set; }
        public long ModifiedTimeUnixUtc { get; set; }
    }
}
