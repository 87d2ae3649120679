/*
 * Finds media durations for files in the category folders under the media base path. Paths use the
 * same folder names as DirectoryHandler. Durations are read by the MediaInfo analyzer on the
 * thread pool, at most two at a time, and every failure gives zero.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using MediaInfo;
using MediaInfo.Analysis;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcDesigner.Helpers;
using Calvavio.Logging;

namespace Calvavio.ErcDesigner.Services
{
    internal static partial class MediaService
    {
        private static readonly object DurationCacheLock = new();
        /// <summary>
        /// Holds duration tasks keyed by path, length and a tick value, guarded by
        /// DurationCacheLock.
        /// </summary>
        private static readonly Dictionary<(string Path, long Length, long Ticks), Task<TimeSpan>> DurationCache = new();
        /// <summary>
        /// Caps concurrent analyses at two.
        /// </summary>
        private static readonly SemaphoreSlim AnalysisSlots = new(2);

        /// <summary>
        /// Matches the folder names DirectoryHandler builds for these categories; any other type
        /// gives None.
        /// </summary>
        public static string GetDirectoryName(SmartObjectType objectType)
        {
            return objectType switch
            {
                SmartObjectType.AudioPlayer => "AudioFiles",
                SmartObjectType.VideoPlayer => "VideoFiles",
                SmartObjectType.ImageViewer => "ImageFiles",
                _ => "None",
            };
        }

        /// <summary>
        /// An empty name gives zero without touching the disk; otherwise the caller is blocked
        /// until the duration is known.
        /// </summary>
        public static TimeSpan GetDuration(SmartObjectType objectType, string mediaFileName)
        {
            if (string.IsNullOrEmpty(mediaFileName) || string.IsNullOrEmpty(MediaManager.Instance.BasePath))
            {
                return TimeSpan.Zero;
            }

            string filePath = Path.Combine(MediaManager.Instance.BasePath, GetDirectoryName(objectType), mediaFileName);
            return GetFileDuration(filePath);
        }

        internal static TimeSpan GetFileDuration(string filePath)
        {
            // The work is started through Task.Run, so blocking here does not wait on a
            // continuation that needs the caller's context.
            return GetFileDurationAsync(filePath).GetAwaiter().GetResult();
        }

        internal static Task<TimeSpan> GetDurationAsync(SmartObjectType objectType, string? fileName)
        {
            // Also gives zero when no base path has been loaded yet.
            if (string.IsNullOrEmpty(fileName) || string.IsNullOrEmpty(MediaManager.Instance.BasePath))
            {
                return Task.FromResult(TimeSpan.Zero);
            }

            string filePath = Path.Combine(MediaManager.Instance.BasePath, GetDirectoryName(objectType), fileName);
            return GetFileDurationAsync(filePath);
        }

        internal static Task<TimeSpan> GetFileDurationAsync(string filePath)
        {
            return Task.Run(() => GetCachedFileDurationAsync(filePath));
        }

        private static Task<TimeSpan> GetCachedFileDurationAsync(string filePath)
        {
            var info = new FileInfo(filePath);
            if (!info.Exists)
            {
                return AnalyzeDurationAsync(filePath);
            }

            var key = (filePath, info.Length, info.LastWriteTimeUtc.Ticks);
            lock (DurationCacheLock)
            {
                if (!DurationCache.TryGetValue(key, out Task<TimeSpan>? task))
                {
                    task = AnalyzeDurationAsync(filePath);
                    DurationCache[key] = task;
                }
                return task;
            }
        }

        private static async Task<TimeSpan> AnalyzeDurationAsync(string filePath)
        {
            // The slot is released in finally, so a failing analysis cannot use one up.
            await AnalysisSlots.WaitAsync().ConfigureAwait(false);
            try
            {
                IMediaInfoAnalyzer mediaInfo = MediaInfoAnalyzer.CreateDefault();
                var result = await mediaInfo.AnalyzeAsync(filePath).ConfigureAwait(false);
                // A failed analysis and an exception both give zero, which callers cannot tell
                // apart from a zero-length file.
                if (!result.Success)
                {
                    TraceLog.Error($"Media analysis failed. File: {filePath}, Reason: {result.Failure?.Message}");
                    return TimeSpan.Zero;
                }

                return result.General.Duration;
            }
            catch (Exception ex)
            {
                TraceLog.Error($"Exception in GetDuration. File: {filePath}, Exception: {ex.Message}");
                return TimeSpan.Zero;
            }
            finally
            {
                AnalysisSlots.Release();
            }
        }
    }
}
