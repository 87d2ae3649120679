using Calvavio.ErcDesigner.DataModels;
using System;
using System.Collections.Generic;
using System.IO;

namespace Calvavio.ErcDesigner.Helpers
{
    public class FileHelper
    {
        /// <summary>
        /// Convert FileInfo list of a directory given by its path
        /// to a list of <see cref="FileInfoModel"/> objects.
        /// </summary>
        /// <param name="fileInfoList">Object list to which the file system objects will be added.</param>
        /// <param name="directory">Directory to be processed.</param>
        /// <param name="fileNamePrefix">Prefix to be added to file names.</param>
        /// <remarks>
        /// Sub-directories are not examined, and no file attributes are loaded.
        /// </remarks>
        public static void GetFileInfoList(List<FileInfoModel> fileInfoList, string directory, string? fileNamePrefix = null)
        {
            var dir = new DirectoryInfo(directory);
            foreach (var fileInfo in dir.GetFiles())
            {
                var fileInfoModel = new FileInfoModel
                {
                    FileName = fileNamePrefix + fileInfo.Name,
                    FilePath = fileInfo.FullName,
                    FileLength = fileInfo.Length,
                    CreationTimeUnixUtc = ((DateTimeOffset)fileInfo.CreationTimeUtc).ToUnixTimeSeconds(),
                    ModifiedTimeUnixUtc = ((DateTimeOffset)fileInfo.LastWriteTimeUtc).ToUnixTimeSeconds(),
                };
                fileInfoList.Add(fileInfoModel);
            }
        }
    }
}
