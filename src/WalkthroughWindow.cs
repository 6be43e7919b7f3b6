using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace AudioMapper;

/// <summary>
/// The first-run guide: a few steps for getting sound from the source onto the speakers. It is
/// built in code; OK closes it with DialogResult true.
/// </summary>
public sealed class WalkthroughWindow : Window
{
    private static readonly string[] Steps =
    {
        "1. Choose the source (a virtual cable, this app's virtual device in loopback, or a recording device) and the output device with your real speakers.",
        "2. Pick the speaker configuration and a preset, or set the levels, source sends and equalizer yourself.",
        "3. Use the speaker test buttons to check that each speaker plays where it should.",
        "4. Press Start. Play audio into the source; the input meter moves when signal arrives.",
        "5. Closing the window keeps the app in the tray. Exit it from the tray menu once mapping is stopped."
    };

    internal CheckBox DontShowAgainCheckBox = new() { Content = "Don't show this again", Margin = new Thickness(0, 12, 0, 0) };
    internal Button OkButton = new() { Content = "OK", Width = 80, IsDefault = true, Margin = new Thickness(0, 14, 0, 0) };

    public WalkthroughWindow()
    {
        Title = "Getting Started";
        Width = 480;
        // The width is fixed and the height follows the content, so the wrapped step texts decide
        // how tall the window grows.
        SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize;
        // CenterOwner only centres the window when Owner is set before it is shown.
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        // FindResource throws when the key is in neither the window's nor the application's
        // resources, so these brushes must be loaded before the guide is built.
        Background = (Brush)FindResource("WindowBackgroundBrush");

        var panel = new StackPanel { Margin = new Thickness(18) };
        panel.Children.Add(new TextBlock
        {
            Text = "Getting started",
            Foreground = (Brush)FindResource("AccentBrush"),
            FontSize = 14,
            Margin = new Thickness(0, 0, 0, 10)
        });
        foreach (var step in Steps)
        {
            panel.Children.Add(new TextBlock
            {
                Text = step,
                Foreground = (Brush)FindResource("MutedTextBrush"),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 6)
            });
        }

        DontShowAgainCheckBox.Foreground = (Brush)FindResource("MutedTextBrush");
        OkButton.HorizontalAlignment = HorizontalAlignment.Right;
        // Setting DialogResult closes a window opened with ShowDialog. On a window opened with
        // Show it throws.
        OkButton.Click += (_, _) => DialogResult = true;
        panel.Children.Add(DontShowAgainCheckBox);
        panel.Children.Add(OkButton);
        Content = panel;
    }

    /// <summary>
    /// True when the user ticked "Don't show this again", so the guide no longer opens at start.
    /// </summary>
    public bool SuppressAutoOpen => DontShowAgainCheckBox.IsChecked == true;
}
