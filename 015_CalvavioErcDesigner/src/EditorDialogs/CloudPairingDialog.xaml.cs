/*
 * Shows a pairing code, its verification address and a QR code for the complete address. It then
 * polls the cloud login service until pairing succeeds, fails, expires or is cancelled, and leaves
 * the outcome in Result. Polling starts when the window loads, under a token linked to the
 * caller's token. Closing the window cancels that token and records a cancellation unless a final
 * result was already reached. Once a final result is shown, the cancel button reads Close.
 */
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Calvavio.ErcDesigner.Services.Cloud;
using QRCoder;

namespace Calvavio.ErcDesigner.EditorDialogs;

public partial class CloudPairingDialog : Window {
  private readonly CloudLoginService _service;
  private readonly CloudLoginService.CloudPairingStart _start;
  private readonly bool _browserOpened;
  /// <summary>
  /// Linked into _dialogCancellation, so either the caller or closing the window stops polling.
  /// </summary>
  private readonly CancellationToken _externalCancellation;
  /// <summary>
  /// Created on load and disposed on close, so it is null before loading and after closing, hence
  /// the null-conditional calls.
  /// </summary>
  private CancellationTokenSource? _dialogCancellation;
  /// <summary>
  /// Set on final success, failure or expiry, so a later close keeps that result instead of
  /// recording a cancellation.
  /// </summary>
  private bool _completed;

  internal CloudPairingDialog(
    CloudLoginService service,
    CloudLoginService.CloudPairingStart start,
    bool browserOpened,
    CancellationToken externalCancellation)
  {
    _service = service;
    _start = start;
    _browserOpened = browserOpened;
    _externalCancellation = externalCancellation;

    InitializeComponent();
    UserCodeText.Text = start.UserCode;
    VerificationUriText.Text = start.VerificationUri;
    QrImage.Source = CreateQrImage(start.VerificationUriComplete);
    UpdateRemainingTime();
  }

  /// <summary>
  /// By the time the window has closed this is never null: it holds a success, a failure code or
  /// PAIRING_CANCELLED.
  /// </summary>
  public CloudLoginResult? Result { get; private set; }

  private async void Window_Loaded(object sender, RoutedEventArgs e) {
    _dialogCancellation = CancellationTokenSource.CreateLinkedTokenSource(_externalCancellation);
    await RunPairingAsync(_dialogCancellation.Token);
  }

  private void Window_Closed(object? sender, EventArgs e) {
    // Cancelling before disposing makes a pending delay or poll end with
    // OperationCanceledException, which RunPairingAsync absorbs.
    _dialogCancellation?.Cancel();
    _dialogCancellation?.Dispose();
    _dialogCancellation = null;
    if (!_completed) {
      // The ??= keeps a cancellation already recorded by the cancel button.
      Result ??= CloudLoginResult.Fail("PAIRING_CANCELLED");
    }
  }

  private async Task RunPairingAsync(CancellationToken cancellationToken) {
    try {
      StatusText.Text = _browserOpened
        ? "A browser window was opened. Finish linking in Calvavio Cloud; this window will confirm the result."
        : "Scan the QR code or enter the code on another device to finish linking.";

      // The server interval is clamped to 2 to 30 seconds, so 1 becomes 2 and 45 becomes 30. The
      // first poll waits one full interval.
      TimeSpan pollDelay = TimeSpan.FromSeconds(Math.Clamp(_start.PollIntervalSeconds, 2, 30));
      DateTime nextPollAt = DateTime.UtcNow.Add(pollDelay);
      // The loop ticks about once a second to refresh the countdown, and polls only after
      // nextPollAt has passed.
      while (DateTime.UtcNow < _start.ExpiresAtUtc) {
        cancellationToken.ThrowIfCancellationRequested();
        UpdateRemainingTime();

        if (DateTime.UtcNow < nextPollAt) {
          await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken);
          continue;
        }

        var complete = await _service.PollPairingAsync(_start, cancellationToken);
        // A pending reply reschedules using the server's RetryAfterSeconds, raised to at least 2
        // seconds and not capped here. For example, 0 gives a 2 second wait.
        if (complete?.IsPending == true) {
          pollDelay = TimeSpan.FromSeconds(Math.Max(complete.RetryAfterSeconds, 2));
          nextPollAt = DateTime.UtcNow.Add(pollDelay);
          continue;
        }

        // Both the success flag and a linked status are required. A null reply, or success without
        // a link, falls through to failure with the reply's error or PAIRING_FAILED.
        if (complete?.Success == true && complete.Status?.IsLinked == true) {
          Result = CloudLoginResult.Ok(complete.Status.Email, complete.Status.HasDesignerAi);
          _completed = true;
          StatusText.Text = "Server linked successfully. Finish assigning its license in Calvavio Cloud.";
          ExpiresText.Text = "You can close this window when you return to Designer.";
          CancelButton.Content = "Close";
          return;
        }

        Result = CloudLoginResult.Fail(complete?.Error ?? "PAIRING_FAILED");
        _completed = true;
        StatusText.Text = PairingErrorText(Result.Error);
        ExpiresText.Text = "";
        CancelButton.Content = "Close";
        return;
      }

      Result = CloudLoginResult.Fail("PAIRING_EXPIRED");
      _completed = true;
      StatusText.Text = "This pairing code has expired. Close this window and start again.";
      ExpiresText.Text = "";
      CancelButton.Content = "Close";
    } catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) {
      Result ??= CloudLoginResult.Fail("PAIRING_CANCELLED");
    }
  }

  private void CopyCodeButton_Click(object sender, RoutedEventArgs e) {
    try {
      // Clipboard access can throw, so any exception shows a fallback message instead of failing.
      Clipboard.SetText(_start.UserCode ?? string.Empty);
      StatusText.Text = "Pairing code copied.";
    } catch {
      StatusText.Text = "The code could not be copied. You can enter it manually.";
    }
  }

  private void CancelButton_Click(object sender, RoutedEventArgs e) {
    // Set before Close so that the ??= in Window_Closed leaves it unchanged. After a final result
    // it keeps that result.
    Result ??= CloudLoginResult.Fail("PAIRING_CANCELLED");
    Close();
  }

  private void UpdateRemainingTime() {
    var remaining = _start.ExpiresAtUtc - DateTime.UtcNow;
    if (remaining < TimeSpan.Zero) {
      remaining = TimeSpan.Zero;
    }
    // Rounds up, so 90 seconds left shows 2 minute(s) and 10 seconds shows 1. At or past expiry it
    // shows 0.
    ExpiresText.Text = $"Code expires in {Math.Ceiling(remaining.TotalMinutes):0} minute(s).";
  }

  private static BitmapImage CreateQrImage(string value) {
    using var generator = new QRCodeGenerator();
    // ECC level Q lets the code be read even with part of the image damaged.
    using var data = generator.CreateQrCode(value, QRCodeGenerator.ECCLevel.Q, false, false, QRCodeGenerator.EciMode.Default, -1);
    using var qrCode = new PngByteQRCode(data);
    // Renders 12 pixels per module, including the quiet zone.
    using var stream = new MemoryStream(qrCode.GetGraphic(12, true));
    var image = new BitmapImage();
    image.BeginInit();
    // OnLoad reads the whole stream during EndInit, so the stream can be disposed on return.
    // Freeze makes the image read-only and usable from other threads.
    image.CacheOption = BitmapCacheOption.OnLoad;
    image.StreamSource = stream;
    image.EndInit();
    image.Freeze();
    return image;
  }

  /// <summary>
  /// Codes the pairing flow can report are handled here. Any other code goes to the service's
  /// shared link error text.
  /// </summary>
  private static string PairingErrorText(string? error) => error switch {
    "CORE_NOT_CONNECTED" => "Designer lost its connection to Core. Reconnect and start pairing again.",
    "CORE_CONNECTION_FAILED" => "Designer could not ask Core for the pairing result.",
    "PAIRING_EXPIRED" => "This pairing code has expired. Close this window and start again.",
    "ACTIVATION_KEY_REQUIRED" => "This Calvavio Core does not have an active license to link.",
    _ => CloudLoginService.LinkErrorText(error)
  };
}
