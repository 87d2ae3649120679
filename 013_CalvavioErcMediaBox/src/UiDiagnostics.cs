/*
 * Drives a live WPF tray application through a fixed script of status changes and button clicks,
 * checking the status window after each step and writing a PASS or FAIL line to the given file.
 * Run builds the application with a runtime delegate that waits until its token is cancelled and
 * an exit confirmation delegate that counts every call but approves only once allowExit is set.
 * The script runs on the dispatcher after Startup; the first failed check is caught into failure.
 * The script then approves and clicks Exit so app.Run returns, and the exit code is 0 only when
 * all checks passed and the runtime saw cancellation.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcMediaBox.Services;

namespace Calvavio.ErcMediaBox;

/// <summary>Deterministic live UI diagnostic.</summary>
[SuppressMessage("Design", "CA1031", Justification = "Diagnostic records every failure and exits from its own window.")]
internal static class UiDiagnostics
{
    internal static int Run(string path)
    {
        Exception? failure = null;
        var stopped = false;
        var allowExit = false;
        var confirmations = 0;
        var status = new MediaBoxStatus();
        // The prefix increment makes the left operand true on every call, so each call is counted
        // and allowExit alone decides the answer.
        var app = new MediaBoxApplication([], status, async (_, token) =>
        {
            // stopped can only become true through cancellation, since an infinite delay never
            // finishes normally.
            try { await Task.Delay(Timeout.Infinite, token); }
            catch (OperationCanceledException) { stopped = true; }
            return 0;
        }, () => ++confirmations > 0 && allowExit);
        // The script is queued on the dispatcher rather than run inside the Startup handler
        // itself.
        app.Startup += (_, _) => app.Dispatcher.BeginInvoke(async () =>
        {
            try
            {
                var window = app.StatusWindow;
                Check(app.TrayVisible && !window.IsVisible, "Tray startup");
                ((Button)window.FindName("ExitButton")).RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                // Awaiting yields the dispatcher so queued reactions to the click run before the
                // next check.
                await Task.Delay(100);
                // Exactly one confirmation means the click asked once and was declined, leaving
                // the runtime and tray alive.
                Check(confirmations == 1 && app.TrayVisible && !stopped,
                    "Declining exit keeps runtime and tray running");
                Check(window.WindowStyle == WindowStyle.None && !window.ShowInTaskbar, "Notification style");
                Check(((FrameworkElement)window.FindName("DevicesSection")).Visibility == Visibility.Collapsed,
                    "No unconfigured devices list");
                status.SetIdentity("MB-0123");
                status.SetConnection(true);
                status.SetControl("Connected");
                status.SetCoreMode(ErcMode.Operational);
                status.SetDevices([], true);
                status.SetConfigured(true);
                Check(((FrameworkElement)window.FindName("DevicesSection")).Visibility == Visibility.Visible &&
                      ((ItemsControl)window.FindName("Devices")).Items.Count == 1, "Configured device list");
                Check(((TextBlock)window.FindName("OperationalState")).Text == "Operational",
                    "Authoritative Core mode");
                status.SetControl("Connecting");
                status.SetControl("Connected");
                await Task.Delay(100);
                Check(!window.IsVisible, "Configuration and connection transitions do not open popup");
                status.Identify(true);
                await Task.Delay(100);
                Check(window.IsVisible && ((Rectangle)window.FindName("IdentifyShade")).HasAnimatedProperties,
                    "Identify popup and LED");
                SavePreview(window, System.IO.Path.ChangeExtension(path, ".png"));
                window.Close();
                status.Identify(true);
                await Task.Delay(100);
                Check(!window.IsVisible, "Repeated Identify stays quiet");
                status.Identify(false);
                status.Identify(true);
                await Task.Delay(100);
                Check(window.IsVisible, "New Identify opens popup");
                status.Identify(false);
                window.WindowState = WindowState.Minimized;
                Check(!window.IsVisible && app.TrayVisible, "Minimize hides to tray");
                var timestamp = DateTimeOffset.Now;
                status.ReportIssue("Synthetic warning", timestamp);
                await Task.Delay(100);
                Check(window.IsVisible, "Issue opens popup");
                window.Close();
                // Same message with a later timestamp must count as a duplicate and stay quiet.
                status.ReportIssue("Synthetic warning", timestamp.AddSeconds(1));
                await Task.Delay(100);
                Check(!window.IsVisible, "Duplicate issue stays quiet");
                status.SetConfigured(false);
                Check(((FrameworkElement)window.FindName("DevicesSection")).Visibility == Visibility.Collapsed,
                    "Unconfigure hides devices");
            }
            catch (Exception caught) { failure = caught; }
            // Set whether or not a check failed, so the final Exit click is approved and app.Run
            // can return.
            allowExit = true;
            ((Button)app.StatusWindow.FindName("ExitButton")).RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        });
        app.Run();
        // A run with passing checks still fails if the runtime token was never cancelled.
        if (!stopped && failure == null) failure = new Exception("Runtime did not stop");
        File.WriteAllText(path, failure == null
            ? "PASS: tray; notification; configured devices; Core mode; Identify transitions; issues; close/minimize; shutdown."
            : $"FAIL: {failure}");
        return failure == null ? 0 : 1;
    }

    /// <summary>
    /// Throwing stops the script at the first failing check, with its message as the failure.
    /// </summary>
    private static void Check(bool condition, string message)
    {
        if (!condition) throw new Exception(message);
    }

    private static void SavePreview(Window window, string path)
    {
        FrameworkElement panel = (FrameworkElement)window.Content;
        // Forces layout so ActualWidth and ActualHeight are current before the bitmap is sized.
        panel.UpdateLayout();
        // Adds a 24 px margin on each side: a 300×200 panel gives a 348×248 image, with the panel
        // drawn at (24, 24).
        var size = new Size(Math.Ceiling(panel.ActualWidth + 48), Math.Ceiling(panel.ActualHeight + 48));
        var drawing = new DrawingVisual();
        using (DrawingContext context = drawing.RenderOpen())
            context.DrawRectangle(new VisualBrush(panel), null, new Rect(24, 24, panel.ActualWidth, panel.ActualHeight));
        // At 96 DPI one WPF unit maps to one pixel, so the size above is in pixels.
        var bitmap = new RenderTargetBitmap((int)size.Width, (int)size.Height, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(drawing);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using FileStream stream = File.Create(path);
        encoder.Save(stream);
    }
}
