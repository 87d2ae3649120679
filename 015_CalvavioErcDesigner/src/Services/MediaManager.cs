/*
 * Holds one shared set of four folder handlers, one per asset category, under a common base path,
 * and forwards their file notifications through a single event. LoadFiles points all four at a
 * base path and starts watching. CleanFiles stops watching and empties the lists but keeps the
 * handlers and their subscriptions.
 */
using System;
using System.Collections.Generic;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcDesigner.DataModels;
using Calvavio.ErcDesigner.Helpers;
using Calvavio.Logging;

namespace Calvavio.ErcDesigner.Services
{
    public class MediaManager
    {
        private static MediaManager _instance;

        public string BasePath { get; private set; }

        public DirectoryHandler VideoDirectory { get; private set; } = new DirectoryHandler();
        public DirectoryHandler AudioDirectory { get; private set; } = new DirectoryHandler();
        public DirectoryHandler ImageDirectory { get; private set; } = new DirectoryHandler();
        public DirectoryHandler LightEffectDirectory { get; private set; } = new DirectoryHandler();
        public static MediaManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new MediaManager();
                }

                return _instance;
            }
        }

        /// <summary>
        /// Raised with the manager as sender; the category in the arguments tells the folders
        /// apart.
        /// </summary>
        public event EventHandler<AssetFileChangedEventArgs> AssetFileAddedOrChanged;

        /// <summary>
        /// Subscribed once here. DirectoryHandler.Clear leaves its event alone, so forwarding
        /// survives every LoadFiles and CleanFiles.
        /// </summary>
        private MediaManager()
        {
            VideoDirectory.FileAddedOrChanged += Directory_FileAddedOrChanged;
            AudioDirectory.FileAddedOrChanged += Directory_FileAddedOrChanged;
            ImageDirectory.FileAddedOrChanged += Directory_FileAddedOrChanged;
            LightEffectDirectory.FileAddedOrChanged += Directory_FileAddedOrChanged;
        }

        private void Directory_FileAddedOrChanged(object sender, AssetFileChangedEventArgs e)
        {
            AssetFileAddedOrChanged?.Invoke(this, e);
        }

        public void LoadFiles(string basePath)
        {
            BasePath = basePath;

            // Each Setup creates its category folder if missing, such as VideoFiles for video.
            VideoDirectory.Setup(basePath, FileCategory.Video);
            AudioDirectory.Setup(basePath, FileCategory.Audio);
            ImageDirectory.Setup(basePath, FileCategory.Image);
            LightEffectDirectory.Setup(basePath, FileCategory.LightEffect);
        }

        /// <summary>
        /// BasePath keeps its value.
        /// </summary>
        public void CleanFiles()
        {
            VideoDirectory.Clear();
            AudioDirectory.Clear();
            ImageDirectory.Clear();
            LightEffectDirectory.Clear();
        }

        /// <summary>
        /// Reads file details from disk for the handler's folder on each call, not from its
        /// observable list. An unknown category throws.
        /// </summary>
        public List<FileInfoModel> GetFileInfoList(FileCategory fileCategory)
        {
            var directoryHandler = fileCategory switch
            {
                FileCategory.Video => VideoDirectory,
                FileCategory.Audio => AudioDirectory,
                FileCategory.Image => ImageDirectory,
                FileCategory.LightEffect => LightEffectDirectory,
                _ => throw new InvalidOperationException("Invalid media type."),
            };

            List<FileInfoModel> items = new List<FileInfoModel>();
            FileHelper.GetFileInfoList(items, directoryHandler.DirectoryPath, null);
            return items;
        }
    }
}
