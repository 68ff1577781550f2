/*
 * Code-behind for the main window: it binds the window to a MainViewModel, keeps the peer,
 * published-service and remote-service grids current by polling, and turns button clicks into
 * calls on the view model's API client. Every change follows the same path: read the selected grid
 * row or the form fields, call _vm.Api, then call RefreshUiAsync. A refresh reloads the view
 * model's data, restores each grid's selection by key, and fills the settings form from the agent
 * once per load. Two flags are shared across handlers: _configLoaded stops polling from
 * overwriting settings the user is editing, and _suppressSelectionSync keeps selection changes
 * made by code from rewriting the service form.
 */
using System.Diagnostics;
using Microsoft.Win32;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using DorroMex.Desktop.ViewModels;
using DorroMex.Core.Storage;
using DorroMex.Desktop.Services;
using DorroMex.Protocol.Models;
using DorroMex.Protocol;

namespace DorroMex.Desktop.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Holds the collections the grids show and the Api client that every action uses. It is also
    /// the DataContext, so XAML bindings read the same instance.
    /// </summary>
    private readonly MainViewModel _vm;
    /// <summary>
    /// Drives polling: it runs every 2 seconds while the window is visible and is stopped while it
    /// is hidden.
    /// </summary>
    private readonly DispatcherTimer _timer;
    /// <summary>
    /// Once true, later refreshes leave the settings fields alone, so typed edits survive polling.
    /// Only OpenSetupWizard sets it back to false.
    /// </summary>
    private bool _configLoaded;
    /// <summary>
    /// While true, OnPublishedServiceSelectionChanged returns at once. Set it around any selection
    /// change made by code.
    /// </summary>
    private bool _suppressSelectionSync;

    public MainWindow(MainViewModel viewModel)
    {
        InitializeComponent();
        _vm = viewModel;
        DataContext = _vm;
        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        // Each tick starts an async refresh on the UI thread.
        _timer.Tick += async (_, _) => await RefreshUiAsync();
        // The first refresh runs before the timer starts, so the window shows data without waiting
        // for the first 2-second tick.
        Loaded += async (_, _) =>
        {
            await RefreshUiAsync();
            _timer.Start();
        };
        // When the window is hidden, polling stops. When it becomes visible again, the window
        // refreshes at once and restarts the timer only if it is not already running.
        IsVisibleChanged += async (_, _) =>
        {
            if (IsVisible)
            {
                await RefreshUiAsync();
                if (!_timer.IsEnabled) _timer.Start();
            }
            else
            {
                _timer.Stop();
            }
        };
    }

    public void OpenSetupWizard()
    {
        // The wizard is modal and owned by this window. Fields are reloaded only when it reports
        // success (true).
        var wizard = new SetupWizardWindow(_vm.Api) { Owner = this };
        if (wizard.ShowDialog() == true)
        {
            // Config reload to sync fields
            _configLoaded = false;
            // This method is synchronous, so the refresh is started without being awaited.
            _ = RefreshUiAsync();
        }
    }

    private void OnOpenPortalClick(object sender, RoutedEventArgs e)
    {
        // UseShellExecute lets the shell open the address in the default browser instead of
        // treating it as an executable.
        Process.Start(new ProcessStartInfo("https://p2p.relay.example/portal") { UseShellExecute = true });
    }

    private async Task RefreshUiAsync()
    {
        // Selections are saved as keys, not object references, and matched again by key after the
        // reload. For a remote service the key joins peer id and slug, so peer "A1" with slug
        // "web" gives "A1|web".
        var selPeerId = (GridPeers.SelectedItem as PeerRowViewModel)?.PeerDeviceId;
        var selPubId = (GridPublished.SelectedItem as LocalServiceRecord)?.Id;
        var selRemKey = (GridRemote.SelectedItem as RemoteServiceBindingDto) is { } r ? r.PeerDeviceId + "|" + r.Slug : null;

        await _vm.RefreshAsync();

        // The flag stays set while selections are restored, and the finally resets it even if an
        // assignment throws. If a saved key no longer matches, FirstOrDefault gives null and that
        // grid's selection is cleared.
        _suppressSelectionSync = true;
        try
        {
            if (selPeerId != null) GridPeers.SelectedItem = _vm.Peers.FirstOrDefault(p => p.PeerDeviceId == selPeerId);
            if (selPubId != null) GridPublished.SelectedItem = _vm.PublishedServices.FirstOrDefault(s => s.Id == selPubId);
            if (selRemKey != null) GridRemote.SelectedItem = _vm.RemoteServices.FirstOrDefault(r => r.PeerDeviceId + "|" + r.Slug == selRemKey);
        }
        finally
        {
            _suppressSelectionSync = false;
        }

        // The offline banner is shown whenever the view model reports the agent is unreachable.
        BannerAgentOffline.Visibility = _vm.AgentReachable ? Visibility.Collapsed : Visibility.Visible;

        // Config is read only when the agent is reachable and not yet loaded. If GetConfigAsync
        // returns null, _configLoaded stays false and the next refresh tries again.
        if (_vm.AgentReachable && !_configLoaded)
        {
            var cfg = await _vm.Api.GetConfigAsync();
            if (cfg != null)
            {
                TxtCfgDeviceName.Text = cfg.DeviceName;
                TxtCfgServerUrl.Text = cfg.ServerUrl;
                TxtCfgInviteToken.Text = cfg.InviteToken ?? string.Empty;
                TxtCfgPrimaryStun.Text = $"{cfg.PrimaryStunHost}:{cfg.PrimaryStunPort}";
                // A range is shown only when min > 0 and max >= min. For example, 19450 and 19459
                // show "19450-19459", while 0 and 0 show an empty box, which OnSaveConfigClick
                // saves back as 0/0.
                TxtCfgUdpPortRange.Text = cfg.P2pUdpPortMin > 0 && cfg.P2pUdpPortMax >= cfg.P2pUdpPortMin
                    ? $"{cfg.P2pUdpPortMin}-{cfg.P2pUdpPortMax}"
                    : string.Empty;
                TxtCfgPublicIpHint.Text = cfg.PublicIpHint ?? string.Empty;
                ChkCfgSecondaryStun.IsChecked = cfg.EnableSecondaryStun;
                ChkCfgDailyRefresh.IsChecked = cfg.DailyRefreshEnabled;
                // The auto-start state comes from the helper, not from the agent config.
                ChkCfgAutoStart.IsChecked = Services.ServiceControlHelper.IsDesktopAutoStartEnabled();
                TxtCfgDailyRefreshTime.Text = DailyRefreshSchedule.FormatTime(cfg.DailyRefreshHour, cfg.DailyRefreshMinute);
                _configLoaded = true;
            }
        }
    }

    private void OnOpenWizardClick(object sender, RoutedEventArgs e)
    {
        OpenSetupWizard();
    }

    private void OnOpenPairingClick(object sender, RoutedEventArgs e)
    {
        // The refresh runs whatever the dialog returns, so pairings made in it appear at once.
        var dlg = new PairingDialog(_vm.Api) { Owner = this };
        dlg.ShowDialog();
        _ = RefreshUiAsync();
    }

    private async void OnConnectPeerClick(object sender, RoutedEventArgs e)
    {
        // With no peer row selected, the click does nothing.
        if (GridPeers.SelectedItem is not PeerRowViewModel peer) return;
        try
        {
            await _vm.Api.ConnectPeerAsync(peer.PeerDeviceId);
            await RefreshUiAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "P2P Bağlantı Hatası", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private async void OnEditPeerAclClick(object sender, RoutedEventArgs e)
    {
        if (GridPeers.SelectedItem is not PeerRowViewModel peer) return;
        // The prompt is prefilled with "*" when all shared services are allowed; otherwise it
        // shows the allowed slugs joined by ", ".
        var current = peer.OutboundAcl.AllSharedServices ? "*" : string.Join(", ", peer.OutboundAcl.AllowedServiceSlugs);
        var input = Microsoft.VisualBasic.Interaction.InputBox($"'{peer.PeerDeviceName}' cihazının erişebileceği servis kısa adlarını virgülle yazın (* = tüm paylaşılan servisler, boş = yetki yok):", "Servis Erişim Yetkisi (ACL)", current);
        if (input is null) return;
        var trimmed = input.Trim();
        // InputBox also gives empty text on Cancel, so an empty list is saved only once confirmed.
        if (trimmed.Length == 0 && MessageBox.Show($"'{peer.PeerDeviceName}' cihazının tüm servis erişimi kaldırılsın mı?", "Servis Erişim Yetkisi (ACL)", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        // "*" gives the all-services scope with an empty list. Any other text is split on commas,
        // trimmed, and stripped of empty entries, so " web, ssh,, " becomes ["web", "ssh"] and
        // confirmed empty text becomes an empty list. KeepAlive is passed on unchanged.
        var scope = trimmed == "*"
            ? new PeerAclScope(true, [])
            : new PeerAclScope(false, trimmed.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList());
        try
        {
            await _vm.Api.UpdatePeerAclAsync(peer.PeerDeviceId, scope, peer.KeepAlive);
            await RefreshUiAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "ACL Güncelleme Hatası", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void OnPublishedServiceSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Only a selection made by the user copies the row into the form.
        if (_suppressSelectionSync) return;
        if (GridPublished.SelectedItem is not LocalServiceRecord svc) return;
        TxtSvcName.Text = svc.Name;
        TxtSvcSlug.Text = svc.Slug;
        TxtSvcHost.Text = svc.TargetHost;
        TxtSvcPort.Text = svc.TargetPort.ToString();
        // These indexes follow the order of the ComboBox items in the XAML: Http, Https,
        // Tcp. Any other protocol is shown as Tcp.
        CmbSvcProtocol.SelectedIndex = svc.Protocol switch
        {
            ServiceProtocol.Http => 0,
            ServiceProtocol.Https => 1,
            _ => 2
        };
    }

    private void OnClearServiceFormClick(object sender, RoutedEventArgs e)
    {
        _suppressSelectionSync = true;
        try { GridPublished.SelectedItem = null; } finally { _suppressSelectionSync = false; }
        TxtSvcName.Text = string.Empty;
        TxtSvcSlug.Text = string.Empty;
        TxtSvcHost.Text = "127.0.0.1";
        TxtSvcPort.Text = string.Empty;
        CmbSvcProtocol.SelectedIndex = 0;
        TxtSvcName.Focus();
    }

    private async void OnToggleServiceEnabledClick(object sender, RoutedEventArgs e)
    {
        if (GridPublished.SelectedItem is not LocalServiceRecord svc) return;
        try
        {
            // Enabled is toggled by upserting the row's existing id and fields with only the
            // Enabled flag inverted.
            await _vm.Api.UpsertServiceAsync(svc.Id, svc.Name, svc.Slug, svc.TargetHost, svc.TargetPort, svc.Protocol, !svc.Enabled, svc.AcceptSelfSignedUpstreamTls);
            await RefreshUiAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async void OnAssignRemotePortClick(object sender, RoutedEventArgs e)
    {
        if (GridRemote.SelectedItem is not RemoteServiceBindingDto svc) return;
        // The prompt is prefilled with the current port. Cancel or non-numeric text fails
        // int.TryParse, and the click ends without a call. The range in the prompt is not checked
        // here; an exception from SetRemotePortAsync appears in a warning box.
        var input = Microsoft.VisualBasic.Interaction.InputBox($"'{svc.Name}' ({svc.PeerDeviceName}) servisi için özel yerel TCP portu girin (1024-65535):", "Özel Yerel Port Ata", svc.LocalTcpPort.ToString());
        if (!int.TryParse(input, out var assigned)) return;
        try
        {
            await _vm.Api.SetRemotePortAsync(svc.PeerDeviceId, svc.Slug, assigned);
            await RefreshUiAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Port Atama Hatası", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private async void OnRevokePeerClick(object sender, RoutedEventArgs e)
    {
        if (GridPeers.SelectedItem is not PeerRowViewModel peer) return;
        // Revoking goes ahead only after the user answers Yes.
        var result = MessageBox.Show($"'{peer.PeerDeviceName}' cihazının eşleştirmesini iptal etmek istediğinize emin misiniz? Aktif tüneller anında kapatılacaktır.", "Eşleştirmeyi İptal Et", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (result != MessageBoxResult.Yes) return;
        try
        {
            await _vm.Api.RevokePeerAsync(peer.PeerDeviceId);
            await RefreshUiAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void OnApplyTemplateClick(object sender, RoutedEventArgs e)
    {
        // The template slug comes from the clicked button's Tag. A slug that matches no
        // QuickServiceTemplates entry is ignored, and the protocol index uses the same order as
        // the selection handler.
        if (sender is not Button btn || btn.Tag is not string slug) return;
        var t = QuickServiceTemplates.All.FirstOrDefault(x => x.Slug == slug);
        if (t is null) return;
        TxtSvcName.Text = t.Name;
        TxtSvcSlug.Text = t.Slug;
        TxtSvcHost.Text = t.DefaultHost;
        TxtSvcPort.Text = t.DefaultPort.ToString();
        CmbSvcProtocol.SelectedIndex = t.Protocol switch
        {
            ServiceProtocol.Http => 0,
            ServiceProtocol.Https => 1,
            _ => 2
        };
    }

    private async void OnAddServiceClick(object sender, RoutedEventArgs e)
    {
        // The port must parse as an int; its range is not checked here.
        if (!int.TryParse(TxtSvcPort.Text, out var port))
        {
            MessageBox.Show("Geçerli bir port numarası girin.", "Uyarı", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The protocol is parsed case-insensitively from the selected ComboBoxItem's content text,
        // so those texts must match ServiceProtocol names. With no item selected, it falls back to
        // "Http".
        var proto = Enum.Parse<ServiceProtocol>((CmbSvcProtocol.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Content?.ToString() ?? "Http", true);

        try
        {
            // The id is always null here. The last argument is true only for Https.
            await _vm.Api.UpsertServiceAsync(null, TxtSvcName.Text.Trim(), TxtSvcSlug.Text.Trim(), TxtSvcHost.Text.Trim(), port, proto, true, proto == ServiceProtocol.Https);
            await RefreshUiAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Servis Eklenemedi", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private async void OnDeleteServiceClick(object sender, RoutedEventArgs e)
    {
        if (GridPublished.SelectedItem is not LocalServiceRecord svc) return;
        try
        {
            // The row is deleted by its Id, and the grid then refreshes.
            await _vm.Api.DeleteServiceAsync(svc.Id);
            await RefreshUiAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void OnOpenRemoteHostUrlClick(object sender, RoutedEventArgs e)
    {
        // The browser opens only when the row has a non-blank URL; OpenUrl ignores any failure to
        // launch it.
        if (GridRemote.SelectedItem is RemoteServiceBindingDto svc && !string.IsNullOrWhiteSpace(svc.HostUrl))
            OpenUrl(svc.HostUrl);
    }

    private void OnOpenRemoteLocalhostUrlClick(object sender, RoutedEventArgs e)
    {
        if (GridRemote.SelectedItem is RemoteServiceBindingDto svc && !string.IsNullOrWhiteSpace(svc.LocalhostUrl))
            OpenUrl(svc.LocalhostUrl);
    }

    private void OnCopyRemoteTcpClick(object sender, RoutedEventArgs e)
    {
        // The endpoint text is copied as it is.
        if (GridRemote.SelectedItem is RemoteServiceBindingDto svc)
            Clipboard.SetText(svc.LocalTcpEndpoint);
    }

    private async void OnSaveConfigClick(object sender, RoutedEventArgs e)
    {
        try
        {
            // The text is split at ':'. The first part is the host, and the second part gives the
            // port only if it parses. So "h:3478" gives h and 3478, while "h" alone uses
            // ProtocolConstants.DefaultStunPort. The literal after ?? is used only when Text is
            // null.
            var stunParts = (TxtCfgPrimaryStun.Text ?? "stun.relay.example:3478").Split(':', StringSplitOptions.None);
            var primaryStunHost = stunParts[0].Trim();
            var primaryPort = stunParts.Length > 1 && int.TryParse(stunParts[1], out var parsedPort) ? parsedPort : ProtocolConstants.DefaultStunPort;

            // min = max = 0 is what a blank box or "0" saves.
            int min = 0, max = 0;
            var rangeText = (TxtCfgUdpPortRange.Text ?? string.Empty).Trim();
            if (!string.IsNullOrWhiteSpace(rangeText) && rangeText != "0")
            {
                var parts = rangeText.Split('-', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
                // The range needs exactly two integers with min >= 1024, max <= 65535 and max -
                // min >= 1 (at least two ports). "19450-19459" passes with ten ports; "5000-5000"
                // fails.
                if (parts.Length != 2 || !int.TryParse(parts[0], out min) || !int.TryParse(parts[1], out max) || min < 1024 || max > 65535 || max - min < 1)
                {
                    MessageBox.Show("Sabit P2P UDP Port Aralığı '19450-19459' biçiminde olmalıdır (en az 2 port, 1024-65535 arası) veya otomatik için boş bırakın.", "Geçersiz UDP Port Aralığı", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
            }

            var pubIpHint = string.IsNullOrWhiteSpace(TxtCfgPublicIpHint.Text) ? null : TxtCfgPublicIpHint.Text.Trim();
            // The hint must parse as IPv4 and must match its own normalized string. This rejects
            // short forms that IPAddress.TryParse accepts, such as "10.1", which it reads as
            // 10.0.0.1.
            if (pubIpHint is not null && !(IPAddress.TryParse(pubIpHint, out var hintIp) && hintIp.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork && hintIp.ToString() == pubIpHint))
            {
                MessageBox.Show("Statik Dış IP İpucu geçerli bir IPv4 adresi olmalıdır (örn. 203.0.113.119) veya boş bırakın.", "Geçersiz IP Adresi", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var dailyEnabled = ChkCfgDailyRefresh.IsChecked == true;
            // h and m start at 3 and 0 and are passed by ref to TryParseTime. When it returns
            // false, the save stops.
            int h = 3, m = 0;
            if (!DailyRefreshSchedule.TryParseTime(TxtCfgDailyRefreshTime.Text, ref h, ref m))
            {
                MessageBox.Show("Günlük yenileme saati 'SS:DD' biçiminde olmalıdır (örn. 03:00).", "Geçersiz Saat Biçimi", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The current config is fetched so that fields the form does not edit (secondary STUN
            // host and port, host router ports) keep their stored values. Protocol defaults are
            // used when it returns null.
            var current = await _vm.Api.GetConfigAsync();
            // AgentConfigRecord takes its arguments by position, so this order must match its
            // constructor.
            var cfg = new AgentConfigRecord(
                TxtCfgDeviceName.Text.Trim(),
                TxtCfgServerUrl.Text.Trim(),
                string.IsNullOrWhiteSpace(TxtCfgInviteToken.Text) ? null : TxtCfgInviteToken.Text.Trim(),
                primaryStunHost,
                primaryPort,
                ChkCfgSecondaryStun.IsChecked == true,
                current?.SecondaryStunHost ?? ProtocolConstants.DefaultSecondaryStunHost,
                current?.SecondaryStunPort ?? ProtocolConstants.DefaultSecondaryStunPort,
                current?.HostRouterPrimaryPort ?? ProtocolConstants.DefaultHostRouterPrimaryPort,
                current?.HostRouterFallbackPort ?? ProtocolConstants.DefaultHostRouterFallbackPort,
                min,
                max,
                pubIpHint,
                dailyEnabled,
                h,
                m);

            // _configLoaded stays true after saving, so the form keeps the values just typed
            // rather than reloading them.
            await _vm.Api.SaveConfigAsync(cfg);
            MessageBox.Show("Ayarlar kaydedildi ve sunucu bağlantısı yenilendi.", "Başarılı", MessageBoxButton.OK, MessageBoxImage.Information);
            await RefreshUiAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async void OnRefreshConnectionsClick(object sender, RoutedEventArgs e)
    {
        try
        {
            // A failure here goes to the catch, and the success message is skipped.
            await _vm.Api.RefreshConnectionsAsync();
            MessageBox.Show("Tüm P2P ve signaling bağlantıları temizlenip yenilendi.", "Bağlantı Yenilendi", MessageBoxButton.OK, MessageBoxImage.Information);
            await RefreshUiAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Yenileme Hatası", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void OnToggleAutoStartClick(object sender, RoutedEventArgs e)
    {
        // The checkbox state after the click is written straight through the helper.
        Services.ServiceControlHelper.SetDesktopAutoStart(ChkCfgAutoStart.IsChecked == true);
    }

    private void OnInstallServiceClick(object sender, RoutedEventArgs e)
    {
        // Each service-control button calls the helper and then starts a refresh without awaiting
        // it.
        Services.ServiceControlHelper.RunElevatedAgentCommand("--install-service");
        _ = RefreshUiAsync();
    }

    private void OnUninstallServiceClick(object sender, RoutedEventArgs e)
    {
        Services.ServiceControlHelper.RunElevatedAgentCommand("--uninstall-service");
        _ = RefreshUiAsync();
    }

    private void OnStartServiceClick(object sender, RoutedEventArgs e)
    {
        // "DorroMexAgent" must match the name the service was installed under.
        Services.ServiceControlHelper.RunElevatedSc("start DorroMexAgent");
        _ = RefreshUiAsync();
    }

    private void OnStopServiceClick(object sender, RoutedEventArgs e)
    {
        Services.ServiceControlHelper.RunElevatedSc("stop DorroMexAgent");
        _ = RefreshUiAsync();
    }

    private void OnStartPortableAgentClick(object sender, RoutedEventArgs e)
    {
        // When the helper returns false, the user is told the agent executable was not found. The
        // refresh runs in both cases.
        if (!Services.ServiceControlHelper.StartPortableAgentBackground())
            MessageBox.Show("DorroMex.Agent.exe bulunamadı.", "Uyarı", MessageBoxButton.OK, MessageBoxImage.Warning);
        _ = RefreshUiAsync();
    }

    private void OnCopyAppTokenClick(object sender, RoutedEventArgs e)
    {
        // The token is copied only when it is not blank.
        if (!string.IsNullOrWhiteSpace(_vm.AppApiToken))
            Clipboard.SetText(_vm.AppApiToken);
    }

    /// <summary>
    /// Any exception from Process.Start is swallowed, so a URL that fails to open has no visible
    /// effect.
    /// </summary>
    private static void OpenUrl(string url)
    {
        try
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch { /* ignore */ }
    }
}
