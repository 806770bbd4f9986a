/*
 * Code-behind for a WPF notification panel. It exposes the panel's description and learn-more link
 * text as properties, recolors the panel through brush resources, and turns link and close clicks
 * into events. Hosts set the text, call ApplyTheme and subscribe to LearnMoreClicked and
 * CloseClicked. The click handlers only raise those events and take no other action.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Autodesk.AutoCAD.Mcp.Common.AutoUpdate;

public partial class NotificationControl : UserControl
{
    public NotificationControl()
    {
        this.InitializeComponent();
    }

    public string DescriptionText
    {
        get => this.DescriptionBlock.Text;
        // Null is stored as an empty string, so the getter never returns null.
        set => this.DescriptionBlock.Text = value ?? string.Empty;
    }

    public string LearnMoreText
    {
        // Only the first inline is read, and a missing or non-Run inline reads as empty; the
        // setter always leaves exactly one Run for this to find.
        get => this.LearnMoreHyperlink.Inlines.FirstInline is System.Windows.Documents.Run run ? run.Text : string.Empty;
        set
        {
            // Clearing first makes the setter replace the text rather than append to it.
            this.LearnMoreHyperlink.Inlines.Clear();
            this.LearnMoreHyperlink.Inlines.Add(new System.Windows.Documents.Run(value ?? string.Empty));
        }
    }

    /// <summary>
    /// Sets the theme colors for the notification control.
    /// </summary>
    /// <param name="theme">The theme name: "dark-blue" or anything else (defaults to Light).</param>
    public void ApplyTheme(string theme)
    {
        // Only "dark-blue", in any casing, picks the dark palette; null, empty or any other name
        // gets the light one.
        var isDarkBlue = string.Equals(theme, "dark-blue", System.StringComparison.OrdinalIgnoreCase);

        this.Resources["PanelBack"] = Brush(isDarkBlue ? "#17283A" : "#E6F5FB");
        this.Resources["BorderCol"] = Brush(isDarkBlue ? "#214F6C" : "#B8DAE9");
        this.Resources["IconBlue"] = Brush(isDarkBlue ? "#38ABDF" : "#0696D7");
        this.Resources["BodyFG"] = Brush(isDarkBlue ? "#F5F5F5" : "#3C3C3C");
        this.Resources["LinkFG"] = Brush(isDarkBlue ? "#38ABDF" : "#006DA2");
        this.Resources["CloseFG"] = Brush(isDarkBlue ? "#CCCCCC" : "#5A5A5A");
        this.Resources["CloseHover"] = Brush(isDarkBlue ? "#5A6478" : "#C3DCE8");
    }

    private static SolidColorBrush Brush(string hex) =>
        new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));

    private void OnLearnMoreClicked(object sender, RoutedEventArgs e)
    {
        // With no subscribers the click does nothing.
        LearnMoreClicked?.Invoke(this, System.EventArgs.Empty);
    }

    private void OnCloseClicked(object sender, RoutedEventArgs e)
    {
        CloseClicked?.Invoke(this, System.EventArgs.Empty);
    }

    public event System.EventHandler? LearnMoreClicked;
    public event System.EventHandler? CloseClicked;
}
