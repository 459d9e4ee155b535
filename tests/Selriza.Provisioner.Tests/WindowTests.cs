/*
 * Opens MainWindow directly, without a Workspace, to check its shell. The tests cover the title, a
 * single SelrizaMark, the headset pill, custom chrome buttons that drive WindowState and close the
 * window, and the Details toggle. Clicks are raised as ClickEvent on the buttons rather than
 * through pointer input.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using Selriza.Provisioner.Desktop;
using Selriza.Provisioner.Desktop.Controls;

namespace Selriza.Provisioner.Tests;

public class WindowTests
{
    private static void Click(Button button) => button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    [AvaloniaFact]
    public void WindowOpensWithTitleBarAndWorkingChrome()
    {
        var window = new MainWindow();
        window.Show();

        Assert.Equal("Selriza Deployment", window.Title);
        Assert.Single(window.GetVisualDescendants().OfType<SelrizaMark>());
        Assert.StartsWith("Headset:", window.FindControl<TextBlock>("HeadsetConnectionText")!.Text);
        // The chrome buttons are taken by position: index 0 minimizes, 1 toggles between maximized
        // and normal, and 2 closes, as the assertions below pin down.
        var chrome = window.FindControl<StackPanel>("CustomWindowControls")!.Children.OfType<Button>().ToArray();

        Click(chrome[1]);
        Assert.Equal(WindowState.Maximized, window.WindowState);
        Click(chrome[1]);
        Assert.Equal(WindowState.Normal, window.WindowState);
        Click(chrome[0]);
        Assert.Equal(WindowState.Minimized, window.WindowState);
        // The handler is attached before the close click so that the flag records the Closed
        // event.
        var closed = false;
        window.Closed += (_, _) => closed = true;
        Click(chrome[2]);
        Assert.True(closed);
    }

    [AvaloniaFact]
    public void DetailsButtonShowsAndHidesTheDiagnostics()
    {
        var window = new MainWindow();
        window.Show();
        var details = window.FindControl<TextBox>("DetailsBox")!;
        var button = window.FindControl<Button>("DetailsButton")!;
        // Forced hidden first, so the first click starts from a known state and has to show the
        // box.
        details.IsVisible = false;

        Click(button);
        Assert.True(details.IsVisible);
        Assert.Equal("Hide Details", button.Content);
        Assert.Contains("Android tools:", details.Text);

        Click(button);
        Assert.False(details.IsVisible);
        Assert.Equal("Show Details", button.Content);
    }
}
