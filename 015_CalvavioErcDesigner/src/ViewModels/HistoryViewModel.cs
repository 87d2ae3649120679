/*
 * Builds the list of room configuration files a user can restore from: save points from the room's
 * history directory, followed by recovery candidates from ProjectStorageService. LoadFiles fills
 * Files, and SelectedItem tracks the chosen entry for binding.
 */
using Calvavio.ErcBasics;
using Calvavio.ErcDesigner.DataModels;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Calvavio.ErcDesigner.ViewModels
{
    public class HistoryViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;
        protected void NotifyPropertyChanged([CallerMemberName] string propertyName = "") =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        public ObservableCollection<HistoryModel> Files { get; private set; } = [];

        public HistoryViewModel()
        { }

        private HistoryModel? _selectedItem;
        public HistoryModel? SelectedItem
        {
            get { return _selectedItem; }
            set
            {
                if (value != _selectedItem)
                {
                    _selectedItem = value;
                    NotifyPropertyChanged(nameof(SelectedItem));
                }
            }
        }

        /// <summary>
        /// Appends entries to Files and does nothing when no room is open; nothing here clears the
        /// list first.
        /// </summary>
        public void LoadFiles()
        {
            if (RoomDirector.Instance.CurrentRoom is null) return;

            var path = Path.Combine(RoomDirector.Instance.CurrentRoom.RoomPath, Calvavio.ErcBasics.BasicInfo.HistoryDir);
            LoadFilesFromDirectory(path, "Save Point");
            foreach (var candidate in new Calvavio.ErcDesigner.Services.ProjectStorageService(null)
                .RecoveryCandidates(RoomDirector.Instance.CurrentRoom.RoomPath))
            {
                // Recovery entries are named by last write time in the current culture's short
                // date and time format.
                Files.Add(new HistoryModel
                {
                    Name = $"Recovery point {File.GetLastWriteTime(candidate):g}",
                    FilePath = candidate
                });
            }
        }

        private void LoadFilesFromDirectory(string directoryPath, string prefix)
        {
            var dirInfo = new DirectoryInfo(directoryPath);
            // A missing directory yields no save points rather than an exception.
            if (!dirInfo.Exists) return;

            // Newest files come first, and only names starting with RoomConfiguration, ignoring
            // case, are listed.
            var roomFiles = dirInfo.GetFiles().OrderByDescending(f => f.LastWriteTime)
                                              .Where(f => f.Name.StartsWith("RoomConfiguration", StringComparison.OrdinalIgnoreCase));
            foreach (var file in roomFiles)
            {
                // The label uses DateTime's default string form, unlike the short format used for
                // recovery entries.
                var displayName = $"{prefix} {file.LastWriteTime}";
                Files.Add(new HistoryModel { Name = displayName, FilePath = file.FullName });
            }
        }
    }
}
