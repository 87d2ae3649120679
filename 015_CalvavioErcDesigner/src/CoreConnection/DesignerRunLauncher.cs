/*
 * Holds a run start until Core confirms settings. StartAsync applies the selection's attributes,
 * then waits for Observe to see game info that the selection matches, and only then calls start.
 * Observe completes a one-shot signal, so a match seen before the wait began also counts.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Calvavio.ErcBasics.Dtos;
using Calvavio.ErcDesigner.ViewModels;

namespace Calvavio.ErcDesigner.CoreConnection;

/// <summary>
/// Designer-owned confirmation gate: apply settings, wait for Core game info, then launch.
/// </summary>
internal sealed class DesignerRunLauncher
{
    private readonly DesignerRunSelection _selection;
    /// <summary>
    /// Completes once and stays completed; continuations run asynchronously so the thread calling
    /// Observe does not run the rest of StartAsync inline.
    /// </summary>
    private readonly TaskCompletionSource _configurationConfirmed = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public DesignerRunLauncher(DesignerRunSelection selection)
    {
        _selection = selection;
    }

    internal void Observe(DtoGameInfo info)
    {
        if (_selection.Matches(info))
            _configurationConfirmed.TrySetResult();
    }

    internal async Task StartAsync(
        Func<DtoTypedAttribute[], Task> apply,
        Func<Task> start,
        CancellationToken cancellationToken = default,
        TimeSpan? timeout = null)
    {
        if (_selection.HasSettings)
        {
            await apply(_selection.Attributes);
            try
            {
                // The default wait is seven seconds. Cancellation surfaces as
                // OperationCanceledException, while a timeout becomes the
                // InvalidOperationException below.
                await _configurationConfirmed.Task.WaitAsync(
                    timeout ?? TimeSpan.FromSeconds(7),
                    cancellationToken);
            }
            catch (TimeoutException)
            {
                throw new InvalidOperationException(
                    "Core did not confirm the Designer game settings. Check the connection and loaded configuration, then try Run again.");
            }
        }

        // Checked here as well, because without settings nothing else observes the token before
        // start.
        cancellationToken.ThrowIfCancellationRequested();
        await start();
    }
}
