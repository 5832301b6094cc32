/*
 * Bilingual help dialog that shows the product version and lists the help sections for the chosen
 * language.
 */
using System.Windows;
using SxKonfigTool.Core;

namespace SxKonfigTool.App;

public partial class HelpWindow : Window
{
    public HelpWindow(string productVersion, bool isGerman)
    {
        LegacyGuard.NotNullOrWhiteSpace(productVersion, nameof(productVersion));
        InitializeComponent();
        Title = isGerman
            ? "Hilfe – SX-Konfig-Tool"
            : "Help – SX-Konfig-Tool";
        HeadingText.Text = isGerman ? "Programmhilfe" : "Program help";
        VersionText.Text = "SX-Konfig-Tool " + productVersion;
        CloseButton.Content = isGerman ? "Schließen" : "Close";
        // The sections come from HelpCatalog for the chosen language.
        SectionsList.ItemsSource = HelpCatalog.GetSections(isGerman);
    }

    private void OnClose(object sender, RoutedEventArgs args)
    {
        Close();
    }
}
