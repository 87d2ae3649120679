/*
 * Hosts the designer's main window. The constructor and the Loaded handler set up storage,
 * logging, the data context and the first project list. Window closing is held back until the
 * current project has been saved and closed. Toolbar clicks are handed to RoomDirector and
 * ConnectionService. The window also keeps a back/forward history of the checked workspace button
 * and the pane shown in the room setup or logic viewer; bursts of change events are merged into
 * one background update, and the history is cleared whenever the current room changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.CodeDom.Compiler;
using System.Runtime.CompilerServices;
using System.Diagnostics.CodeAnalysis;

using Telerik.Windows.Controls;

using Serilog;

using Calvavio.ErcBasics;
using Calvavio.ErcDesigner.DataModels;
using Calvavio.ErcDesigner.EditorDialogs;
using Calvavio.ErcDesigner.Helpers;
using Calvavio.ErcDesigner.Services.Cloud;
using Calvavio.ErcDesigner.CoreConnection;
using Calvavio.ErcDesigner.ViewModels;
using Calvavio.Logging;

namespace Calvavio.ErcDesigner
{
  /// <summary>
  /// Interaction logic for MainWindow.xaml
  /// </summary>
  public partial class MainWindow : RadWindow
  {
    /// <summary>
    /// One history entry: the checked workspace button, plus the shown pane for the resources and
    /// game flow workspaces. For the other workspaces Pane stays null.
    /// </summary>
    private sealed record NavigationView(
      RadRadioButton Workspace,
      RadPane? Pane = null);

    private readonly NavigationHistory<NavigationView> _navigationHistory = new();
    private RadRadioButton[] _navigationWorkspaces = [];
    private RoomModel? _navigationRoom;
    /// <summary>
    /// The most recently queued UpdateNavigationHistory call. While it is still pending, new
    /// requests are dropped, so a burst of Checked and pane events records a single entry.
    /// </summary>
    private System.Windows.Threading.DispatcherOperation? _navigationUpdate;
    /// <summary>
    /// True while RestoreNavigationView checks buttons and selects panes, so those programmatic
    /// changes do not queue new history entries.
    /// </summary>
    private bool _restoringNavigation;
    /// <summary>
    /// Set only after a successful save, so the second Close call passes straight through
    /// RadWindow_PreviewClosed.
    /// </summary>
    private bool _closeAccepted;
    /// <summary>
    /// Guards against starting a second save while a close is already awaiting
    /// SaveAndCloseRoomAsync.
    /// </summary>
    private bool _closingProject;

    #region Main Data
    #region Public members

    /// <summary>
    /// Points to the last constructed window; it is assigned at the start of the constructor.
    /// </summary>
    public static MainWindow? Instance { get; private set; }

    /// <summary>
    /// Gets whether the server setup workspace is currently visible.
    /// </summary>
    public bool IsServerSettingsVisible => btnMain?.IsChecked == true;

    /// <summary>
    /// Gets whether the logic workspace is currently visible.
    /// </summary>
    internal bool IsLogicWorkspaceVisible => btnGameFlow?.IsChecked == true;

    #endregion





    #region Public methods

    public MainWindow()
    {
      Instance = this;
      // The storage base path is assigned before RoomDirector.Instance is first accessed in the
      // next statement.
      BasicInfo.StorageBasePath = System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        BasicInfo.CompanyName);
      LoggerHelper.SetupLogger(RoomDirector.Instance.Configuration);
      InitializeComponent();
      DataContext = RoomDirector.Instance;
      InitializeNavigationHistory();
      // Handles TextChanged bubbling up from any text box in the window, whether the text was
      // typed or set in code. Each change marks the project edited.
      AddHandler(System.Windows.Controls.Primitives.TextBoxBase.TextChangedEvent, new System.Windows.Controls.TextChangedEventHandler((_, _) => RoomDirector.Instance.MarkProjectEdited()));
    }

    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
      // Init runs first. The diagram is handed over before LoadRooms, and the cloud state is
      // refreshed last.
      RoomDirector.Instance.Init();

      // Apply the designer preference before restoring a saved project.
      if (RoomDirector.Instance.Preferences.StartMaximized)
        WindowState = WindowState.Maximized;

      RoomDirector.Instance.SetDiagram(logicComponentViewer.logicDiagram);
      RoomDirector.Instance.LoadRooms();
      await CloudConnectionState.Instance.RefreshAsync();

      // Initialize Telerik's popup resources on the first UI pump. The popup is
      // immediately closed again so the normal help-on-demand behavior remains intact.
      Dispatcher.BeginInvoke(new Action(() =>
      {
        // A throwaway HelpIcon whose popup is opened and closed once at background priority, after
        // the window has been shown.
        var warmedUpHelpIcon = new global::Calvavio.ErcDesigner.UserControls.HelpIcon();
        warmedUpHelpIcon.ShowPopup(this);
        warmedUpHelpIcon.ClosePopup();
      }), System.Windows.Threading.DispatcherPriority.Background);
    }

    private async void RadWindow_PreviewClosed(
      object sender,
      WindowPreviewClosedEventArgs e)
    {
      // This is the re-entry from Close() below, after the save succeeded; the close is allowed to
      // go ahead.
      if (_closeAccepted)
        return;

      // Every other request is cancelled synchronously, before the first await. The event args are
      // evaluated when the handler returns at that await.
      e.Cancel = true;

      // A save is already running, so a repeated close request is just swallowed.
      if (_closingProject)
        return;

      _closingProject = true;

      try
      {
        var saved = await RoomDirector.Instance.SaveAndCloseRoomAsync();

        // When the save or close is declined or fails softly, the window stays open with nothing
        // reported.
        if (!saved)
          return;

        _closeAccepted = true;
        Close();
      }
      catch (Exception exception)
      {
        // Exceptions keep the window open. The finally block clears _closingProject, so a later
        // close request tries again.
        Log.Error(exception, "Designer close failed");
        RadMessageBox.Show(
          "Designer could not close safely. Your project remains open.\n\n" +
          exception.GetBaseException().Message,
          MessageBoxButton.OK, false);
      }
      finally
      {
        _closingProject = false;
      }
    }



    #endregion
    #endregion





    #region Designer Navigation and File Settings
    #region Events

    private async void SaveNow_Click(object sender, RoutedEventArgs e) =>
      await RoomDirector.Instance.SaveRoomAsync(false, true);

    private async void DuplicateProject_Click(object sender, RoutedEventArgs e) =>
      await RoomDirector.Instance.DuplicateRoomAsync();

    private async void CloseProject_Click(object sender, RoutedEventArgs e) =>
      await RoomDirector.Instance.SaveAndCloseRoomAsync();

    private void PreferencesButton_Click(object sender, RoutedEventArgs e)
    {
      var prefWindow = new EditPreferences(
        RoomDirector.Instance.Preferences,
        false) { Owner = this };
      // Modal dialog owned by this window; its result is ignored.
      prefWindow.ShowDialog();
    }

    private void CloudButton_Click(object sender, RoutedEventArgs e) =>
      new CalvavioCloudDialog(new CloudLoginService()) { Owner = this }.ShowDialog();

    [SuppressMessage(
      "Usage",
      "VSTHRD100:Avoid async void methods",
      Justification = "Required by WPF")]
    private async void OpenProjectButton_Click(object sender, RoutedEventArgs e)
    {
      // Only a button whose Tag holds a RoomModel opens a room, and the default pane is selected
      // only when LoadRoomAsync reports success.
      if (e.Source is RadButton button && button.Tag is RoomModel room &&
        await RoomDirector.Instance.LoadRoomAsync(room))
      {
        roomSetupViewer.SelectDefaultPane();
      }
    }

    public void ShowServerSettings() => btnMain.IsChecked = true;

    internal bool ShowLogicComponent(LogicComponentModel component)
    {
      // Checking the workspace button triggers its Checked handler, which queues a history update.
      // The result is whatever ShowComponent returns.
      btnGameFlow.IsChecked = true;
      return logicComponentViewer.ShowComponent(component);
    }

    private void RoomSetup_OpenLogicDetailsRequested(
      object sender,
      RoutedPropertyChangedEventArgs<LogicComponentModel> e)
    {
      btnGameFlow.IsChecked = true;

      var component = e.NewValue;
      // Showing the component is deferred to Loaded priority. The workspace button is checked
      // again first, in case the user switched away in the meantime.
      Dispatcher.BeginInvoke(
        System.Windows.Threading.DispatcherPriority.Loaded,
        new Action(() =>
        {
          if (btnGameFlow.IsChecked == true)
            logicComponentViewer.ShowComponent(component);
        }));
      e.Handled = true;
    }

    [SuppressMessage(
      "Usage",
      "VSTHRD100:Avoid async void methods",
      Justification = "Required by WPF")]
    private async void CreateProjectButton_Click(
      object sender,
      RoutedEventArgs e) =>
      await RoomDirector.Instance.CreateRoomAsync(
        (e.Source as RadButton)?.Tag?.ToString());

    private async void LogicsConsoleRefresh_Click(object sender, RoutedEventArgs e) =>
      await RoomDirector.Instance.LogicsConsoleViewModel.RefreshFilesAsync();

    private async void LogicsConsoleOpen_Click(object sender, RoutedEventArgs e) =>
      await RoomDirector.Instance.LogicsConsoleViewModel.OpenSelectedFileAsync();

    private async void LogicsConsoleLoadEarlier_Click(object sender, RoutedEventArgs e) =>
      await RoomDirector.Instance.LogicsConsoleViewModel.LoadEarlierMessagesAsync();

    private async void LogicsConsolePreviousPage_Click(object sender, RoutedEventArgs e) =>
      await RoomDirector.Instance.LogicsConsoleViewModel.ChangePageAsync(false);

    private async void LogicsConsoleNextPage_Click(object sender, RoutedEventArgs e) =>
      await RoomDirector.Instance.LogicsConsoleViewModel.ChangePageAsync(true);

    private void LogicsConsoleClose_Click(object sender, RoutedEventArgs e) =>
      RoomDirector.Instance.LogicsConsoleViewModel.CloseDocument(
        RoomDirector.Instance.LogicsConsoleViewModel.SelectedDocument);

    private async void LoadConfigButton_Click(object sender, RoutedEventArgs e)
    {
      // The toggle has already flipped when Click fires, so checked means start and unchecked
      // means stop.
      if (((RadToggleButton)sender).IsChecked == true)
      {
        if (ConnectionService.Instance.ConnectionModel.TestMode == TestMode.LiveOperational)
        {
          // Ask the operator once, then stop the conflicting live runtime before loading the project.
          var proceedRes = RadMessageBox.Show(
            "The live configuration is active on the server. To continue, the server needs to deactivate the live configuration. Take care there is no active game running currently.",
            MessageBoxButton.OKCancel, false);
          if (proceedRes == MessageBoxResult.OK)
            await ConnectionService.Instance.StopModulesAsync();
          else
          {
            ((RadToggleButton)sender).SetCurrentValue(RadToggleButton.IsCheckedProperty, false);
            return; // Do not start the config module when the operator cancels.
          }
        }
        await ConnectionService.Instance.StartModulesAsync();
      }
      else
      {
        await ConnectionService.Instance.StopModulesAsync();
      }
    }

    private async void LoadLogicsButton_Click(object sender, RoutedEventArgs e)
    {
      if (((RadToggleButton)sender).IsChecked == true)
      {
        await ConnectionService.Instance.LoadGameAsync();
      }
      else
      {
        await ConnectionService.Instance.UnloadGameAsync();
      }
    }

    private void RunSettingsButton_Checked(object sender, RoutedEventArgs e) =>
      // The server's network settings may have changed while the designer was open.
      RoomDirector.Instance.RoomSettingsViewModel.DesignerRunSettings.Refresh();

    private async void StartGameButton_Click(object sender, RoutedEventArgs e)
    {
      var button = (RadToggleButton)sender;

      if (button.IsChecked == true)
      {
        // Refreshed right before use so the error check sees the current server settings.
        var runSettings =
          RoomDirector.Instance.RoomSettingsViewModel.DesignerRunSettings;
        runSettings.Refresh();

        if (!string.IsNullOrEmpty(runSettings.Error))
        {
          // On a settings error the game is not started. The toggle is reset and runSettingsButton
          // is switched on instead.
          button.IsChecked = false;
          runSettingsButton.IsChecked = true;
          return;
        }

        await ConnectionService.Instance.StartGameAsync();
        // Mode-dependent states are recomputed only after the start call has finished.
        ConnectionService.Instance.ConnectionModel.SetModeDependingStates();
      }
      else
      {
        await ConnectionService.Instance.StopGameAsync();
      }
    }

    private async void PublishButton_Click(object sender, RoutedEventArgs e) =>
      await ConnectionService.Instance.PublishConfigAsync();

    private async void ActivateLiveLogicsButton_Click(object sender, RoutedEventArgs e)
    {
      if (((RadToggleButton)sender).IsChecked == true)
      {
        await ConnectionService.Instance.ActivateLiveAsync();
      }
      else
      {
        // Unchecking live activation stops the modules, the same call LoadConfigButton_Click makes
        // when it is unchecked.
        await ConnectionService.Instance.StopModulesAsync();
      }
    }
    #endregion





    #region Designer History Navigation
    private void InitializeNavigationHistory()
    {
      // The order matters: UpdateNavigationHistory records the first checked button in this array.
      _navigationWorkspaces = [btnMain, btnResources, btnGameFlow, btnLogicsConsole];
      foreach (var workspace in _navigationWorkspaces)
        workspace.Checked += (_, _) => QueueNavigationUpdate();
      roomSetupViewer.NavigationPaneChanged += (_, _) => QueueNavigationUpdate();
      logicComponentViewer.NavigationPaneChanged += (_, _) => QueueNavigationUpdate();
      logicComponentViewer.NavigationPanesClosing += ReturnBeforeClosingEditors;
      System.ComponentModel.PropertyChangedEventManager.AddHandler(
        RoomDirector.Instance,
        NavigationRoomChanged,
        nameof(RoomDirector.CurrentRoom));
      // Called directly once to capture the current room and queue the first entry.
      NavigationRoomChanged(this, null);
    }

    private void NavigationRoomChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs? e)
    {
      // Any room change empties the history, so back and forward never reach views from another
      // room.
      _navigationHistory.Clear();
      _navigationRoom = RoomDirector.Instance.CurrentRoom;
      UpdateNavigationButtons();
      QueueNavigationUpdate();
    }

    private void QueueNavigationUpdate()
    {
      if (_restoringNavigation ||
        _navigationUpdate?.Status == System.Windows.Threading.DispatcherOperationStatus.Pending)
      {
        return;
      }

      _navigationUpdate = Dispatcher.BeginInvoke(
        System.Windows.Threading.DispatcherPriority.Background,
        new Action(UpdateNavigationHistory));
    }

    private void UpdateNavigationHistory()
    {
      // With no room open, nothing is recorded.
      if (_navigationRoom == null)
        return;

      var workspace = _navigationWorkspaces.FirstOrDefault(
        button => button.IsChecked == true);
      if (workspace != null)
      {
        var pane = workspace == btnResources
          ? roomSetupViewer.NavigationPane
          : workspace == btnGameFlow
            ? logicComponentViewer.NavigationPane
            : null;
        var view = new NavigationView(workspace, pane);
        // Hidden panes and hidden workspace buttons are never recorded.
        if (IsNavigationViewAvailable(view))
          _navigationHistory.Visit(view);
      }

      UpdateNavigationButtons();
    }

    /// <summary>
    /// Runs before editor panes close. If the shown logic editor is among them, it is recorded as
    /// the latest entry; otherwise the current view is recorded. Entries whose pane is closing are
    /// then dropped through Forget. The view Forget returns is restored only in the logic editor
    /// case. Example: history holds Resources, then editor A; A closes while shown; A is recorded
    /// and then forgotten, and Resources is restored.
    /// </summary>
    private void ReturnBeforeClosingEditors(IReadOnlyList<RadPane> editors)
    {
      if (_navigationRoom == null)
        return;

      // When the shown logic editor is closing, record it and step back to the
      // last view that survives the closing editors.
      var logicPane = logicComponentViewer.NavigationPane;
      var restoresLogicEditor = btnGameFlow.IsChecked == true &&
        editors.Contains(logicPane);

      if (restoresLogicEditor)
        _navigationHistory.Visit(new NavigationView(btnGameFlow, logicPane));
      else
        UpdateNavigationHistory();
      var previous = _navigationHistory.Forget(
        view => editors.Contains(view.Pane),
        IsNavigationViewAvailable);

      if (restoresLogicEditor && previous != null)
        RestoreNavigationView(previous);

      QueueNavigationUpdate();
    }

    private bool IsNavigationViewAvailable(NavigationView view)
    {
      // A view whose workspace button is not visible is never available.
      if (view.Workspace.Visibility != Visibility.Visible)
        return false;

      // Workspaces without panes are available as soon as their button is visible.
      if (view.Workspace != btnResources && view.Workspace != btnGameFlow)
      {
        return true;
      }

      // Pane-based views also need a non-null pane that is neither hidden nor collapsed.
      return view.Pane is { IsHidden: false, Visibility: Visibility.Visible };
    }

    private void UpdateNavigationButtons()
    {
      // Each button is enabled only when a step in its direction reaches an entry that is still
      // available.
      navigationBackButton.IsEnabled =
        _navigationHistory.CanMove(-1, IsNavigationViewAvailable);
      navigationForwardButton.IsEnabled =
        _navigationHistory.CanMove(1, IsNavigationViewAvailable);
    }

    private void RestoreNavigationView(NavigationView view)
    {
      _restoringNavigation = true;
      // The try/finally ensures the suppression flag is cleared even if selecting the pane throws.
      try
      {
        view.Workspace.IsChecked = true;

        if (view.Workspace == btnResources)
          roomSetupViewer.SelectNavigationPane(view.Pane);
        else if (view.Workspace == btnGameFlow)
          logicComponentViewer.SelectNavigationPane(view.Pane);
      }
      finally
      {
        _restoringNavigation = false;
      }
    }

    private void NavigateHistory(int direction)
    {
      // Records the current view first, so that Back from a view not yet recorded, such as one
      // still pending in the queue, steps to the view before it.
      UpdateNavigationHistory();
      var view = _navigationHistory.Move(direction, IsNavigationViewAvailable);

      // Move returns null when no available entry exists in that direction; the view then stays as
      // it is.
      if (view != null)
        RestoreNavigationView(view);

      UpdateNavigationButtons();
    }

    private void NavigationBack_Click(object sender, RoutedEventArgs e) =>
      NavigateHistory(-1);

    private void NavigationForward_Click(object sender, RoutedEventArgs e) =>
      NavigateHistory(1);
    #endregion
    #endregion
  }
}
