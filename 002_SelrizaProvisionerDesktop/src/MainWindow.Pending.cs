using Avalonia.Input;
using Avalonia.Interactivity;

namespace Selriza.Provisioner.Desktop;

public partial class MainWindow
{
    private Task RunAutomaticChecksAsync() => throw new NotImplementedException("issue 5");
    private Task RunBatchAutomaticChecksAsync() => throw new NotImplementedException("issue 5");
    private static string GetTopLevelGroup(string relativePath, string contentRoot) => throw new NotImplementedException("issue 5");
    private static string GetCleanupGroupTitle(string group, string moduleRoot) => throw new NotImplementedException("issue 5");
    private static string FormatCleanupSelection(CleanupCandidate[] candidates) => throw new NotImplementedException("issue 5");
    private Task LoadAnalyticsSetupAsync() => throw new NotImplementedException("issue 6");
    private string? GetEnteredTenantCode() => throw new NotImplementedException("issue 6");
    private void AnalyticsRequiredValueChanged(object? sender, EventArgs e) => throw new NotImplementedException("issue 6");
    private void KeepEnteredAnalyticsSetup() => throw new NotImplementedException("issue 6");
}
