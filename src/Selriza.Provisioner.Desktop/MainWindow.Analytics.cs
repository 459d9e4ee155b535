/*
 * The analytics step: the tenants come from Learning Hub, the setup already on the headset is
 * read from its shared analytics document, and the entered setup is kept for the update, which
 * writes it back to the headset.
 */
using System.Text.Json.Nodes;
using Selriza.Provisioner.Core.Adb;
using Selriza.Provisioner.Core.Analytics;
using Selriza.Provisioner.Core.Library;

namespace Selriza.Provisioner.Desktop;

public partial class MainWindow
{
    private async Task LoadAnalyticsSetupAsync()
    {
        _analyticsSetupLoading = true;
        AnalyticsSetupStatusText.Text = "Loading tenants and this headset's analytics setup...";
        UpdateActionControls();
        try
        {
            var tenants = await new LearningHubLibraryClient().GetTenantsAsync(_settings.TenantEndpoint);
            _analyticsTenants = tenants.Tenants;
            _analyticsTenantChoiceAllowed = tenants.KeyTenantCode is null;
            TenantComboBox.ItemsSource = _analyticsTenants;
            TenantComboBox.IsEnabled = _analyticsTenantChoiceAllowed;
            TenantLockedNote.IsVisible = !_analyticsTenantChoiceAllowed;

            _analyticsState = await new AdbHeadsetTransport(CreateAdbRunner(), _selectedSerial!).ReadAnalyticsStateAsync();
            _analyticsSetupFound = _analyticsState is not null;
            _loadedAnalyticsSetup = _analyticsState?.Setup;
            var tenantCode = tenants.KeyTenantCode ?? _loadedAnalyticsSetup?.TenantCode;
            TenantComboBox.SelectedItem = _analyticsTenants.FirstOrDefault(tenant => tenant.Code == tenantCode);
            HeadsetIdTextBox.Text = _loadedAnalyticsSetup?.HeadsetId ?? "";
            EventIdTextBox.Text = _loadedAnalyticsSetup?.EventId ?? "";
            AnalyticsSetupStatusText.Text = _analyticsSetupFound
                ? "This headset already has an analytics setup. Check it before updating."
                : "This headset has no analytics setup yet.";
        }
        catch (Exception ex)
        {
            AnalyticsSetupStatusText.Text = "The analytics setup could not be loaded: " + ex.GetBaseException().Message;
        }
        finally
        {
            _analyticsSetupLoading = false;
            UpdateView();
        }
    }

    /// <summary>The chosen tenant's code, or what was typed where no tenant list could be loaded.</summary>
    private string? GetEnteredTenantCode() =>
        TenantComboBox.SelectedItem is LearningHubTenant tenant ? tenant.Code : TenantComboBox.Text?.Trim();

    private void AnalyticsRequiredValueChanged(object? sender, EventArgs e) => UpdateActionControls();

    /// <summary>Keeps the entered setup, with the rest of the headset's document, for the update.</summary>
    private void KeepEnteredAnalyticsSetup()
    {
        _analyticsState = new SharedAnalyticsState(
            _analyticsState?.Document ?? new JsonObject(),
            new SharedAnalyticsSetup(
                GetEnteredTenantCode() ?? "",
                _loadedAnalyticsSetup?.TrackingLevel ?? "",
                HeadsetIdTextBox.Text?.Trim() ?? "",
                EventIdTextBox.Text?.Trim() ?? ""));
    }
}
