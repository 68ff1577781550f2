/*
 * Runs first-time setup as a three-step wizard whose _step counter, from 1 to 3, decides which
 * panel, title and button labels show. The first two Next clicks only move forward. The last one
 * applies tray autostart unless the API client is isolated, reads the agent's current config so
 * fields not on the form keep their values, saves a new config built from the form, and creates a
 * first shared service from the chosen template unless skipping is checked. The constructor
 * disables service install and autostart for an isolated client. A failure while saving shows a
 * warning and keeps the window open.
 */
using System.Windows;
using System.Windows.Controls;
using DorroMex.Core.Storage;
using DorroMex.Desktop.Services;
using DorroMex.Desktop.ViewModels;
using DorroMex.Protocol;

namespace DorroMex.Desktop.Views;

public partial class SetupWizardWindow : Window
{
    private readonly AgentApiClient _api;
    /// <summary>
    /// Back and Next keep this between 1 and 3; UpdateStepVisuals reads it.
    /// </summary>
    private int _step = 1;

    public SetupWizardWindow(AgentApiClient api)
    {
        InitializeComponent();
        _api = api;

        // In isolated mode the installed Windows service and the autostart setting are left
        // untouched.
        if (api.IsIsolated)
        {
            BtnInstallService.IsEnabled = false;
            ChkAutoStartTray.IsChecked = false;
            ChkAutoStartTray.IsEnabled = false;
            TxtServiceInstallResult.Text = "Ayrı test istemcisi: mevcut Windows servisi korunuyor.";
        }
        TxtDeviceName.Text = Environment.MachineName;
        CmbTemplates.ItemsSource = QuickServiceTemplates.All;
        CmbTemplates.DisplayMemberPath = "Name";
        CmbTemplates.SelectedIndex = 0;
    }

    private void OnTemplateChanged(object sender, SelectionChangedEventArgs e)
    {
        if (CmbTemplates.SelectedItem is ServiceTemplate t)
        {
            TxtFirstSlug.Text = t.Slug;
            // The port is copied as text so the user can edit it; it is only parsed and
            // range-checked on finish.
            TxtFirstPort.Text = t.DefaultPort.ToString();
        }
    }

    private void OnInstallServiceClick(object sender, RoutedEventArgs e)
    {
        // The elevated command only returns success or failure, so both outcomes are reported as
        // text and setup can continue either way.
        var ok = ServiceControlHelper.RunElevatedAgentCommand("--install-service");
        TxtServiceInstallResult.Text = ok
            ? "DorroMexAgent Windows Servisi başarıyla kuruldu ve başlatıldı!"
            : "Servis kurulumu tamamlanamadı (yönetici izni reddedilmiş olabilir). Taşınabilir modda devam edebilirsiniz.";
    }

    private void OnBackClick(object sender, RoutedEventArgs e)
    {
        if (_step > 1) { _step--; UpdateStepVisuals(); }
    }

    private async void OnNextClick(object sender, RoutedEventArgs e)
    {
        // Steps 1 and 2 just advance; nothing is saved until Next is pressed on step 3.
        if (_step < 3) { _step++; UpdateStepVisuals(); return; }

        // Final step: Save config and exiting
        if (!_api.IsIsolated)
            ServiceControlHelper.SetDesktopAutoStart(ChkAutoStartTray.IsChecked == true);

        // Autostart is applied above, before this block, so it stays changed even if saving below
        // fails.
        try
        {
            // The config may be null; every field below then falls back to a protocol constant or
            // a fixed default.
            var cfg = await _api.GetConfigAsync();
            // Blank form fields fall back: the device name to the machine name, the server URL to
            // a built-in address, and the invite token to null; P2P port bounds default to 0 and
            // the daily refresh to 03:00.
            var newCfg = new AgentConfigRecord(
                DeviceName: string.IsNullOrWhiteSpace(TxtDeviceName.Text) ? Environment.MachineName : TxtDeviceName.Text.Trim(),
                ServerUrl: string.IsNullOrWhiteSpace(TxtServerUrl.Text) ? "wss://p2p.relay.example/ws" : TxtServerUrl.Text.Trim(),
                InviteToken: string.IsNullOrWhiteSpace(TxtInviteToken.Text) ? null : TxtInviteToken.Text.Trim(),
                PrimaryStunHost: cfg?.PrimaryStunHost ?? "stun.relay.example",
                PrimaryStunPort: cfg?.PrimaryStunPort ?? ProtocolConstants.DefaultStunPort,
                EnableSecondaryStun: cfg?.EnableSecondaryStun ?? true,
                SecondaryStunHost: cfg?.SecondaryStunHost ?? ProtocolConstants.DefaultSecondaryStunHost,
                SecondaryStunPort: cfg?.SecondaryStunPort ?? ProtocolConstants.DefaultSecondaryStunPort,
                HostRouterPrimaryPort: cfg?.HostRouterPrimaryPort ?? ProtocolConstants.DefaultHostRouterPrimaryPort,
                HostRouterFallbackPort: cfg?.HostRouterFallbackPort ?? ProtocolConstants.DefaultHostRouterFallbackPort,
                P2pUdpPortMin: cfg?.P2pUdpPortMin ?? 0,
                P2pUdpPortMax: cfg?.P2pUdpPortMax ?? 0,
                PublicIpHint: cfg?.PublicIpHint,
                DailyRefreshEnabled: cfg?.DailyRefreshEnabled ?? true,
                DailyRefreshHour: cfg?.DailyRefreshHour ?? 3,
                DailyRefreshMinute: cfg?.DailyRefreshMinute ?? 0);

            // The config is saved before the service is created, so a failure in the service call
            // leaves the config saved while the window stays open.
            await _api.SaveConfigAsync(newCfg);

            // An unset (null) checkbox counts as not skipping, so the service is still created.
            if (ChkSkipFirstService.IsChecked != true)
            {
                var tpl = CmbTemplates.SelectedItem as ServiceTemplate;
                // With no template or a port outside 1 to 65535, service creation is skipped
                // silently and the wizard still closes.
                if (tpl is not null && int.TryParse(TxtFirstPort.Text, out var port) && port is >= 1 and <= 65535)
                {
                    // A null id is passed on every attempt, and the service is always
                    // shared with all peers on 127.0.0.1.
                    await _api.UpsertServiceAsync(
                        id: null,
                        name: tpl.Name,
                        slug: string.IsNullOrWhiteSpace(TxtFirstSlug.Text) ? tpl.Slug : TxtFirstSlug.Text.Trim(),
                        targetHost: "127.0.0.1",
                        targetPort: port,
                        protocol: tpl.Protocol,
                        enabled: true,
                        acceptSelfSigned: false);
                }
            }

            // Only reached when every call above succeeded.
            DialogResult = true;
            Close();
        }
        catch (Exception ex)
        {
            MessageBox.Show("Ayarlar kaydedilemedi (Agent servisi çalışıyor mu?): " + ex.Message, "Uyarı", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void UpdateStepVisuals()
    {
        PanelStep1.Visibility = _step == 1 ? Visibility.Visible : Visibility.Collapsed;
        PanelStep2.Visibility = _step == 2 ? Visibility.Visible : Visibility.Collapsed;
        PanelStep3.Visibility = _step == 3 ? Visibility.Visible : Visibility.Collapsed;

        BtnBack.Visibility = _step > 1 ? Visibility.Visible : Visibility.Collapsed;
        // On step 3 the Next button becomes the finish button, which triggers the save path in
        // OnNextClick.
        BtnNext.Content = _step == 3 ? "Kurulumu Tamamla" : "İleri";

        // Any value other than 1 or 2 shows the step 3 title.
        TxtStepTitle.Text = _step switch
        {
            1 => "Adım 1/3 — Cihaz ve Sunucu Bağlantısı",
            2 => "Adım 2/3 — Otomatik Başlayan Windows Servisi",
            _ => "Adım 3/3 — İlk Yerel Uygulamayı Paylaş",
        };
    }
}
