using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using Calvavio.ErcDesigner.Helpers;

namespace Calvavio.ErcDesigner.ViewModels;

/// <summary>
/// Backing model for the Request Signature dialog. Holds the QR code image, the
/// signature URL, the current serial entry, and validation state.
/// </summary>
public class RequestSignatureViewModel : INotifyPropertyChanged
{
    BitmapImage _qrImage;
    string _serial;

    // Certificate nonce from the license request — display only
    readonly string _certificateNonce;
    readonly string _qrRequestReason;
    readonly string _signingUrl;
    readonly int _codeSymbolCount;
    readonly bool _digitsOnly;

    public event PropertyChangedEventHandler PropertyChanged;

    /// <param name="pngQrCode">PNG bytes of the QR code. The bitmap is loaded
    /// immediately and frozen.</param>
    /// <param name="certificateNonce">Nonce shown for display only.</param>
    /// <param name="qrRequestReason">Reason shown with the QR code.</param>
    /// <param name="signingUrl">URL opened by the Sign button.</param>
    /// <param name="codeSymbolCount">Code length for digit certificates.</param>
    /// <param name="digitsOnly">True for digit certificates; false uses
    /// the offline Crockford Base32 code alphabet.</param>
    public RequestSignatureViewModel(byte[] pngQrCode,
                                      string certificateNonce,
                                      string qrRequestReason,
                                      string signingUrl,
                                      int codeSymbolCount = 8,
                                      bool digitsOnly = true)
    {
        _certificateNonce = certificateNonce;
        _qrImage = LoadImage(pngQrCode);
        _qrRequestReason = qrRequestReason;
        _signingUrl = signingUrl;
        _codeSymbolCount = codeSymbolCount;
        _digitsOnly = digitsOnly;
    }

    protected void OnPropertyChanged([CallerMemberName] string name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    /// <summary>The signing URL.</summary>
    public string SigningUrl => _signingUrl;

    public BitmapImage QrImage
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

    /// <summary>
    /// The activation code entered by the operator — typically 8 digits.
    /// The setter also raises a change notification for <see cref="IsSerialValid"/>.
    /// </summary>
    public string Serial
    {
        get => _serial;
        set
        {
            if (_serial != value)
            {
                _serial = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(IsSerialValid));
            }
        }
    }

    /// <summary>
    /// Reason shown with the QR code.
    /// </summary>
    public string QrRequestReason => _qrRequestReason;
    public bool IsOfflineCertificate => !_digitsOnly;
    /// <summary>
    /// Zero means no length limit in a TextBox, so offline codes rely on IsSerialValid for length.
    /// </summary>
    public int CodeMaxLength => IsOfflineCertificate ? 0 : _codeSymbolCount;
    /// <summary>
    /// The digit instruction and message always say 8 digits, even if codeSymbolCount is different.
    /// </summary>
    public string CodeEntryInstruction => IsOfflineCertificate
        ? "Enter the activation code shown in the cloud portal:"
        : "Enter the 8-digit code shown on the signing page:";
    public string InvalidCodeMessage => IsOfflineCertificate
        ? "Please enter the complete activation code shown in the cloud portal."
        : "Please enter a valid 8-digit serial number.";

    /// <summary>
    /// Digit certificates need exactly the configured number of digits.
    /// Offline Base32 certificates need 25 or 30 symbols; hyphens and
    /// whitespace are ignored.
    /// </summary>
    public bool IsSerialValid
    {
        get
        {
            if (string.IsNullOrWhiteSpace(_serial))
                return false;

            if (_digitsOnly)
            {
                // The digit path checks the raw text, so hyphens or spaces make it invalid here.
                return _serial.Length == _codeSymbolCount
                    && _serial.All(char.IsDigit);
            }

            var symbols = _serial.Where(c => c != '-' && !char.IsWhiteSpace(c)).ToArray();
            // Accepts 25 or 30 symbols from the Crockford alphabet without U, plus I, L and O,
            // which the dialog's formatter maps to 1 and 0.
            return symbols.Length is 25 or 30
                && symbols.All(c =>
                    "0123456789ABCDEFGHJKMNPQRSTVWXYZ".Contains(char.ToUpperInvariant(c))
                    || (char.ToUpperInvariant(c)
                        is 'I' or 'L' or 'O'));
        }
    }

    /// <summary>
    /// Display-only certificate nonce from your license request.
    /// </summary>
    public string CertificateNonce => _certificateNonce;

    static BitmapImage LoadImage(byte[] png)
    {
        using var ms = new MemoryStream(png);
        var bmp = new BitmapImage();
        bmp.BeginInit();
        // The whole PNG is decoded here, so the stream can be disposed and a bad byte array throws
        // in the constructor.
        bmp.CacheOption = BitmapCacheOption.OnLoad;
        bmp.StreamSource = ms;
        bmp.EndInit();
        bmp.Freeze();
        return bmp;
    }

    public void OpenSigningUrl()
    {
        // A blank URL does nothing. Errors from the shell are shown rather than thrown.
        if (string.IsNullOrWhiteSpace(SigningUrl)) return;
        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = SigningUrl,
                UseShellExecute = true
            });
        }
        catch (System.Exception ex)
        {
            RadMessageBox.Show($"Could not open browser.\n\n{ex.Message}", MessageBoxButton.OK);
        }
    }

    /// <summary>Copies the signing URL so you can paste it manually if needed.</summary>
    public void CopySigningUrl()
    {
        if (string.IsNullOrWhiteSpace(SigningUrl)) return;
        // Clipboard.SetText can throw if another process holds the clipboard. The dialog catches
        // that.
        Clipboard.SetText(SigningUrl);
    }

    /// <summary>Minimal <see cref="ICommand"/> implementation.</summary>
    public sealed class RelayCommand : ICommand
    {
        readonly System.Action _execute;
        readonly System.Func<bool> _canExecute;

        public RelayCommand(System.Action execute, System.Func<bool> canExecute = null)
        {
            _execute = execute;
            _canExecute = canExecute;
        }

        /// <summary>
        /// With no canExecute delegate the command is always enabled.
        /// </summary>
        public bool CanExecute(object parameter) => _canExecute?.Invoke() ?? true;
        public void Execute(object parameter) => _execute();

        public event System.EventHandler CanExecuteChanged;

        /// <summary>Raises CanExecuteChanged so bound controls re-query CanExecute.</summary>
        public void RaiseCanExecuteChanged()
            => CanExecuteChanged?.Invoke(this, System.EventArgs.Empty);
    }
}
