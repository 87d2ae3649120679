/*
 * Hides the host windows of the docking control's tool windows while the workspace is inactive,
 * and shows them again when it becomes active. Deactivating walks the tool windows found through
 * the split containers, and tool windows created later are checked once at Loaded priority. Each
 * window hidden here is recorded in _hiddenWindows. A Closed handler, attached once per host
 * window, drops closed windows from both sets, so a closed window is never re-shown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.Docking;

namespace Calvavio.ErcDesigner.Helpers
{
    internal sealed class DockingWorkspaceWindowManager
    {
        private readonly RadDocking _docking;
        private readonly HashSet<Window> _hiddenWindows = new HashSet<Window>();
        private readonly HashSet<Window> _observedWindows = new HashSet<Window>();
        /// <summary>
        /// Starts true, so nothing is hidden until SetWorkspaceActive(false) is called.
        /// </summary>
        private bool _isWorkspaceActive = true;

        public DockingWorkspaceWindowManager(RadDocking docking)
        {
            _docking = docking;
            _docking.ToolWindowCreated += Docking_ToolWindowCreated;
        }

        public void SetWorkspaceActive(bool isActive)
        {
            _isWorkspaceActive = isActive;

            if (isActive)
            {
                ShowWorkspaceWindows();
                return;
            }

            foreach (var toolWindow in GetToolWindows())
                ApplyWorkspaceVisibility(toolWindow, allowDeferredRetry: true);
        }

        private IEnumerable<ToolWindow> GetToolWindows()
        {
            return _docking.SplitContainers
                .Select(DockingLogicalTreeHelper.GetParentToolWindow)
                .Where(toolWindow => toolWindow != null)
                .Distinct();
        }

        private void Docking_ToolWindowCreated(object? sender, ElementCreatedEventArgs e)
        {
            if (e.CreatedElement is not ToolWindow toolWindow)
                return;

            // Runs once at Loaded priority with retry disabled, so a tool window that still has no
            // host window at that point stays visible.
            toolWindow.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
            {
                ApplyWorkspaceVisibility(toolWindow, allowDeferredRetry: false);
            }));
        }

        private void ApplyWorkspaceVisibility(ToolWindow toolWindow, bool allowDeferredRetry)
        {
            if (_isWorkspaceActive)
                return;

            var hostWindow = Window.GetWindow(toolWindow);
            if (hostWindow == null)
            {
                // Retries once at Loaded priority, and the inner call passes false, so retries
                // cannot chain.
                if (allowDeferredRetry)
                {
                    toolWindow.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
                    {
                        ApplyWorkspaceVisibility(toolWindow, allowDeferredRetry: false);
                    }));
                }

                return;
            }

            Observe(hostWindow);

            // A window that is already invisible is not recorded, so ShowWorkspaceWindows only
            // re-shows windows this class hid itself.
            if (!hostWindow.IsVisible)
                return;

            _hiddenWindows.Add(hostWindow);
            hostWindow.Hide();
        }

        private void ShowWorkspaceWindows()
        {
            // The set is copied because it is changed inside the loop. Each entry is removed
            // before the shutdown check, so a window whose dispatcher is shutting down is dropped
            // rather than kept for later.
            foreach (var hiddenWindow in _hiddenWindows.ToArray())
            {
                _hiddenWindows.Remove(hiddenWindow);
                if (hiddenWindow.Dispatcher.HasShutdownStarted)
                    continue;

                var previousShowActivated = hiddenWindow.ShowActivated;
                // Showing with ShowActivated off keeps restored windows from taking activation,
                // and the window's own setting is put back afterwards.
                hiddenWindow.ShowActivated = false;
                hiddenWindow.Show();
                hiddenWindow.ShowActivated = previousShowActivated;
            }
        }

        private void Observe(Window hostWindow)
        {
            // HashSet.Add returns false for a window already seen, so Closed is subscribed at most
            // once per window.
            if (!_observedWindows.Add(hostWindow))
                return;

            hostWindow.Closed += HostWindow_Closed;
        }

        private void HostWindow_Closed(object? sender, EventArgs e)
        {
            if (sender is not Window hostWindow)
                return;

            _hiddenWindows.Remove(hostWindow);
            _observedWindows.Remove(hostWindow);
        }
    }
}
