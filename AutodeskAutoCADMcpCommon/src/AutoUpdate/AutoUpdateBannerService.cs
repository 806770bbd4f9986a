using System.Diagnostics;
using System.Windows;
using System.Windows.Interop;

namespace Autodesk.AutoCAD.Mcp.Common.AutoUpdate;

/// <summary>
/// Shows the update banner (NotificationControl) over the assistant palette. Runs on the UI
/// thread. Learn more opens the link; closing the banner acknowledges the update, which starts
/// the install.
/// </summary>
public sealed class AutoUpdateBannerService
{
    public static AutoUpdateBannerService Instance { get; } = new();

    private Window? _banner;

    private AutoUpdateBannerService()
    {
    }

    public void ShowBanner(IntPtr paletteHwnd, string theme, string description, string linkText, string? linkUrl, Func<Task> onAcknowledge)
    {
        // One banner at a time: a newer one replaces the one still open.
        _banner?.Close();

        var control = new NotificationControl
        {
            DescriptionText = description,
            LearnMoreText = linkText
        };
        control.ApplyTheme(theme);

        var window = new Window
        {
            Content = control,
            WindowStyle = WindowStyle.None,
            ResizeMode = ResizeMode.NoResize,
            SizeToContent = SizeToContent.WidthAndHeight,
            ShowInTaskbar = false,
            AllowsTransparency = true,
            Background = null
        };
        new WindowInteropHelper(window).Owner = paletteHwnd;

        control.LearnMoreClicked += (_, _) =>
        {
            if (!string.IsNullOrEmpty(linkUrl))
                Process.Start(new ProcessStartInfo(linkUrl) { UseShellExecute = true });
        };
        control.CloseClicked += (_, _) =>
        {
            window.Close();
            _ = onAcknowledge();
        };
        window.Closed += (_, _) =>
        {
            if (_banner == window) _banner = null;
        };

        _banner = window;
        window.Show();
    }
}
