/*
 * Routes the room-settings panel's clicks, typing and pasting to shared singletons: RoomDirector
 * for the room, its settings and its collections, MediaManager for the media and light-pattern
 * folders, and ConnectionService and the cloud and licence services for the server. The panel
 * holds no state of its own beyond a shared digit pattern, and every handler reads the selection
 * of a named list box and acts through those singletons. Media files and light patterns are files
 * that are copied, saved or deleted on disk. DMX templates and Modbus profiles are objects that
 * join their collection only after a modal editor returns true. Each editor and the history dialog
 * is owned by the main window and blocks until it is closed.
 */
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using Microsoft.Win32;
using Calvavio.ErcBasics.LightEffects;
using Calvavio.ErcDesigner.CoreConnection;
using Calvavio.ErcDesigner.DataModels;
using Calvavio.ErcDesigner.EditorDialogs;
using Calvavio.ErcDesigner.Helpers;
using Calvavio.ErcDesigner.Services;
using Calvavio.ErcDesigner.Services.Cloud;
using Calvavio.ErcDesigner.ViewModels;
using Calvavio.Logging;
using Serilog;

namespace Calvavio.ErcDesigner;

/// <summary>
///     Interaction logic for RoomSettingsViewer.xaml
/// </summary>
public partial class RoomSettingsViewer : UserControl
{
    /// <summary>
    /// Matches one or more ASCII digits and nothing else, so an empty string, a minus sign or a
    /// decimal point fails. The typing and pasting filters below both use it.
    /// </summary>
    private static readonly Regex _numericRegex = new("^[0-9]+$"); // Only numbers are allowed

    public RoomSettingsViewer() { InitializeComponent(); }

    /// <summary>
    /// Opens the full preferences dialog.
    /// </summary>
    private void DiscoverAdvancedFeaturesButton_Click(object sender, RoutedEventArgs e)
    {
        // Edits the shared RoomDirector preferences with hideRoomFields set to true. Owning the
        // dialog by the main window keeps it modal over the whole application while ShowDialog
        // blocks.
        var dialog = new EditPreferences(RoomDirector.Instance.Preferences, hideRoomFields: true)
        {
            Owner = Application.Current.MainWindow
        };
        dialog.ShowDialog();
    }

    /// <summary>
    /// Setting Handled rejects the typed text, so each keystroke is checked on its own: "7" passes,
    /// while "-" or "a" is dropped. Pasting does not raise this event, so the Pasting handler below
    /// repeats the check.
    /// </summary>
    private void NumericOnly_PreviewTextInput(object sender, TextCompositionEventArgs e)
        => e.Handled = !_numericRegex.IsMatch(e.Text);

    /// <summary>
    /// Commits a team-count box when it loses focus and asks the view model to reconcile the
    /// minimum and maximum values.
    /// </summary>
    private void TeamCountRange_LostFocus(object sender, RoutedEventArgs e)
    {
        var textBox = (TextBox)sender;
        var binding = textBox.GetBindingExpression(TextBox.TextProperty);
        // Both team-count boxes bind straight to the view model. When the binding is missing or
        // resolves to another source, nothing is pushed or normalised.
        if (binding?.ResolvedSource is not RoomSettingsViewModel viewModel)
            return;

        // Pushes the text into the view model explicitly, so the normalising call that follows
        // reads the value just typed.
        binding.UpdateSource();
        // The flag tells the view model which end was edited: true when the box bound to
        // TeamCountMinimum lost focus, and false for TeamCountMaximum.
        viewModel.NormalizeTeamCountRange(binding.ResolvedSourcePropertyName == nameof(RoomSettingsViewModel.TeamCountMinimum));
    }

    /// <summary>
    /// Mirrors the typing filter for clipboard pastes: anything that is not text is refused
    /// outright.
    /// </summary>
    private void NumericOnly_Pasting(object sender, DataObjectPastingEventArgs e)
    {
        if (!e.DataObject.GetDataPresent(typeof(string)))
        {
            e.CancelCommand();
            return;
        }

        var pastedText = (string?)e.DataObject.GetData(typeof(string));
        // The whole pasted string must be digits, so "123" is accepted, while "12 3" or an empty
        // string is cancelled.
        if (!_numericRegex.IsMatch(pastedText))
            e.CancelCommand();
    }

    #region RoomEditPanel

    /// <summary>
    /// These click handlers are async void because event handlers return void. An exception from
    /// the awaited call is not caught here and surfaces on the UI dispatcher.
    /// </summary>
    private async void BtnSave_Click(object sender, RoutedEventArgs e)
        => await RoomDirector.Instance.SaveRoomAsync(false, true);

    private async void BtnClose_Click(object sender, RoutedEventArgs e)
        => await RoomDirector.Instance.SaveAndCloseRoomAsync();

    private async void BtnDuplicate_Click(object sender, RoutedEventArgs e)
        => await RoomDirector.Instance.DuplicateRoomAsync();

    private async void BtnDelete_Click(object sender, RoutedEventArgs e)
        => await RoomDirector.Instance.DeleteRoomAsync();

    #endregion

    #region ServerSettings

    private async void BtnConnect_Click(object sender, RoutedEventArgs e)
        => await ConnectionService.Instance.ConnectAsync();

    private async void BtnDisconnect_Click(object sender, RoutedEventArgs e)
        => await ConnectionService.Instance.StopAndDisconnectAsync();

    #endregion

    #region MediaLibrary

    /// <summary>
    /// Import and delete go straight to the directory handler. Delete passes every selected file
    /// name, and an empty selection passes an empty sequence.
    /// </summary>
    private void BtnImportVideo_Click(object sender, RoutedEventArgs e)
        => MediaManager.Instance.VideoDirectory.ImportFiles();

    private void BtnDeleteVideo_Click(object sender, RoutedEventArgs e)
        => MediaManager.Instance.VideoDirectory.DeleteFiles(videoListBox.SelectedItems.Cast<string>());

    /// <summary>
    /// Export works on a single selected file only, through ExportSelectedAsset.
    /// </summary>
    private void BtnExportVideo_Click(object sender, RoutedEventArgs e)
        => ExportSelectedAsset(MediaManager.Instance.VideoDirectory, videoListBox);

    private void BtnImportAudio_Click(object sender, RoutedEventArgs e)
        => MediaManager.Instance.AudioDirectory.ImportFiles();

    private void BtnDeleteAudio_Click(object sender, RoutedEventArgs e) 
        => MediaManager.Instance.AudioDirectory.DeleteFiles(audioListBox.SelectedItems.Cast<string>());

    private void BtnExportAudio_Click(object sender, RoutedEventArgs e)
        => ExportSelectedAsset(MediaManager.Instance.AudioDirectory, audioListBox);

    private void BtnImportImage_Click(object sender, RoutedEventArgs e)
        => MediaManager.Instance.ImageDirectory.ImportFiles();

    private void BtnDeleteImage_Click(object sender, RoutedEventArgs e)
        => MediaManager.Instance.ImageDirectory.DeleteFiles(imageListBox.SelectedItems.Cast<string>());

    private void BtnExportImage_Click(object sender, RoutedEventArgs e)
        => ExportSelectedAsset(MediaManager.Instance.ImageDirectory, imageListBox);

    /// <summary>
    /// A null file name marks a pattern that has never been saved; ShowLightEffectDialog passes
    /// that null on to Save.
    /// </summary>
    private void BtnNewLightEffect_Click(object sender, RoutedEventArgs e)
        => ShowLightEffectDialog(null, new LightEffectDefinition());

    private void BtnEditLightEffect_Click(object sender, RoutedEventArgs e)
        => EditSelectedLightEffect();

    /// <summary>
    /// Double-click editing follows RoomDirector.AssetEditEnabled, while the Edit button calls the
    /// same method without that check.
    /// </summary>
    private void LightEffectsListBox_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (RoomDirector.Instance.AssetEditEnabled)
            EditSelectedLightEffect();
    }

    /// <summary>
    /// Imports several pattern files into the light-pattern folder one at a time, so a failure or a
    /// declined replacement affects only that file.
    /// </summary>
    private void BtnImportLightEffect_Click(object sender, RoutedEventArgs e)
    {
        var openFileDialog = new OpenFileDialog()
        {
            Filter = "Calvavio Light Pattern (*.rxeffect)|*.rxeffect",
            DefaultExt = ".rxeffect",
            Multiselect = true
        };

        if (!openFileDialog.ShowDialog().GetValueOrDefault())
            return;

        var targetDirectory = MediaManager.Instance.LightEffectDirectory.DirectoryPath;
        // Creates the folder if it is absent and leaves an existing folder as it is.
        Directory.CreateDirectory(targetDirectory);

        foreach (var sourcePath in openFileDialog.FileNames)
        {
            try
            {
                // Validation runs first and throws on a bad file. The catch below then shows the
                // file's name, and the loop moves on to the next file.
                LightEffectFileService.ValidateImport(sourcePath);
                var targetPath = Path.Combine(targetDirectory, Path.GetFileName(sourcePath));

                // A file picked from inside the target folder resolves to the same full path,
                // compared case-insensitively, and is skipped rather than copied onto itself.
                if (string.Equals(Path.GetFullPath(sourcePath), Path.GetFullPath(targetPath), StringComparison.OrdinalIgnoreCase))
                    continue;

                // An existing file of the same name is replaced only after an explicit Yes; any
                // other answer keeps the old file.
                if (File.Exists(targetPath)
                    && RadMessageBox.Show($"A Light Pattern named '{Path.GetFileName(sourcePath)}' already exists. Replace it?", MessageBoxButton.YesNo, false) != MessageBoxResult.Yes)
                    continue;

                // overwrite must be true because a confirmed replacement targets a file that
                // already exists.
                File.Copy(sourcePath, targetPath, overwrite: true);
            }
            catch (Exception ex)
            {
                RadMessageBox.Show($"Could not import '{Path.GetFileName(sourcePath)}'. Error: {ex.Message}");
            }
        }
    }

    private void BtnExportLightEffect_Click(object sender, RoutedEventArgs e)
        => ExportSelectedAsset(MediaManager.Instance.LightEffectDirectory, lightEffectsListBox, "Calvavio Light Pattern (*.rxeffect)|*.rxeffect");

    /// <summary>
    /// Deletes one selected pattern after a confirmation that shows the pattern name from
    /// LightEffectFileService rather than the raw file name.
    /// </summary>
    private void BtnDeleteLightEffect_Click(object sender, RoutedEventArgs e)
    {
        if (lightEffectsListBox.SelectedItem is not string fileName)
        {
            RadMessageBox.Show("Select a Light Pattern first.");
            return;
        }

        if (RadMessageBox.Show($"Delete Light Pattern '{LightEffectFileService.GetEffectName(fileName)}'?", MessageBoxButton.YesNo, false) == MessageBoxResult.Yes)
            MediaManager.Instance.LightEffectDirectory.DeleteFiles([fileName]);
    }

    /// <summary>
    /// Loads the selected pattern from its file in the light-pattern folder and opens it for
    /// editing. A load failure shows a message and no dialog.
    /// </summary>
    private void EditSelectedLightEffect()
    {
        if (lightEffectsListBox.SelectedItem is not string fileName)
        {
            RadMessageBox.Show("Select a Light Pattern first.");
            return;
        }

        try
        {
            var definition = LightEffectFileService.Load(Path.Combine(MediaManager.Instance.LightEffectDirectory.DirectoryPath, fileName));
            ShowLightEffectDialog(fileName, definition);
        }
        catch (Exception ex)
        {
            RadMessageBox.Show($"Could not open Light Pattern '{fileName}'. Error: {ex.Message}");
        }
    }

    /// <summary>
    /// Serves both new and existing patterns, with fileName null for a new one. Nothing is written
    /// unless the dialog returns true.
    /// </summary>
    private void ShowLightEffectDialog(string? fileName, LightEffectDefinition definition)
    {
        var viewModel = new EditLightEffectViewModel(fileName, definition);
        var dialog = new EditLightEffectDialog(viewModel)
        {
            Owner = Application.Current.MainWindow
        };

        if (!dialog.ShowDialog().GetValueOrDefault())
            return;

        try
        {
            // Save receives the folder, the previous file name (null when new), the editor's name
            // and a fresh definition built by the view model. The path it returns becomes the list
            // selection.
            var savedPath = LightEffectFileService.Save(
                MediaManager.Instance.LightEffectDirectory.DirectoryPath,
                fileName,
                viewModel.Name,
                viewModel.CreateDefinition());

            lightEffectsListBox.SelectedItem = savedPath;
        }
        catch (Exception ex)
        {
            RadMessageBox.Show($"Could not save the Light Pattern. Error: {ex.Message}");
        }
    }

    /// <summary>
    /// Copies one selected asset out of its folder to a location the user picks. The filter
    /// defaults to all files; light patterns pass their own filter.
    /// </summary>
    private static void ExportSelectedAsset(DirectoryHandler directory, Telerik.Windows.Controls.RadListBox listBox, string filter = "All files (*.*)|*.*")
    {
        if (listBox.SelectedItem is not string fileName)
        {
            RadMessageBox.Show("Select a file first.");
            return;
        }

        var dialog = new SaveFileDialog
        {
            Filter = filter,
            FileName = fileName,
            AddExtension = true
        };

        // A cancelled or closed dialog yields null, which GetValueOrDefault turns into false.
        if (!dialog.ShowDialog().GetValueOrDefault())
            return;

        try
        {
            var sourcePath = Path.GetFullPath(Path.Combine(directory.DirectoryPath, fileName));
            var destinationPath = Path.GetFullPath(dialog.FileName);

            // Exporting onto the asset's own file is skipped. Any other destination is
            // overwritten, since the save dialog has already asked about existing files.
            if (!string.Equals(sourcePath, destinationPath, StringComparison.OrdinalIgnoreCase))
                File.Copy(sourcePath, destinationPath, true);
        }
        catch (Exception ex)
        {
            RadMessageBox.Show($"Could not export '{fileName}'. Error: {ex.Message}");
        }
    }

    /// <summary>
    /// Clearing a hint default sets the file name on the shared RoomSettingsViewModel to null. The
    /// media file itself stays in the library.
    /// </summary>
    private void BtnClearHintVideo_Click(object sender, RoutedEventArgs e)
        => RoomDirector.Instance.RoomSettingsViewModel.VideoFileName = null;

    private void BtnClearHintImage_Click(object sender, RoutedEventArgs e)
        => RoomDirector.Instance.RoomSettingsViewModel.ImageFileName = null;

    private void BtnClearHintAudio_Click(object sender, RoutedEventArgs e)
        => RoomDirector.Instance.RoomSettingsViewModel.AudioFileName = null;

    #endregion

    #region DmxTemplates

    private void BtnNewDmxPersonality_Click(object sender, RoutedEventArgs e)
    {
        // A new template starts with an empty name, a placeholder title and empty channel and part
        // lists.
        var personalities = RoomDirector.Instance.DmxPersonalityViewModel.ItemCollection;

        var newPersonality = new DmxPersonality
        {
            Name = string.Empty,
            Title = "DMX Template",
            DmxChannels = [],
            DmxParts = [],
            IsBuiltIn = false,
        };

        // Only a confirmed dialog adds the template to the collection and selects it; after a
        // cancel the object is discarded.
        if (EditPersonality(newPersonality, isNew: true))
        {
            personalities.Add(newPersonality);
            dmxListBox.SelectedItem = newPersonality;
        }
    }

    private void BtnEditDmxPersonality_Click(object sender, RoutedEventArgs e)
    {
        if (dmxListBox.SelectedItem is not DmxPersonality personality)
            return;
        EditPersonality(personality);
    }

    /// <summary>
    /// Shows the DMX editor modally and reports whether it closed with a true DialogResult, with
    /// null counted as false. The edit callers ignore this result.
    /// </summary>
    private static bool EditPersonality(DmxPersonality personality, bool isNew = false)
    {
        var viewModel = new Calvavio.ErcDesigner.DataModels.EditDmxPersonalityViewModel(personality, isNew);
        var dialog = new EditDmxPersonalityDialog(viewModel)
        {
            Owner = Application.Current.MainWindow
        };
        dialog.ShowDialog();
        return dialog.DialogResult.GetValueOrDefault();
    }

    private void BtnDeleteDmxPersonality_Click(object sender, RoutedEventArgs e)
    {
        if (dmxListBox.SelectedItem is not DmxPersonality personality)
            return;

        // Built-in templates are refused. User templates are removed from the collection without a
        // further prompt.
        if (personality.IsBuiltIn)
        {
            RadMessageBox.Show("This is a built-in DMX template. You cannot delete it.");
            return;
        }
        RoomDirector.Instance.DmxPersonalityViewModel.ItemCollection.Remove(personality);
    }

    private void DmxListBox_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (dmxListBox.SelectedItem is not DmxPersonality personality)
            return;
        EditPersonality(personality);
    }
    #endregion

    #region ModbusProfiles

    /// <summary>
    /// A new profile defaults to zero-based addresses, high byte first and high word first. The
    /// editor can change these before the profile is added.
    /// </summary>
    private void BtnNewModbusProfile_Click(object sender, RoutedEventArgs e)
    {
        var profile = new ModbusProfile
        {
            Name = string.Empty,
            Title = "Modbus Device Profile",
            IsBuiltIn = false,
            AddressBase = Calvavio.ErcBasics.Types.ModbusAddressBase.Zero,
            DefaultByteOrder = Calvavio.ErcBasics.Types.ModbusByteOrder.HighByteFirst,
            DefaultWordOrder = Calvavio.ErcBasics.Types.ModbusWordOrder.HighWordFirst,
            Channels = [],
        };

        // As with DMX templates, the profile is added and selected only after the editor returns
        // true.
        if (EditModbusProfile(profile, isNew: true))
        {
            RoomDirector.Instance.ModbusProfileViewModel.ItemCollection.Add(profile);
            modbusProfileListBox.SelectedItem = profile;
        }
    }

    private void BtnEditModbusProfile_Click(object sender, RoutedEventArgs e)
    {
        if (modbusProfileListBox.SelectedItem is not ModbusProfile profile)
            return;
        EditModbusProfile(profile, isNew: false);
    }

    private bool EditModbusProfile(ModbusProfile profile, bool isNew)
    {
        var viewModel = new ViewModels.EditModbusProfileViewModel(profile, isNew);
        var dialog = new EditModbusProfileDialog(viewModel)
        {
            Owner = Application.Current.MainWindow
        };
        var ok = dialog.ShowDialog().GetValueOrDefault();
        if (ok)
            // The ListBox is bound to a CollectionView, which eventually caches
            // the item's name. Force a refresh so the list shows the new name.
            modbusProfileListBox.Items.Refresh();
        return ok;
    }

    private void BtnDeleteModbusProfile_Click(object sender, RoutedEventArgs e)
    {
        if (modbusProfileListBox.SelectedItem is not ModbusProfile profile)
            return;

        if (profile.IsBuiltIn)
        {
            RadMessageBox.Show("This is a built-in Modbus profile. You can't delete it.");
            return;
        }

        // Blocks deletion while any device lists a Modbus entry that names this profile. Names are
        // compared exactly: with a profile named "PowerMeter", an entry "PowerMeter" blocks
        // deletion, while "powermeter" does not.
        var isUsedByDevice = RoomDirector.Instance.DeviceViewModel.ItemCollection
            .SelectMany(d => d.ModbusDeviceList)
            .Any(d => d.ProfileName == profile.Name);

        if (isUsedByDevice)
        {
            RadMessageBox.Show("This Modbus profile is in use by a device. You can't delete it.");
            return;
        }

        // Removal affects the collection only, and no confirmation is asked.
        RoomDirector.Instance.ModbusProfileViewModel.ItemCollection.Remove(profile);
    }

    private void ModbusProfileListBox_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (modbusProfileListBox.SelectedItem is not ModbusProfile profile)
            return;
        EditModbusProfile(profile, isNew: false);
    }
    #endregion

    #region HistoryRestore

    private async void BtnHistory_Click(object sender, RoutedEventArgs e)
    {
        // History files are loaded before the dialog opens, so the dialog lists the saved versions
        // at once.
        var historyViewModel = new HistoryViewModel();
        historyViewModel.LoadFiles();

        var dialog = new HistoryDialog(historyViewModel) { Owner = Application.Current.MainWindow };
        
        // ShowDialog returns a nullable bool, so only an explicit true goes on to the confirmation
        // prompt; closing or cancelling does nothing.
        if (dialog.ShowDialog() == true)
        {
            var result = RadMessageBox.Show("Are you sure you want to restore? Any unsaved changes to the current configuration will be lost.", MessageBoxButton.YesNo, false);
            // The null-forgiving operator assumes an item is selected whenever the history dialog
            // returned true.
            if (result == MessageBoxResult.Yes)
                await RoomDirector.Instance.RestoreRoomVersionAsync(historyViewModel.SelectedItem!.FilePath);
        }
    }

    private async void RenameRoom_Click(object sender, RoutedEventArgs e)
        => await RoomDirector.Instance.RenameRoomAsync();

    private void OpenCloudPortal_Click(object sender, RoutedEventArgs e)
    {
        // A failure to open the portal is logged through Serilog as a warning and shown as a short
        // message instead of propagating.
        try
        {
            CloudLoginService.OpenCloudPortal();
        }
        catch (Exception error)
        {
            Log.Warning(error, "Cloud portal could not be opened.");
            RadMessageBox.Show("Calvavio Cloud could not be opened in your browser.");
        }
    }

    private async void CloudSignInButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var result = await CloudConnectionState.Instance.SignInAsync();
            // A failed link shows the text LinkErrorText gives for its error code. The
            // PAIRING_CANCELLED code is the exception and shows nothing.
            if (!result.Success && result.Error != "PAIRING_CANCELLED")
                ErcDesigner.Helpers.RadMessageBox.Show(CloudLoginService.LinkErrorText(result.Error));
        }
        catch (Exception error)
        {
            // Exceptions from the sign-in call are logged as warnings and replaced by a generic
            // connectivity message.
            Log.Warning(error, "Could not link the server to Cloud from server settings");
            ErcDesigner.Helpers.RadMessageBox.Show("The server could not be linked to Calvavio Cloud. Check your internet connection and try again.");
        }
    }

    private void BtnLicenseInfo_Click(object sender, RoutedEventArgs e)
        => new LicenseInfoDialog { Owner = Application.Current.MainWindow }.ShowDialog();

    private async void BtnRenewCertificate_Click(object sender, RoutedEventArgs e)
    {
        // Shows progress at 20 while the licence is refreshed online. Local licence info and cloud
        // state are then reloaded in that order, so LicenseActive is read after the reload.
        RoomDirector.Instance.Progress.Subject = "Checking Cloud license...";
        RoomDirector.Instance.Progress.Active = true;
        RoomDirector.Instance.Progress.Value = 20;
        try
        {
            var status = await new CloudLoginService().RefreshOnlineLicenseAsync();
            await LicenseService.Instance.UpdateLicenseInfoAsync();
            await CloudConnectionState.Instance.RefreshAsync();

            // Any non-blank error from the online refresh gives the connect-to-Cloud message,
            // whatever the licence state.
            if (!string.IsNullOrWhiteSpace(status.Error))
                RadMessageBox.Show("The Cloud license could not be checked. Connect this server to Calvavio Cloud and try again.");
            else
                RadMessageBox.Show(LicenseService.Instance.LicenseModel.LicenseActive
                        ? "A valid Cloud license certificate is now installed on this server."
                        : "Cloud was checked. Assign an active license to this server in Calvavio Cloud, then check again.");
        }
        finally
        {
            // The finally block completes and hides the progress even when a call throws; the
            // exception itself is not caught here.
            RoomDirector.Instance.Progress.Value = 100;
            RoomDirector.Instance.Progress.Active = false;
        }
    }


    #endregion
}
