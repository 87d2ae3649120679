/*
 * Edits a light pattern, optionally generates it from a text prompt through an AI service, and
 * plays it on a selected light of the connected controller. Generation and test playback each keep
 * their own cancellation source, and a non-null source means that run is active. Pressing the same
 * button again cancels the run, and closing the window cancels both. Before a test, the dialog
 * makes sure the controller's setup is loaded, offering to load it and then waiting for the
 * configured state. Save and Test are ignored while a generation or a setup load is in progress.
 */
using Calvavio.ErcDesigner.CoreConnection;
using Calvavio.ErcDesigner.Services;
using Calvavio.ErcDesigner.Services.AISupport;
using Calvavio.ErcDesigner.ViewModels;
using System.Windows;

namespace Calvavio.ErcDesigner.EditorDialogs;

public partial class EditLightEffectDialog :
    Telerik.Windows.Controls.RadWindow
{
    /// <summary>
    /// Non-null exactly while a test playback runs; TestButton_Click uses it both as the running
    /// flag and as the handle to stop playback.
    /// </summary>
    private CancellationTokenSource? _playbackCancellation;
    private CancellationTokenSource? _generationCancellation;
    /// <summary>
    /// True while EnsureSetupLoadedForTestAsync waits for the setup to load; Save and Test return
    /// early while it is set.
    /// </summary>
    private bool _isLoadingSetup;
    private bool _isClosed;
    private readonly LightPatternAiService
        _lightPatternAiService;

    internal EditLightEffectDialog(
        EditLightEffectViewModel model)
    {
        Model = model;
        _lightPatternAiService =
            new LightPatternAiService(
                AiSupportClientFactory.Create());
        InitializeComponent();
        DataContext = model;
        Header = string.IsNullOrWhiteSpace(
            model.OriginalFileName) ?
            "New Light Pattern" :
            "Edit Light Pattern";
    }

    private async void GenerateButton_Click(
        object sender,
        RoutedEventArgs e)
    {
        // A second click during generation cancels the running request instead of starting
        // another.
        if (_generationCancellation != null)
        {
            _generationCancellation.Cancel();
            return;
        }

        if (string.IsNullOrWhiteSpace(
            Model.GenerationPrompt))
        {
            MessageBox.Show(
                "Describe the Light Pattern you want to generate.",
                "Light Pattern");
            return;
        }

        var cancellation =
            new CancellationTokenSource();
        _generationCancellation = cancellation;
        Model.IsGenerating = true;
        Model.GenerationStatus =
            "Generating Pattern...";
        GenerateButton.Content = "Cancel";

        try
        {
            // The current definition and the channel option are sent along with the prompt. The
            // model is changed only after the call returns, so a cancel or a failure leaves the
            // pattern as it was.
            var result =
                await _lightPatternAiService
                    .GenerateAsync(
                        Model.GenerationPrompt,
                        Model.Name,
                        Model.OriginalFileName,
                        Model.CreateDefinition(),
                        Model.SelectedChannelOption.Value,
                        cancellation.Token);
            Model.ApplyGeneratedPattern(
                result.Name,
                result.Definition);
            // Duration is the frame count divided by the frame rate, e.g. 120 frames at 30 fps
            // gives 4 seconds. A frame rate below 1 is treated as 1, which avoids dividing by
            // zero.
            double durationSeconds =
                result.Definition.Frames.Length /
                (double)Math.Max(
                    1,
                    result.Definition.FrameRate);
            Model.GenerationStatus =
                $"Generated a Pattern lasting {durationSeconds:0.##} seconds. Test the result before saving.";
        }
        catch (OperationCanceledException)
        {
            Model.GenerationStatus =
                "Generation cancelled. The current Pattern was not changed.";
        }
        catch (Exception exception)
        {
            Model.GenerationStatus =
                "Generation failed. The current Pattern was not changed.";
            // An id stored in the exception's Data under this key is appended to the message when
            // it is present and not blank.
            string? diagnosticId =
                exception.Data[
                        "LightPatternDiagnosticId"]
                    as string;
            string diagnosticText =
                string.IsNullOrWhiteSpace(diagnosticId) ?
                    string.Empty :
                    $"\n\nDiagnostic id: {diagnosticId}";
            MessageBox.Show(
                exception.Message + diagnosticText,
                "Could not generate Light Pattern");
        }
        finally
        {
            // UI state is reset only if this run's source is still the current one, so a finished
            // run never clears the state of a newer run. The source is disposed either way.
            if (ReferenceEquals(
                _generationCancellation,
                cancellation))
            {
                _generationCancellation = null;
                Model.IsGenerating = false;
                GenerateButton.Content =
                    "Generate";
            }

            cancellation.Dispose();
        }
    }

    internal EditLightEffectViewModel Model { get; }

    private void SaveButton_Click(
        object sender,
        RoutedEventArgs e)
    {
        // Saving waits until no generation and no setup load is in progress.
        if (Model.IsGenerating)
        {
            return;
        }

        if (_isLoadingSetup)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(Model.Name))
        {
            MessageBox.Show(
                "The Light Pattern needs a name.",
                "Light Pattern");
            return;
        }

        DialogResult = true;
        Close();
    }

    private void CancelButton_Click(
        object sender,
        RoutedEventArgs e)
    {
        Close();
    }

    private async void TestButton_Click(
        object sender,
        RoutedEventArgs e)
    {
        if (Model.IsGenerating)
        {
            return;
        }

        if (_isLoadingSetup)
        {
            return;
        }

        // While playback is running, the button acts as Stop and only cancels it.
        if (_playbackCancellation != null)
        {
            _playbackCancellation.Cancel();
            return;
        }

        if (Model.SelectedLight == null)
        {
            MessageBox.Show(
                "Assign a Light object to a compatible DMX channel before testing.",
                "Light Pattern");
            return;
        }

        // The setup check comes after the light check, so the user is not asked to load the setup
        // for a test that cannot run.
        if (!await EnsureSetupLoadedForTestAsync() ||
            _isClosed)
        {
            return;
        }

        CancellationTokenSource cancellation = new();
        _playbackCancellation = cancellation;
        TestButton.Content = "Stop";
        // The light, loop and speed inputs are locked because their values have already been
        // handed to PlayAsync for this run.
        TestLightComboBox.IsEnabled = false;
        TestLoopCheckBox.IsEnabled = false;
        TestSpeedFactorInput.IsEnabled = false;

        try
        {
            await LightEffectPlayer.PlayAsync(
                Model.CreateDefinition(),
                Model.SelectedLight.Light,
                Model.TestLoop,
                Model.TestSpeedFactor,
                Model.CreateTestSettings(),
                cancellation.Token);
        }
        catch (Exception exception)
        {
            MessageBox.Show(
                exception.Message,
                "Could not test Light Pattern");
        }
        finally
        {
            if (ReferenceEquals(
                _playbackCancellation,
                cancellation))
            {
                _playbackCancellation = null;
                TestButton.Content = "Test";
                TestLightComboBox.IsEnabled = true;
                TestLoopCheckBox.IsEnabled = true;
                TestSpeedFactorInput.IsEnabled = true;
            }

            cancellation.Dispose();
        }
    }

    private async Task<bool> EnsureSetupLoadedForTestAsync()
    {
        ConnectionService connection =
            ConnectionService.Instance;

        // Configured means the setup is loaded and testing can start. Connected means the
        // controller is connected but the setup is not loaded yet. Every other mode refuses the
        // test.
        switch (
            connection.ConnectionModel.TestMode)
        {
            case TestMode.Configured:
                return true;

            case TestMode.Connected:
                if (MessageBox.Show(
                    "The setup must be loaded before a Light Pattern can be tested. Load Setup now?",
                    "Load Setup",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question) !=
                    MessageBoxResult.Yes)
                {
                    return false;
                }

                _isLoadingSetup = true;
                TestButton.Content = "Loading...";

                try
                {
                    await connection.StartModulesAsync();

                    // Polls every 100 ms for up to 50 attempts, about 5 seconds, and stops early
                    // once the mode is no longer Connected.
                    for (int attempt = 0;
                         attempt < 50 &&
                         connection.ConnectionModel.TestMode ==
                             TestMode.Connected;
                         attempt++)
                    {
                        await Task.Delay(100);
                    }

                    // Any mode other than Configured after polling, including still being
                    // Connected after the time-out, counts as a failed load.
                    if (connection.ConnectionModel.TestMode ==
                        TestMode.Configured)
                    {
                        return true;
                    }

                    MessageBox.Show(
                        "Load Setup did not complete, so the Light Pattern cannot be tested yet.",
                        "Could not test Light Pattern");
                    return false;
                }
                catch (Exception exception)
                {
                    MessageBox.Show(
                        exception.Message,
                        "Could not test Light Pattern");
                    return false;
                }
                finally
                {
                    // This runs on every exit, including the successful return, so the busy flag
                    // is cleared and the caption restored before playback sets it to Stop.
                    _isLoadingSetup = false;
                    TestButton.Content = "Test";
                }

            default:
                MessageBox.Show(
                    connection.ConnectionModel.TestMode ==
                        TestMode.Disconnected ||
                        connection.ConnectionModel.TestMode ==
                            TestMode.Connecting ?
                        "Connect the Designer to the ERC Core before testing a Light Pattern." :
                        "Light Patterns can only be tested after Load Setup and before loading Logics or activating Live.",
                    "Could not test Light Pattern");
                return false;
        }
    }

    private void Window_Closed(
        object? sender,
        Telerik.Windows.Controls.WindowClosedEventArgs e)
    {
        // Closing cancels any running generation or playback; their own finally blocks then reset
        // state and dispose the sources.
        _isClosed = true;
        _playbackCancellation?.Cancel();
        _generationCancellation?.Cancel();
    }
}
