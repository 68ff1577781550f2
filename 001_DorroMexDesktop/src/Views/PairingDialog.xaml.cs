/*
 * Runs the two sides of device pairing through the agent API. One path asks the agent for a
 * one-time code scoped by the "all services" box and a comma-separated slug list, then shows the
 * code, its local expiry time and a QR image of a pairing URL that carries it; _lastCode keeps
 * that code for the copy button. The other path normalizes a typed or pasted code or URL, sends it
 * to the agent and, on success, sets PairedSuccessfully and closes with a true dialog result.
 * Failures while creating a code show a message box; failures while accepting one show status text
 * and leave the dialog open.
 */
using System.Windows;
using System.Windows.Media.Imaging;
using QRCoder;
using System.IO;
using System.Linq;
using DorroMex.Desktop.Services;
using DorroMex.Protocol.Models;

namespace DorroMex.Desktop.Views;

public partial class PairingDialog : Window
{
    private readonly AgentApiClient _api;
    /// <summary>
    /// Set only after a successful create, so Copy does nothing until a code exists.
    /// </summary>
    private string? _lastCode;

    public bool PairedSuccessfully { get; private set; }

    public PairingDialog(AgentApiClient api)
    {
        InitializeComponent();
        _api = api;
    }

    private async void OnCreateCodeClick(object sender, RoutedEventArgs e)
    {
        try
        {
            var all = ChkAllServices.IsChecked == true;
            // Empty and blank parts are dropped, so "backup, ,sync" gives ["backup", "sync"]; the
            // list is sent even when the all-services box is checked.
            var slugs = (TxtAllowedSlugs.Text ?? string.Empty)
                .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .ToList();

            var result = await _api.CreatePairingCodeAsync(new PeerAclScope(all, slugs, null));
            _lastCode = result.PairingCode;
            TxtGeneratedCode.Text = result.PairingCode;
            // The agent returns the expiry in UTC; it is shown in local time as hours, minutes and
            // seconds.
            TxtCodeExpiry.Text = $"Son geçerlilik: {result.ExpiresAtUtc.ToLocalTime():HH:mm:ss} (tek kullanımlık)";

            // Generate and show QR
            using QRCodeGenerator qrGenerator = new();
            using QRCodeData qrCodeData = qrGenerator.CreateQrCode("odaxconnect://pair?code=" + result.PairingCode, QRCodeGenerator.ECCLevel.M);
            // QRCoder draws 8 pixels per module and keeps the quiet-zone border around the code.
            var pngBytes = new PngByteQRCode(qrCodeData).GetGraphic(8, drawQuietZones: true);

            var bitmap = new BitmapImage();
            using (var stream = new MemoryStream(pngBytes))
            {
                bitmap.BeginInit();
                // OnLoad decodes the image during EndInit, so the bitmap stays usable after the
                // using block disposes the memory stream.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.StreamSource = stream;
                bitmap.EndInit();
            }
            ImgQr.Source = bitmap;
            CodeResultPanel.Visibility = Visibility.Visible;
        }
        catch (Exception ex)
        {
            // On failure the earlier code, QR and panel stay as they were.
            MessageBox.Show(ex.Message, "Eşleştirme Hatası", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void OnCopyCodeClick(object sender, RoutedEventArgs e)
    {
        if (!string.IsNullOrWhiteSpace(_lastCode))
            Clipboard.SetText(_lastCode);
    }

    private async void OnAcceptCodeClick(object sender, RoutedEventArgs e)
    {
        try
        {
            var raw = NormalizePairingCodeInput(TxtEnterCode.Text);
            // Reached for blank input and for a URL whose code= value is empty.
            if (string.IsNullOrWhiteSpace(raw))
            {
                TxtAcceptStatus.Text = "Lütfen geçerli bir eşleştirme kodu girin (örn: IXSATRO-3MAC-ZPUY veya 3MACZPUY).";
                return;
            }

            var peer = await _api.AcceptPairingCodeAsync(raw);
            // Set before the message box, so the caller sees success however the dialog closes
            // afterwards.
            PairedSuccessfully = true;
            TxtAcceptStatus.Text = $"Başarıyla eşleşildi: {peer.PeerDeviceName} ({peer.PeerDeviceId})";
            MessageBox.Show($"'{peer.PeerDeviceName}' cihazıyla eşleşme tamamlandı!", "Başarılı", MessageBoxButton.OK, MessageBoxImage.Information);
            DialogResult = true;
            Close();
        }
        catch (Exception ex)
        {
            // The dialog stays open, so the user can correct the code and try again.
            TxtAcceptStatus.Text = "Hata: " + ex.Message;
        }
    }

    /// <summary>Supports pasted URLs and short codes.</summary>
    internal static string NormalizePairingCodeInput(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return string.Empty;

        var s = raw.Trim();
        var codeKey = "code=";
        // The key is matched anywhere and in any case, so both a full pairing URL and a bare query
        // string work.
        var idx = s.IndexOf(codeKey, StringComparison.OrdinalIgnoreCase);
        if (idx >= 0)
            s = s[(idx + codeKey.Length)..].Split('&')[0];

        // Drops dashes, spaces and other separators, and upper-cases the rest before the length
        // checks below.
        var alnum = new string(s.ToUpperInvariant().Where(char.IsLetterOrDigit).ToArray());

        // A full code, with or without separators ("ixsatro3maczpuy"), keeps its last 8 characters.
        if (alnum.StartsWith("IXSATRO", StringComparison.Ordinal) && alnum.Length == 15)
            alnum = alnum[7..];

        // Exactly 8 letters or digits become a full code: "3mac zpuy" gives "IXSATRO-3MAC-ZPUY".
        if (alnum.Length == 8)
            return $"IXSATRO-{alnum[..4]}-{alnum[4..]}";

        // Other lengths return the trimmed, upper-cased text with its separators kept.
        return s.Trim().ToUpperInvariant();
    }
}
