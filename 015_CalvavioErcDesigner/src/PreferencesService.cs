/*
 * Keeps a PreferencesViewModel in step with a JSON file. LoadPreferences fills the model from the
 * file and then turns saving on. From then on, every model property change rewrites the whole
 * file, and a Theme change is also applied at once. Changes made before LoadPreferences runs are
 * not saved. CommitDataPath writes a new data path to disk first and then sets it on the model
 * with saving paused.
 */
using Calvavio.ErcDesigner.DataModels;
using Calvavio.ErcDesigner.Helpers;

using Serilog;

using System.ComponentModel;
using System.IO;
using System.Text.Json;
using System.Windows;

using ErcEnv = System.Environment;

namespace Calvavio.ErcDesigner;

public class PreferencesService
{
    private readonly string _preferencesFile;
    private readonly PreferencesViewModel _model;
    /// <summary>
    /// Stays false until the end of LoadPreferences, so the property sets made while loading do not
    /// rewrite the file.
    /// </summary>
    private bool _savingEnabled;

    public PreferencesService(PreferencesViewModel model, string storageBasePath = null)
    {
        _preferencesFile = Path.Combine(storageBasePath ?? Calvavio.ErcBasics.BasicInfo.StorageBasePath, "ErcEditorPreferences.json");
        _model = model;
        // A weak subscription, so the model's event does not keep this service alive.
        WeakEventManager<INotifyPropertyChanged, PropertyChangedEventArgs>.AddHandler(_model, "PropertyChanged", Model_PropertyChanged);
    }

    private void Model_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        // A failed save is logged and shown to the user; it does not stop the theme step below.
        if (_savingEnabled)
        {
            try
            {
                StorePreferences();
            }
            catch (System.Exception ex)
            {
                Log.Error(ex, "Preferences save failed");
                RadMessageBox.Show(
                    "Preferences could not be saved.\n\n" + ex.GetBaseException().Message,
                    MessageBoxButton.OK);
            }
        }
        // Checked whether or not saving is on, so a theme set by LoadPreferences is applied as
        // well.
        if (e.PropertyName == nameof(PreferencesViewModel.Theme))
        {
            ThemeManager.SetTheme(_model.Theme);
        }
    }

    /// <summary>
    /// Snapshots every model field. A non-null dataPath overrides the model's value, which lets
    /// CommitDataPath write the new path before the model changes. Write errors are thrown to the
    /// caller.
    /// </summary>
    public void StorePreferences(string dataPath = null)
    {
        var preferences = new Preferences()
        {
            StartMaximized = _model.StartMaximized,
            GroupDeviceTypes = _model.GroupDeviceTypes,
            ShowNewVersionNotifications = _model.ShowNewVersionNotifications,
            Theme = _model.Theme,
            DataPath = dataPath ?? _model.DataPath,
            DaysToKeepHistory = _model.DaysToKeepHistory,
            EnableCustomDmxProfiles = _model.EnableCustomDmxProfiles,
            EnableModbus = _model.EnableModbus,
            EnableMqttConnector = _model.EnableMqttConnector,
            EnableMqttProjects = _model.EnableMqttProjects
        };
            
        var preferencesJson = JsonSerializer.Serialize(preferences, new JsonSerializerOptions { WriteIndented = true });
        Calvavio.ErcBasics.Helpers.AtomicFile.WriteText(_preferencesFile, preferencesJson);
    }

    // Persist a new data location, then update the model without
    // triggering another save.
    public void CommitDataPath(string path)
    {
        // Saving is paused after the file write, so the model change below does not trigger a
        // second write of the same data; finally turns saving back on even if the setter throws.
        StorePreferences(path);
        _savingEnabled = false;
        try
        {
            _model.DataPath = path;
        }
        finally
        {
            _savingEnabled = true;
        }
    }

    public void LoadPreferences()
    {
        // With no file, the model keeps its current values and only the data-path default below
        // applies.
        if (File.Exists(_preferencesFile))
        {
            try
            {
                var json = File.ReadAllText(_preferencesFile);
                var serializedPreferences = JsonSerializer.Deserialize<Preferences>(json);
                // A file holding the JSON literal null deserializes to null and leaves the model
                // untouched.
                if (serializedPreferences != null)
                {
                    _model.StartMaximized = serializedPreferences.StartMaximized;
                    _model.GroupDeviceTypes = serializedPreferences.GroupDeviceTypes;
                    _model.ShowNewVersionNotifications = serializedPreferences.ShowNewVersionNotifications;
                    _model.Theme = serializedPreferences.Theme;
                    _model.DataPath = serializedPreferences.DataPath;
                    _model.DaysToKeepHistory = serializedPreferences.DaysToKeepHistory;
                    _model.EnableCustomDmxProfiles = serializedPreferences.EnableCustomDmxProfiles;
                    _model.EnableModbus = serializedPreferences.EnableModbus;
                    _model.EnableMqttConnector = serializedPreferences.EnableMqttConnector;
                    _model.EnableMqttProjects = serializedPreferences.EnableMqttProjects;
                }
            }
            catch (System.Exception ex)
            {
                Log.Error(ex, "Preferences load failed; original file retained");
                RadMessageBox.Show(
                    "Preferences could not be read. Defaults will be used; your project files are unchanged.\n\n" + ex.GetBaseException().Message,
                    MessageBoxButton.OK);
            }
        }
        // Covers a missing file, a failed read and a stored empty path. For example, a null
        // DataPath becomes Documents\Calvavio.
        if (string.IsNullOrEmpty(_model.DataPath))
        {
            _model.DataPath = Path.Combine(ErcEnv.GetFolderPath(ErcEnv.SpecialFolder.MyDocuments), "Calvavio");
        }
        // Enabled last, so the defaults set above are not written until a later change.
        _savingEnabled = true;
    }
}
