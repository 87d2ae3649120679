/*
 * Code-behind for the room settings tabs: it turns button clicks, double-clicks and focus changes
 * into calls on shared singletons (RoomDirector, ConnectionService, MediaManager,
 * CloudConnectionState, LicenseService) and adds little logic of its own. The video, image, sound
 * and light-pattern lists hold plain file-name strings relative to a MediaManager directory, while
 * the DMX and Modbus lists hold the template objects from RoomDirector's item collections. Editing
 * always goes through a modal dialog owned by the main window. New items are added to a
 * collection, and light patterns are saved to disk, only when that dialog returns true. Deletes
 * check selection first, then built-in status and, for Modbus, use by devices.
 */
using Microsoft.Win32;
using Calvavio.ErcBasics.LightEffects;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcDesigner.CoreConnection;
using Calvavio.ErcDesigner.DataModels;
using Calvavio.ErcDesigner.EditorDialogs;
using Calvavio.ErcDesigner.Helpers;
using Calvavio.ErcDesigner.Services;
using Calvavio.ErcDesigner.Services.Cloud;
using Calvavio.ErcDesigner.ViewModels;
using Serilog;
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Telerik.Windows.Controls;

namespace Calvavio.ErcDesigner;

public partial class RoomSettingsViewer : UserControl
{
    public RoomSettingsViewer()
    {
        InitializeComponent();
        // The three text boxes exist only after InitializeComponent has run, so Attach must come
        // after it.
        NumericTextInput.Attach(gameDurationTextBox, teamCountMinimumTextBox, teamCountMaximumTextBox);
    }

    private void DiscoverAdvancedFeaturesButton_Click(object sender, RoutedEventArgs e)
    {
        // Opens the shared preferences dialog with the advanced-features flag set, modal over the
        // main window.
        var dialog = new EditPreferences(RoomDirector.Instance.Preferences, openAdvancedFeatures: true)
        {
            Owner = Application.Current.MainWindow
        };
        dialog.ShowDialog();
    }

    private void TeamCountRange_LostFocus(object sender, RoutedEventArgs e)
    {
        // Both team-count boxes share this handler, and the binding identifies which one lost
        // focus; a box with no resolved RoomSettingsViewModel source is ignored.
        var binding = ((TextBox)sender).GetBindingExpression(TextBox.TextProperty);
        if (binding?.ResolvedSource is RoomSettingsViewModel viewModel)
        {
            // Pushes the typed text into the view model first, so the normalization below sees the
            // new value rather than depending on when the binding would update on its own.
            binding.UpdateSource();
            // The minimum box resolves to TeamCountMinimum and passes true; the maximum box
            // resolves to TeamCountMaximum and passes false, so the view model knows which end was
            // just edited.
            viewModel.NormalizeTeamCountRange(minimumEdited: binding.ResolvedSourcePropertyName == nameof(RoomSettingsViewModel.TeamCountMinimum));
        }
    }

    private async void BtnSave_Click(object sender, RoutedEventArgs e)
    {
        // These room and connection handlers add no prompts or checks of their own; everything
        // happens inside the awaited service call.
        await RoomDirector.Instance.SaveRoomAsync(false, true);
    }

    private async void BtnClose_Click(object sender, RoutedEventArgs e)
    {
        await RoomDirector.Instance.SaveAndCloseRoomAsync();
    }

    private async void BtnDuplicate_Click(object sender, RoutedEventArgs e)
    {
        await RoomDirector.Instance.DuplicateRoomAsync();
    }

    private async void BtnDelete_Click(object sender, RoutedEventArgs e)
    {
        await RoomDirector.Instance.DeleteRoomAsync();
    }

    private async void BtnConnect_Click(object sender, RoutedEventArgs e)
    {
        await ConnectionService.Instance.ConnectAsync();
    }

    private async void BtnDisconnect_Click(object sender, RoutedEventArgs e)
    {
        await ConnectionService.Instance.StopAndDisconnectAsync();
    }

    private void BtnImportVideo_Click(object sender, RoutedEventArgs e)
    {
        MediaManager.Instance.VideoDirectory.ImportFiles();
    }

    private void BtnDeleteVideo_Click(object sender, RoutedEventArgs e)
    {
        // The media lists allow extended selection, so delete sends every selected file name,
        // while export below uses only the single SelectedItem; Cast<string> relies on the list
        // items being file-name strings.
        MediaManager.Instance.VideoDirectory.DeleteFiles(videoListBox.SelectedItems.Cast<string>());
    }

    private void BtnExportVideo_Click(object sender, RoutedEventArgs e)
    {
        ExportSelectedAsset(MediaManager.Instance.VideoDirectory, videoListBox);
    }

    private void BtnImportAudio_Click(object sender, RoutedEventArgs e)
    {
        MediaManager.Instance.AudioDirectory.ImportFiles();
    }

    private void BtnDeleteAudio_Click(object sender, RoutedEventArgs e)
    {
        MediaManager.Instance.AudioDirectory.DeleteFiles(audioListBox.SelectedItems.Cast<string>());
    }

    private void BtnExportAudio_Click(object sender, RoutedEventArgs e)
    {
        ExportSelectedAsset(MediaManager.Instance.AudioDirectory, audioListBox);
    }

    private void BtnImportImage_Click(object sender, RoutedEventArgs e)
    {
        MediaManager.Instance.ImageDirectory.ImportFiles();
    }

    private void BtnDeleteImage_Click(object sender, RoutedEventArgs e)
    {
        MediaManager.Instance.ImageDirectory.DeleteFiles(imageListBox.SelectedItems.Cast<string>());
    }

    private void BtnExportImage_Click(object sender, RoutedEventArgs e)
    {
        ExportSelectedAsset(MediaManager.Instance.ImageDirectory, imageListBox);
    }

    private void BtnNewLightEffect_Click(object sender, RoutedEventArgs e)
    {
        // A null file name marks a brand-new pattern, and it reaches LightEffectFileService.Save
        // unchanged after the dialog is confirmed.
        ShowLightEffectDialog(null, new LightEffectDefinition());
    }

    private void BtnEditLightEffect_Click(object sender, RoutedEventArgs e)
    {
        EditSelectedLightEffect();
    }

    private void LightEffectsListBox_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Double-click opens the editor only while asset editing is enabled on RoomDirector.
        if (RoomDirector.Instance.AssetEditEnabled)
        {
            EditSelectedLightEffect();
        }
    }

    private void BtnImportLightEffect_Click(object sender, RoutedEventArgs e)
    {
        var openFileDialog = new OpenFileDialog
        {
            Filter = "Calvavio Light Pattern (*.rxeffect)|*.rxeffect",
            DefaultExt = ".rxeffect",
            Multiselect = true
        };
        // Cancelling the picker imports nothing; with Multiselect each chosen file is then handled
        // on its own.
        if (openFileDialog.ShowDialog() != true)
        {
            return;
        }

        var directoryPath = MediaManager.Instance.LightEffectDirectory.DirectoryPath;
        // Makes sure the pattern folder exists before any copy; it does nothing if the folder is
        // already there.
        Directory.CreateDirectory(directoryPath);
        foreach (var path in openFileDialog.FileNames)
        {
            try
            {
                // A file that fails validation throws here, so it is reported by the catch below
                // and never copied.
                LightEffectFileService.ValidateImport(path);
                // The copy keeps the source file name, so importing a file with an existing name
                // targets the existing pattern.
                var destination = Path.Combine(directoryPath, Path.GetFileName(path));
                // Full paths are compared case-insensitively, so picking a file that already sits
                // in the pattern folder is skipped rather than copied onto itself.
                if (string.Equals(Path.GetFullPath(path), Path.GetFullPath(destination), StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // The prompt appears only when the destination exists; answering No keeps the
                // existing file and moves to the next one.
                if (File.Exists(destination) && RadMessageBox.Show($"A Light Pattern named '{Path.GetFileName(path)}' already exists. Replace it?", MessageBoxButton.YesNo) != MessageBoxResult.Yes)
                {
                    continue;
                }

                // Overwriting is allowed because the target is either absent or the user has just
                // agreed to replace it.
                File.Copy(path, destination, true);
            }
            catch (Exception ex)
            {
                // One failing file shows its own message, and the loop continues with the
                // remaining files.
                RadMessageBox.Show($"Could not import '{Path.GetFileName(path)}'. Error: {ex.Message}");
            }
        }
    }

    private void BtnExportLightEffect_Click(object sender, RoutedEventArgs e)
    {
        ExportSelectedAsset(MediaManager.Instance.LightEffectDirectory, lightEffectsListBox, "Calvavio Light Pattern (*.rxeffect)|*.rxeffect");
    }

    private void BtnDeleteLightEffect_Click(object sender, RoutedEventArgs e)
    {
        if (lightEffectsListBox.SelectedItem is not string fileName)
        {
            RadMessageBox.Show("Select a Light Pattern first.");
            return;
        }

        // The prompt shows the pattern name taken from the file, and nothing is deleted unless the
        // user answers Yes.
        if (RadMessageBox.Show($"Delete Light Pattern '{LightEffectFileService.GetEffectName(fileName)}'?", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
        {
            MediaManager.Instance.LightEffectDirectory.DeleteFiles([fileName]);
        }
    }

    private void EditSelectedLightEffect()
    {
        if (lightEffectsListBox.SelectedItem is not string fileName)
        {
            RadMessageBox.Show("Select a Light Pattern first.");
            return;
        }

        try
        {
            var directoryPath = MediaManager.Instance.LightEffectDirectory.DirectoryPath;
            // Reads the current pattern from disk on every edit, so the dialog starts from the
            // saved state; a load failure is reported and no dialog opens.
            var definition = LightEffectFileService.Load(Path.Combine(directoryPath, fileName));
            ShowLightEffectDialog(fileName, definition);
        }
        catch (Exception ex)
        {
            RadMessageBox.Show($"Could not open Light Pattern '{fileName}'. Error: {ex.Message}");
        }
    }

    private void ShowLightEffectDialog(string fileName, LightEffectDefinition definition)
    {
        // The view model holds all edits; the definition passed in is the starting point and is
        // rebuilt later by CreateDefinition.
        var editViewModel = new EditLightEffectViewModel(fileName, definition);
        var dialog = new EditLightEffectDialog(editViewModel)
        {
            Owner = Application.Current.MainWindow
        };
        // Cancel or close leaves the disk untouched.
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        try
        {
            // Save receives the folder, the original file name (null for a new pattern), the name
            // typed in the dialog and the rebuilt definition, and returns the file name it used.
            var savedFileName = LightEffectFileService.Save(
                MediaManager.Instance.LightEffectDirectory.DirectoryPath,
                fileName,
                editViewModel.Name,
                editViewModel.CreateDefinition());
            // Selects the entry under the name Save returned, so a new or renamed pattern becomes
            // the current selection.
            lightEffectsListBox.SelectedItem = savedFileName;
        }
        catch (Exception ex)
        {
            RadMessageBox.Show($"Could not save the Light Pattern. Error: {ex.Message}");
        }
    }

    /// <summary>
    /// Shared by the video, image, sound and light-pattern tabs; only the single selected file is
    /// exported, and the filter defaults to all files.
    /// </summary>
    private static void ExportSelectedAsset(DirectoryHandler directory, RadListBox listBox,
        string filter = "All files (*.*)|*.*")
    {
        if (listBox.SelectedItem is not string fileName)
        {
            RadMessageBox.Show("Select a file first.");
            return;
        }

        // The save dialog starts with the asset's own file name, and AddExtension lets the
        // filter's extension be appended when the user types a name without one.
        var saveFileDialog = new SaveFileDialog
        {
            Filter = filter,
            FileName = fileName,
            AddExtension = true
        };
        if (saveFileDialog.ShowDialog() != true)
        {
            return;
        }

        try
        {
            var source = Path.GetFullPath(Path.Combine(directory.DirectoryPath, fileName));
            var destination = Path.GetFullPath(saveFileDialog.FileName);
            // Choosing the asset's own location as the target is skipped, so the source is never
            // copied onto itself; any other target is overwritten.
            if (!string.Equals(source, destination, StringComparison.OrdinalIgnoreCase))
            {
                File.Copy(source, destination, true);
            }
        }
        catch (Exception ex)
        {
            RadMessageBox.Show($"Could not export '{fileName}'. Error: {ex.Message}");
        }
    }

    // "+" — add a new empty DMX personality
    private void BtnNewDmxPersonality_Click(object sender, RoutedEventArgs e)
    {
        var collection = RoomDirector.Instance.DmxPersonalityViewModel.ItemCollection;
        // Starts with an empty Name and a placeholder title, and IsBuiltIn false so it can be
        // deleted later.
        var personality = new DmxPersonality
        {
            Name = string.Empty,
            Title = "DMX Template",
            DmxChannels = [],
            DmxParts = [],
            IsBuiltIn = false
        };
        // Only a confirmed dialog adds the personality and selects it; cancelling leaves no trace
        // in the collection.
        if (EditPersonality(personality, isNew: true))
        {
            collection.Add(personality);
            dmxListBox.SelectedItem = personality;
        }
    }

    // "Edit" or double-click — open edit dialog for selected personality
    private void BtnEditDmxPersonality_Click(object sender, RoutedEventArgs e)
    {
        if (dmxListBox.SelectedItem is DmxPersonality personality)
        {
            EditPersonality(personality);
        }
    }

    /// <summary>
    /// Returns true only when the dialog closed with DialogResult true; cancelling or closing the
    /// window gives false.
    /// </summary>
    private static bool EditPersonality(DmxPersonality personality, bool isNew = false)
    {
        var viewModel = new EditDmxPersonalityViewModel(personality, isNew);
        var dialog = new EditDmxPersonalityDialog(viewModel)
        {
            Owner = Application.Current.MainWindow
        };
        dialog.ShowDialog();
        return dialog.DialogResult == true;
    }

    // "Delete" — remove a custom personality from the list; built-ins cannot be deleted
    private void BtnDeleteDmxPersonality_Click(object sender, RoutedEventArgs e)
    {
        // With nothing selected, delete does nothing and shows no message.
        if (dmxListBox.SelectedItem is not DmxPersonality personality)
        {
            return;
        }

        // Built-in templates are refused before anything is removed.
        if (personality.IsBuiltIn)
        {
            RadMessageBox.Show("This is a built-in DMX template. You cannot delete it.");
            return;
        }

        RoomDirector.Instance.DmxPersonalityViewModel.ItemCollection.Remove(personality);
    }

    private void DmxListBox_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (dmxListBox.SelectedItem is DmxPersonality personality)
        {
            EditPersonality(personality);
        }
    }

    // ===================================================================
    // ModbusProfile CRUD
    // ===================================================================

    private void BtnNewModbusProfile_Click(object sender, RoutedEventArgs e)
    {
        // New profiles default to zero-based addressing, BE byte order, HighFirst word order and
        // no channels, and are added and selected only if the dialog is confirmed.
        var profile = new ModbusProfile
        {
            Name = string.Empty,
            Title = "Modbus Device Profile",
            IsBuiltIn = false,
            AddressBase = ModbusAddressBase.ZeroBased,
            DefaultByteOrder = ModbusByteOrder.BigEndian,
            DefaultWordOrder = ModbusWordOrder.HighWordFirst,
            Channels = []
        };
        if (EditModbusProfile(profile, isNew: true))
        {
            RoomDirector.Instance.ModbusProfileViewModel.ItemCollection.Add(profile);
            modbusProfileListBox.SelectedItem = profile;
        }
    }

    private void BtnEditModbusProfile_Click(object sender, RoutedEventArgs e)
    {
        if (modbusProfileListBox.SelectedItem is ModbusProfile profile)
        {
            EditModbusProfile(profile, isNew: false);
        }
    }

    private bool EditModbusProfile(ModbusProfile profile, bool isNew)
    {
        // Unlike the DMX path, a confirmed edit also refreshes the list, and the result is
        // returned so the caller can decide whether to add a new profile.
        var viewModel = new EditModbusProfileViewModel(profile, isNew);
        var dialog = new EditModbusProfileDialog(viewModel)
        {
            Owner = Application.Current.MainWindow
        };
        var ok = dialog.ShowDialog() == true;
        if (ok)
        {
            // Refresh the list view so edits to an existing profile show
            // immediately; per-property edits raise no collection change.
            modbusProfileListBox.Items.Refresh();
        }
        return ok;
    }

    private void BtnDeleteModbusProfile_Click(object sender, RoutedEventArgs e)
    {
        // Guards run in order: selection, then built-in status, then use by devices; only when all
        // pass is the profile removed.
        if (modbusProfileListBox.SelectedItem is not ModbusProfile profile)
        {
            return;
        }
        if (profile.IsBuiltIn)
        {
            RadMessageBox.Show("This is a built-in Modbus profile. You can't delete it.");
            return;
        }
        // In-use check: any device currently bound to this profile blocks delete.
        var inUse = RoomDirector.Instance.DeviceViewModel.ItemCollection
            .SelectMany(device => device.ModbusDeviceList)
            .Any(device => device.ProfileName == profile.Name);
        if (inUse)
        {
            RadMessageBox.Show("This Modbus profile is in use by a device. You can't delete it.");
            return;
        }
        RoomDirector.Instance.ModbusProfileViewModel.ItemCollection.Remove(profile);
    }

    private void ModbusProfileListBox_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (modbusProfileListBox.SelectedItem is ModbusProfile profile)
        {
            EditModbusProfile(profile, isNew: false);
        }
    }

    // ===================================================================
    // History
    // ===================================================================
    private async void BtnHistory_Click(object sender, RoutedEventArgs e)
    {
        var viewModel = new HistoryViewModel();
        // The version files are loaded before the dialog is shown, so the dialog opens with the
        // list already filled.
        viewModel.LoadFiles();
        var dialog = new HistoryDialog(viewModel) { Owner = Application.Current.MainWindow };
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        // Restoring needs two confirmations: the dialog's OK and this Yes. Any other answer leaves
        // the current room untouched.
        var msgResult = RadMessageBox.Show(
            "Are you sure you want to restore? Any unsaved changes to the current configuration will be lost.",
            MessageBoxButton.YesNo);

        if (msgResult == MessageBoxResult.Yes)
        {
            // The ! relies on HistoryDialog returning true only when a version is selected.
            await RoomDirector.Instance.RestoreRoomVersionAsync(viewModel.SelectedItem!.FilePath);
        }
    }

    private async void RenameRoom_Click(object sender, RoutedEventArgs e)
    {
        await RoomDirector.Instance.RenameRoomAsync();
    }

    private void OpenCloudPortal_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            CloudLoginService.OpenCloudPortal();
        }
        catch (Exception exception)
        {
            // A failure to open the portal is logged as a warning and reported to the user; it is
            // not rethrown.
            Log.Warning(exception, "Cloud portal could not be opened.");
            RadMessageBox.Show("Calvavio Cloud could not be opened in your browser.");
        }
    }

    private async void CloudSignInButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var result = await CloudConnectionState.Instance.SignInAsync();
            // A cancelled pairing is the user's own choice, so it gets no message; any other error
            // code is turned into readable text by LinkErrorText.
            if (!result.Success && result.Error != "PAIRING_CANCELLED")
            {
                RadMessageBox.Show(CloudLoginService.LinkErrorText(result.Error));
            }
        }
        catch (Exception exception)
        {
            // Exceptions, unlike failed results, are logged and shown as a generic connection
            // message.
            Log.Warning(exception, "Could not link the server to Cloud from server settings");
            RadMessageBox.Show("The server could not be linked to Calvavio Cloud. Check your internet connection and try again.");
        }
    }

    private void BtnLicenseInfo_Click(object sender, RoutedEventArgs e)
    {
        new LicenseInfoDialog { Owner = Application.Current.MainWindow }.ShowDialog();
    }

    private async void BtnRenewCertificate_Click(object sender, RoutedEventArgs e)
    {
        // The progress indicator is set before the first await, so it is visible while the Cloud
        // check runs.
        RoomDirector.Instance.Progress.Subject = "Checking Cloud license...";
        RoomDirector.Instance.Progress.Active = true;
        RoomDirector.Instance.Progress.Value = 20;
        try
        {
            // The online refresh comes first, then the local license info and the Cloud connection
            // state are reloaded. The two reloads run even when the status carries an error, so
            // the UI reflects the latest check either way.
            var status = await new CloudLoginService().RefreshOnlineLicenseAsync();
            await LicenseService.Instance.UpdateLicenseInfoAsync();
            await CloudConnectionState.Instance.RefreshAsync();

            if (!string.IsNullOrWhiteSpace(status.Error))
            {
                RadMessageBox.Show("The Cloud license could not be checked. Connect this server to Calvavio Cloud and try again.");
                return;
            }

            // With no error, LicenseActive decides which message appears: false asks for a license
            // to be assigned in Cloud, true confirms the installed certificate.
            if (!LicenseService.Instance.LicenseModel.LicenseActive)
            {
                RadMessageBox.Show($"Cloud was checked. Assign an active license to this server in Calvavio Cloud, then check again.");
            }
            else
            {
                RadMessageBox.Show("A valid Cloud license certificate is now installed on this server.");
            }
        }
        finally
        {
            // The finally block resets progress on every path, including the early return after an
            // error. For example, an error status shows its message, then Value becomes 100 and
            // Active false.
            RoomDirector.Instance.Progress.Value = 100;
            RoomDirector.Instance.Progress.Active = false;
        }
    }
}
