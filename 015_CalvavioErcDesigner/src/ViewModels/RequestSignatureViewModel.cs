/*
 * Backs a dialog that asks the user for a signing code. It shows a QR image decoded from PNG bytes
 * and offers to open or copy the signing URL. It then checks the typed code before the caller
 * reads Serial and CertificateNonce. digitsOnly switches between two modes. In digits mode, the
 * code must be exactly codeSymbolCount digits. Otherwise the dialog counts as an offline
 * certificate and expects a 25- or 30-character activation code. Serial raises change events for
 * itself and for IsSerialValid, so validation feedback follows each edit.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using Calvavio.ErcDesigner.Helpers;

namespace Calvavio.ErcDesigner.ViewModels;

public class RequestSignatureViewModel : INotifyPropertyChanged
{
    private BitmapImage? _qrImage;
    private string? _serial;
    private readonly string _certificateNonce;
    private readonly string? _qrRequestReason;
    private readonly string? _signingUrl;
    readonly int _codeSymbolCount;
    readonly bool _digitsOnly;

    public event PropertyChangedEventHandler? PropertyChanged;

    public RequestSignatureViewModel(
        byte[] pngQrCode,
        string certificateNonce,
        string? qrRequestReason,
        string? signingUrl,
        int codeSymbolCount = 8,
        bool digitsOnly = true)
    {
        _certificateNonce = certificateNonce;
        // The PNG is decoded at once in the constructor, so invalid bytes make construction fail.
        _qrImage = LoadImage(pngQrCode);
        _qrRequestReason = qrRequestReason;
        _signingUrl = signingUrl;
        _codeSymbolCount = codeSymbolCount;
        _digitsOnly = digitsOnly;
    }

    protected void OnPropertyChanged([CallerMemberName] string? name = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    public string? SigningUrl => _signingUrl;
    public BitmapImage? QrImage
    {
        get => _qrImage;
        private set
        {
            if (_qrImage != value)
            {
                _qrImage = value;
                OnPropertyChanged();
            }
        }
    }

    public string? Serial
    {
        get => _serial;
        set
        {
            if (_serial == value)
                return;

            _serial = value;
            OnPropertyChanged(nameof(Serial));
            // IsSerialValid is computed from _serial, so it must be announced whenever Serial
            // changes.
            OnPropertyChanged(nameof(IsSerialValid));
        }
    }

    public string? QrRequestReason => _qrRequestReason;
    public bool IsOfflineCertificate => !_digitsOnly;
    /// <summary>
    /// An offline certificate returns 0 as the maximum length, and only the digits mode has a fixed
    /// length.
    /// </summary>
    public int CodeMaxLength => IsOfflineCertificate ? 0 : _codeSymbolCount;

    public string CodeEntryInstruction => IsOfflineCertificate
        ? "Enter the activation code shown in the cloud portal:"
        : "Enter the 8-digit code shown on the signing page:";

    public string InvalidCodeMessage => IsOfflineCertificate
        ? "Please enter the complete activation code shown in the cloud portal."
        : "Please enter a valid 8-digit serial number.";

    public bool IsSerialValid
    {
        get
        {
            if (string.IsNullOrWhiteSpace(_serial))
                return false;

            // Example: with the default 8 symbols, "12345678" passes, while "1234567" and
            // "1234567A" fail.
            if (_digitsOnly)
                return _serial.Length == _codeSymbolCount && _serial.All(char.IsDigit);

            // Hyphens and whitespace are removed before counting, so grouped input such as blocks
            // joined by "-" is accepted.
            var code = _serial.Where(c => c != '-' && !char.IsWhiteSpace(c)).ToArray();
            // The check ignores case: each character must be in the listed alphabet, or be I, L or
            // O.
            return (code.Length == 25 || code.Length == 30) &&
                   code.All(c => "0123456789ABCDEFGHJKMNPQRSTVWXYZ".Contains(char.ToUpperInvariant(c)) ||
                                 char.ToUpperInvariant(c) is 'I' or 'L' or 'O');
        }
    }

    public string CertificateNonce => _certificateNonce;

    static BitmapImage? LoadImage(byte[] png)
    {
        using var stream = new MemoryStream(png);
        var bitmap = new BitmapImage();
        bitmap.BeginInit();
        // OnLoad reads the whole image while EndInit runs, so the stream can be disposed when the
        // method returns.
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        bitmap.StreamSource = stream;
        bitmap.EndInit();
        bitmap.Freeze(); // allow use from another thread if needed
        return bitmap;
    }

    public void OpenSigningUrl()
    {
        if (string.IsNullOrWhiteSpace(SigningUrl))
            return;

        try
        {
            // UseShellExecute hands the URL to the shell, which opens it with the default handler.
            // A failure is shown in a message box rather than thrown.
            Process.Start(new ProcessStartInfo
            {
                FileName = SigningUrl,
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            RadMessageBox.Show("Could not open browser.\n\n" + ex.Message, MessageBoxButton.OK, false);
        }
    }

    public void CopySigningUrl()
    {
        if (!string.IsNullOrWhiteSpace(SigningUrl))
            Clipboard.SetText(SigningUrl);
    }

    /// <summary>
    /// Wraps an Action as an ICommand. With no predicate, CanExecute is always true. The owner must
    /// call RaiseCanExecuteChanged itself when the predicate's result may change.
    /// </summary>
    public sealed class RelayCommand : ICommand
    {
        private readonly Action _execute;
        private readonly Func<bool>? _canExecute;

        public RelayCommand(Action execute, Func<bool>? canExecute = null)
        {
            _execute = execute;
            _canExecute = canExecute;
        }

        public bool CanExecute(object? parameter) => _canExecute?.Invoke() ?? true;
        public void Execute(object? parameter) => _execute();

        public event EventHandler? CanExecuteChanged;

        public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }
}
