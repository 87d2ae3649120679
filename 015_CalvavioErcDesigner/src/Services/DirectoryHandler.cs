/*
 * Keeps an observable list of the file names in one category folder and keeps it in step with the
 * disk through a FileSystemWatcher. Watcher events arrive on worker threads. They are merged into
 * a pending set and applied by one background-priority dispatcher operation, so Files only changes
 * on the dispatcher thread. Setup must run before the events, ImportFiles or DeleteFiles are used.
 * Clear, which Setup and Dispose also call, detaches the current watcher, and work queued by an
 * old watcher is dropped.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Win32;
using Calvavio.ErcBasics.Helpers;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcDesigner.Helpers;
using Calvavio.Logging;

namespace Calvavio.ErcDesigner.Services
{
    public class DirectoryHandler : IDisposable
    {
        /// <summary>
        /// Replaced on every Setup. QueueFileChange and the queued flush compare each event's
        /// source against this reference.
        /// </summary>
        private FileSystemWatcher _watcher;
        private readonly object _pendingLock = new object();
        /// <summary>
        /// Maps a file name to whether any of its merged events asked for a notification. Names
        /// compare case-insensitively, and _pendingLock guards the set.
        /// </summary>
        private readonly Dictionary<string, bool> _pendingFiles = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        private bool _disposedValue;
        /// <summary>
        /// Holds the one flush waiting on the dispatcher, or null when none is queued.
        /// </summary>
        private DispatcherOperation _pendingUpdate;

        public ObservableCollection<string> Files { get; private set; } = new ObservableCollection<string>();
        public event EventHandler<AssetFileChangedEventArgs> FileAddedOrChanged;
        public string DirectoryPath { get; private set; }
        public FileCategory FileCategory { get; private set; }

        /// <summary>
        /// Example: basePath with FileCategory.Video gives a VideoFiles folder under basePath,
        /// created if missing. The initial list holds bare file names, not paths.
        /// </summary>
        public void Setup(string basePath, FileCategory fileCategory)
        {
            // Drops the previous watcher and any queued flush first, so late events from the old
            // folder cannot reach the new list.
            Clear();

            FileCategory = fileCategory;

            DirectoryPath = Path.Combine(basePath, $"{fileCategory}Files");

            Files.Clear();

            if (!Directory.Exists(DirectoryPath))
            {
                Directory.CreateDirectory(DirectoryPath);
            }

            // A read failure is only logged. The watcher is still created, so the list fills as
            // changes are seen.
            try
            {
                var files = Directory.GetFiles(DirectoryPath);
                ObservableCollectionHelper.AddRange(Files, files.Select(f => Path.GetFileName(f)));
            }
            catch (Exception ex)
            {
                TraceLog.Info($"An error occurred while reading files in {DirectoryPath}. Exception: {ex.Message}");
            }

            _watcher = new FileSystemWatcher(DirectoryPath)
            {
                IncludeSubdirectories = false,
                EnableRaisingEvents = true
            };

            _watcher.Created += OnFileCreated;
            _watcher.Changed += OnFileChanged;
            _watcher.Deleted += OnFileDeleted;
            _watcher.Renamed += OnFileRenamed;
        }

        public void Clear()
        {
            lock (_pendingLock)
            {
                _pendingUpdate?.Abort();
                _pendingUpdate = null;
                _pendingFiles.Clear();
            }

            Files.Clear();

            // Unhooks the events and stops raising them before disposal. Setting the field to null
            // makes any event still in flight fail the source check in QueueFileChange.
            if (_watcher != null)
            {
                _watcher.Created -= OnFileCreated;
                _watcher.Changed -= OnFileChanged;
                _watcher.Deleted -= OnFileDeleted;
                _watcher.Renamed -= OnFileRenamed;
                _watcher.EnableRaisingEvents = false;
                _watcher.Dispose();
                _watcher = null;
            }
        }

        private void OnFileCreated(object sender, FileSystemEventArgs e)
        {
            QueueFileChange(sender, e.Name, notify: true);
        }

        private void OnFileChanged(object sender, FileSystemEventArgs e)
        {
            QueueFileChange(sender, e.Name, notify: true);
        }

        private void OnFileDeleted(object sender, FileSystemEventArgs e)
        {
            QueueFileChange(sender, e.Name, notify: false);
        }

        /// <summary>
        /// A rename counts as the old name going away and the new name arriving. The flush settles
        /// each name by whether the file exists.
        /// </summary>
        private void OnFileRenamed(object sender, RenamedEventArgs e)
        {
            QueueFileChange(sender, e.OldName, notify: false);
            QueueFileChange(sender, e.Name, notify: true);
        }

        private void QueueFileChange(object source, string name, bool notify)
        {
            // Skips names ending in .tmp, such as the file LightEffectFileService.Save writes
            // first. The move that follows shows up as a rename to the real name.
            if (IsTemporaryFile(name))
            {
                return;
            }

            // Nothing is queued without a WPF application or once shutdown has begun, because the
            // flush needs the dispatcher.
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null || dispatcher.HasShutdownStarted)
            {
                return;
            }

            lock (_pendingLock)
            {
                // Drops events from a watcher that Clear or Setup has already replaced.
                if (!ReferenceEquals(source, _watcher))
                {
                    return;
                }

                // Flags are OR-ed. Example: Created, Changed, then Deleted for one name leave a
                // single entry set to true. At flush the file is gone, so the name is removed and
                // no event fires.
                _pendingFiles[name] = notify || (_pendingFiles.TryGetValue(name, out var alreadyNotifies) && alreadyNotifies);
                // Later events only update the pending set, and the one queued flush picks them
                // all up.
                if (_pendingUpdate != null)
                {
                    return;
                }

                _pendingUpdate = dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
                {
                    KeyValuePair<string, bool>[] changes;

                    // Runs later on the dispatcher thread. Resetting _pendingUpdate first lets new
                    // events queue a fresh flush.
                    lock (_pendingLock)
                    {
                        _pendingUpdate = null;
                        // If the watcher was swapped since this flush was queued, the pending
                        // names belong to another folder and are discarded.
                        if (!ReferenceEquals(source, _watcher))
                        {
                            _pendingFiles.Clear();
                            return;
                        }

                        changes = _pendingFiles.ToArray();
                        _pendingFiles.Clear();
                    }

                    // Runs outside the lock, so event handlers cannot hold up the watcher threads.
                    // Each name's final state comes from File.Exists at this moment, not from the
                    // event type.
                    foreach (var change in changes)
                    {
                        var filePath = Path.Combine(DirectoryPath, change.Key);

                        if (File.Exists(filePath))
                        {
                            if (!Files.Contains(change.Key))
                            {
                                Files.Add(change.Key);
                            }

                            // Only names with a Created, Changed or rename-target event raise
                            // FileAddedOrChanged. Deletions never do.
                            if (change.Value)
                            {
                                NotifyFileAddedOrChanged(filePath);
                            }
                        }
                        else
                        {
                            Files.Remove(change.Key);
                        }
                    }
                });
            }
        }

        private void NotifyFileAddedOrChanged(string filePath)
        {
            FileAddedOrChanged?.Invoke(this, new AssetFileChangedEventArgs(FileCategory, filePath));
        }

        private static bool IsTemporaryFile(string fileName)
        {
            return fileName.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Copies each chosen file into the category folder, overwriting one of the same name, and
        /// returns the names that copied. A failing file is logged and shown, and the others still
        /// copy. The list update and the notification come later from the watcher.
        /// </summary>
        public IEnumerable<string> ImportFiles()
        {
            List<string> filenames = new List<string>();
            
            OpenFileDialog openFileDialog = new OpenFileDialog
            {
                Multiselect = true
            };

            if (openFileDialog.ShowDialog() == true)
            {
                foreach (string filePath in openFileDialog.FileNames)
                {
                    try
                    {
                        string filename = Path.GetFileName(filePath);
                        string targetPath = Path.Combine(DirectoryPath, filename);
                        File.Copy(filePath, targetPath, true);
                        filenames.Add(filename);
                    }
                    catch(Exception ex)
                    {
                        string message = $"Error copying the file. File: {filePath}, Error: {ex.Message}";
                        TraceLog.Error($"Import File Exception. {message}");
                        RadMessageBox.Show(message, MessageBoxButton.OK, false);
                    }
                }
            }

            return filenames;
        }

        /// <summary>
        /// Names are relative to DirectoryPath, and missing files are skipped. The first failure is
        /// shown and ends the loop, so later names are not tried.
        /// </summary>
        public void DeleteFiles(IEnumerable<string> filenames)
        {
            foreach (string filename in filenames)
            {
                string filePath = Path.Combine(DirectoryPath, filename);

                try
                {
                    if (File.Exists(filePath))
                    {
                        // Resets attributes such as read-only first, because File.Delete fails on
                        // a read-only file.
                        File.SetAttributes(filePath, FileAttributes.Normal);
                        File.Delete(filePath);
                    }
                }
                catch (Exception ex)
                {
                    string message = $"Error deleting the file. File: {filename}, Error: {ex.Message}";
                    TraceLog.Error($"Delete File Exception. {message}");
                    RadMessageBox.Show(message, MessageBoxButton.OK, false);
                    return;
                }
            }
        }

        /// <summary>
        /// Runs Clear only the first time; later calls do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposedValue)
            {
                if (disposing)
                {
                    Clear();
                }
                _disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }

    /// <summary>
    /// Carries the category and full path of a reported file. MediaManager passes the same instance
    /// on.
    /// </summary>
    public sealed class AssetFileChangedEventArgs : EventArgs
    {
        public AssetFileChangedEventArgs(FileCategory fileCategory, string filePath)
        {
            FileCategory = fileCategory;
            FilePath = filePath;
        }

        public FileCategory FileCategory { get; }
        public string FilePath { get; }
    }
}
