/*
 * Shows a pairing code, its verification address and a QR code, then polls the cloud login service
 * until pairing succeeds, fails, expires or is cancelled, and leaves the outcome in Result. The
 * constructor fills in the display, and Window_Loaded starts the poll loop under a cancellation
 * source linked to the caller's token. Window_Closed cancels that source and records a
 * cancellation if nothing else was recorded. The loop wakes every second to refresh the countdown,
 * but calls PollPairingAsync only once nextPollAt has passed. Result and _completed are shared by
 * the loop, the Cancel button and the close handler.
 */
using System;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Threading;
using System.Threading.Tasks;
using Calvavio.ErcDesigner.Services.Cloud;
using QRCoder;

namespace Calvavio.ErcDesigner.EditorDialogs;

public partial class CloudPairingDialog : Window
{
    readonly CloudLoginService _service;
    readonly CloudLoginService.CloudPairingStart _start;
    readonly bool _browserOpened;
    readonly CancellationToken _externalCancellation;
    CancellationTokenSource _dialogCancellation;
    /// <summary>
    /// Set once the loop reaches success, failure or expiry, so closing afterwards does not record
    /// a cancellation.
    /// </summary>
    bool _completed;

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

    public CloudLoginResult Result { get; private set; }

    async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        // Linked to the caller's token, so either that token or Window_Closed stops polling.
        _dialogCancellation = CancellationTokenSource.CreateLinkedTokenSource(_externalCancellation);
        await RunPairingAsync(_dialogCancellation.Token);
    }

    void Window_Closed(object sender, EventArgs e)
    {
        _dialogCancellation?.Cancel();
        _dialogCancellation?.Dispose();
        _dialogCancellation = null;
        // A Result already set by the loop or the Cancel button is kept.
        if (!_completed && Result is null)
        {
            Result = CloudLoginResult.Fail("PAIRING_CANCELLED");
        }
    }

    async Task RunPairingAsync(CancellationToken cancellationToken)
    {
        try
        {
            StatusText.Text = _browserOpened
                ? "A browser window was opened. Finish linking in Calvavio Cloud; this window will confirm the result."
                : "Scan the QR code or enter the code on another device to finish linking.";
            // A reported interval of 1 becomes 2 and one of 60 becomes 30. The first poll waits
            // this long.
            int intervalSeconds = Math.Clamp(_start.PollIntervalSeconds, 2, 30);
            var nextPollAt = DateTime.UtcNow.AddSeconds(intervalSeconds);

            while (DateTime.UtcNow < _start.ExpiresAtUtc)
            {
                cancellationToken.ThrowIfCancellationRequested();
                UpdateRemainingTime();
                if (DateTime.UtcNow < nextPollAt)
                {
                    // The delay observes the token, so closing the window ends the wait with
                    // OperationCanceledException, which the catch below handles.
                    await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken);
                    continue;
                }
                CloudLoginService.CloudPairingComplete completion =
                    await _service.PollPairingAsync(_start, cancellationToken);
                if (completion?.IsPending == true)
                {
                    // A pending reply sets the next wait from RetryAfterSeconds with a floor of 2
                    // seconds and no 30-second ceiling.
                    intervalSeconds = Math.Max(completion.RetryAfterSeconds, 2);
                    nextPollAt = DateTime.UtcNow.AddSeconds(intervalSeconds);
                    continue;
                }

                // Success needs both the success flag and a linked status. Any other non-pending
                // reply, including null, is treated as a failure.
                if (completion?.Success == true && completion.Status?.IsLinked == true)
                {
                    Result = CloudLoginResult.Ok(completion.Status.Email, completion.Status.HasDesignerAi);
                    _completed = true;
                    StatusText.Text = "Server linked successfully. Finish assigning its license in Calvavio Cloud.";
                    ExpiresText.Text = "You can close this window when you return to Designer.";
                    CancelButton.Content = "Close";
                    return;
                }

                // A null reply or a missing error code becomes PAIRING_FAILED.
                Result = CloudLoginResult.Fail(completion?.Error ?? "PAIRING_FAILED");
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
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // The catch filter only covers cancellation of this dialog's token, and ??= keeps any
            // outcome already recorded.
            Result ??= CloudLoginResult.Fail("PAIRING_CANCELLED");
        }
    }

    void CopyCodeButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Clipboard access can throw while another process holds the clipboard, so a failure
            // is reported in the status text.
            Clipboard.SetText(_start.UserCode ?? string.Empty);
            StatusText.Text = "Pairing code copied.";
        }
        catch
        {
            StatusText.Text = "The code could not be copied. You can enter it manually.";
        }
    }

    void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        // Keeps a success or failure that was already recorded, so Close after completion does not
        // overwrite it.
        if (Result is null)
        {
            Result = CloudLoginResult.Fail("PAIRING_CANCELLED");
        }
        Close();
    }

    void UpdateRemainingTime()
    {
        var remaining = _start.ExpiresAtUtc - DateTime.UtcNow;
        if (remaining < TimeSpan.Zero)
        {
            remaining = TimeSpan.Zero;
        }
        // Rounds up: 90 seconds left is 1.5 minutes, shown as "2 minute(s)". Past expiry it shows
        // 0.
        ExpiresText.Text = $"Code expires in {Math.Ceiling(remaining.TotalMinutes):0} minute(s).";
    }

    static BitmapImage CreateQrImage(string value)
    {
        using var generator = new QRCodeGenerator();
        using QRCodeData data = generator.CreateQrCode(value, QRCodeGenerator.ECCLevel.Q);
        using var code = new PngByteQRCode(data);
        byte[] png = code.GetGraphic(12);
        using var stream = new System.IO.MemoryStream(png);
        var image = new BitmapImage();
        image.BeginInit();
        // OnLoad reads the stream fully during EndInit, so disposing the stream afterwards is
        // fine. Freeze makes the image read-only and shareable across threads.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = stream;
        image.EndInit();
        image.Freeze();
        return image;
    }

    /// <summary>
    /// Maps the codes specific to pairing here and leaves all other codes to
    /// CloudLoginService.LinkErrorText.
    /// </summary>
    static string PairingErrorText(string error) => error switch
    {
        "CORE_NOT_CONNECTED" => "Designer lost its connection to Core. Reconnect and start pairing again.",
        "CORE_CONNECTION_FAILED" => "Designer could not ask Core for the pairing result.",
        "PAIRING_EXPIRED" => "This pairing code has expired. Close this window and start again.",
        "ACTIVATION_KEY_REQUIRED" => "This Calvavio Core does not have an active license to link.",
        _ => CloudLoginService.LinkErrorText(error)
    };
}
