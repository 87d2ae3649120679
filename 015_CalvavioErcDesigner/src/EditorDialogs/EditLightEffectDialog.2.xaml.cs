/*
 * Runs the Light Pattern editor window, which can generate a pattern from a text prompt through
 * LightPatternAiService, play it on a chosen light through Services.LightEffectPlayer, and save
 * it. Generation and test playback each keep their running CancellationTokenSource in a field that
 * doubles as a running flag, so a second click on the same button cancels instead of starting
 * again. Model.IsGenerating and _isLoadingSetup block Save and Test while generation or setup
 * loading is underway. Window_Closed cancels whatever is still running, and each operation's
 * finally block restores the button text and state.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Telerik.Windows.Controls;
using Calvavio.ErcDesigner.Services.AISupport;
using Calvavio.ErcDesigner.ViewModels;

namespace Calvavio.ErcDesigner.EditorDialogs
{
    public partial class EditLightEffectDialog
    {
        private CancellationTokenSource? _playbackCancellation;
        private CancellationTokenSource? _generationCancellation;
        /// <summary>
        /// True only while EnsureSetupLoadedForTestAsync waits for Load Setup; Save and Test ignore
        /// clicks meanwhile.
        /// </summary>
        private bool _isLoadingSetup;
        private readonly LightPatternAiService _lightPatternAiService;

        internal EditLightEffectDialog(EditLightEffectViewModel model)
        {
            Model = model;
            _lightPatternAiService = new LightPatternAiService(AiSupportClientFactory.Create());
            InitializeComponent();
            DataContext = model;
            Header = string.IsNullOrWhiteSpace(model.OriginalFileName) ? "New Light Pattern" : "Edit Light Pattern";
        }

        private async void GenerateButton_Click(object sender, RoutedEventArgs e)
        {
            if (_generationCancellation is not null)
            {
                _generationCancellation.Cancel();
                return;
            }

            if (string.IsNullOrWhiteSpace(Model.GenerationPrompt))
            {
                MessageBox.Show("Describe the Light Pattern you want to generate.",
                    "Light Pattern", MessageBoxButton.OK);
                return;
            }

            // A new source is created for each run and stored before the await, so a click during
            // generation finds it and cancels.
            var cancellation = new CancellationTokenSource();
            _generationCancellation = cancellation;
            Model.IsGenerating = true;
            Model.GenerationStatus = "Generating Pattern...";
            GenerateButton.Content = "Cancel";
            try
            {
                // Sends the prompt together with the current name, the file name, a definition
                // built from the model and the selected channel option value. The model changes
                // only after this call returns a result.
                var result = await _lightPatternAiService.GenerateAsync(Model.GenerationPrompt,
                    Model.Name, Model.OriginalFileName, Model.CreateDefinition(),
                    Model.SelectedChannelOption.Value, cancellation.Token);
                Model.ApplyGeneratedPattern(result.Name, result.Definition);
                // Duration in seconds is frame count over frame rate, with a rate below 1 treated
                // as 1: 90 frames at 30 fps gives 3, shown as "3", and 75 frames at 30 fps gives
                // 2.5.
                var duration = result.Definition.Frames.Length / (double)Math.Max(1, result.Definition.FrameRate);
                Model.GenerationStatus = $"Generated a Pattern lasting {duration:0.##} seconds. Test the result before saving.";
            }
            catch (OperationCanceledException)
            {
                Model.GenerationStatus = "Generation cancelled. The current Pattern was not changed.";
            }
            catch (Exception exception)
            {
                Model.GenerationStatus = "Generation failed. The current Pattern was not changed.";
                // The diagnostic id is read from the exception's Data under
                // LightPatternDiagnosticId and appended only when it is a non-blank string.
                var diagnosticId = exception.Data["LightPatternDiagnosticId"] as string;
                MessageBox.Show(exception.Message + (string.IsNullOrWhiteSpace(diagnosticId)
                        ? string.Empty : "\n\nDiagnostic id: " + diagnosticId),
                    "Could not generate Light Pattern", MessageBoxButton.OK);
            }
            finally
            {
                // Shared state is reset only if the field still holds this run's source; the
                // source itself is disposed either way.
                if (ReferenceEquals(_generationCancellation, cancellation))
                {
                    _generationCancellation = null;
                    Model.IsGenerating = false;
                    GenerateButton.Content = "Generate";
                }
                cancellation.Dispose();
            }
        }

        internal EditLightEffectViewModel Model { get; }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            // Clicks during generation or Load Setup are ignored; the only content check is a
            // non-blank name.
            if (Model.IsGenerating)
                return;
            if (_isLoadingSetup)
                return;
            if (string.IsNullOrWhiteSpace(Model.Name))
            {
                MessageBox.Show("The Light Pattern needs a name.", "Light Pattern", MessageBoxButton.OK);
                return;
            }
            DialogResult = true;
            Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e) => Close();

        private async void TestButton_Click(object sender, RoutedEventArgs e)
        {
            if (Model.IsGenerating)
                return;
            if (_isLoadingSetup)
                return;
            if (_playbackCancellation is not null)
            {
                _playbackCancellation.Cancel();
                return;
            }
            if (Model.SelectedLight is null)
            {
                MessageBox.Show("Assign a Light object to a compatible DMX channel before testing.",
                    "Light Pattern", MessageBoxButton.OK);
                return;
            }
            if (!await EnsureSetupLoadedForTestAsync())
                return;

            var cancellation = new CancellationTokenSource();
            _playbackCancellation = cancellation;
            // The light, loop and speed controls stay disabled during playback because their
            // values were already passed to PlayAsync.
            TestButton.Content = "Stop";
            TestLightComboBox.IsEnabled = false;
            TestLoopCheckBox.IsEnabled = false;
            TestSpeedFactorInput.IsEnabled = false;
            try
            {
                await Services.LightEffectPlayer.PlayAsync(Model.CreateDefinition(), Model.SelectedLight.Light,
                    Model.TestLoop, Model.TestSpeedFactor, Model.CreateTestSettings(), cancellation.Token);
            }
            catch (Exception exception)
            {
                MessageBox.Show(exception.Message, "Could not test Light Pattern", MessageBoxButton.OK);
            }
            finally
            {
                if (ReferenceEquals(_playbackCancellation, cancellation))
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
            // Returns true only when the core ends up in the Configured test mode. When it is
            // merely Connected, the user is offered a Load Setup first.
            var connection = CoreConnection.ConnectionService.Instance;
            switch (connection.ConnectionModel.TestMode)
            {
                case CoreConnection.TestMode.Configured:
                    return true;

                case CoreConnection.TestMode.Connected:
                    var response = MessageBox.Show("The setup must be loaded before a Light Pattern can be tested. Load Setup now?",
                        "Load Setup", MessageBoxButton.YesNo, MessageBoxImage.Question);
                    if (response != MessageBoxResult.Yes)
                        return false;
                    _isLoadingSetup = true;
                    TestButton.Content = "Loading...";
                    try
                    {
                        await connection.StartModulesAsync();
                        // Polls every 100 ms for at most 50 attempts, about 5 seconds, and stops
                        // early once the mode leaves Connected; only Configured at the end counts
                        // as success.
                        for (int attempt = 0; attempt < 50 &&
                            connection.ConnectionModel.TestMode == CoreConnection.TestMode.Connected; attempt++)
                        {
                            await Task.Delay(100);
                        }
                        if (connection.ConnectionModel.TestMode == CoreConnection.TestMode.Configured)
                            return true;
                        MessageBox.Show("Load Setup did not complete, so the Light Pattern cannot be tested yet.",
                            "Could not test Light Pattern", MessageBoxButton.OK);
                        return false;
                    }
                    finally
                    {
                        // Runs whether loading succeeds, times out or StartModulesAsync throws, so
                        // Save and Test are unblocked again.
                        _isLoadingSetup = false;
                        TestButton.Content = "Test";
                    }

                default:
                    // Starting gets the connect message; any mode other than Starting, Connected
                    // or Configured gets the message about when testing is possible.
                    MessageBox.Show(connection.ConnectionModel.TestMode == CoreConnection.TestMode.Starting
                            ? "Connect the Designer to the ERC Core before testing a Light Pattern."
                            : "Light Patterns can only be tested after Load Setup and before loading Logics or activating Live.",
                        "Could not test Light Pattern", MessageBoxButton.OK);
                    return false;
            }
        }

        private void Window_Closed(object? sender, WindowClosedEventArgs e)
        {
            // Cancelling lets a running generation or playback end through its own finally block,
            // which then disposes its source.
            _playbackCancellation?.Cancel();
            _generationCancellation?.Cancel();
        }
    }
}
