/*
 * Shows a bilingual info dialog. The constructor picks German or English captions, fills in the
 * product version and sets the email link's target. The two handlers either open that link with
 * the system's default handler or close the window. The language flag is kept in a field so that a
 * later link-failure message matches the captions.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Navigation;
using SxKonfigTool.Core;

namespace SxKonfigTool.App;

public partial class AboutWindow : Window
{
    private readonly bool _isGerman;

    public AboutWindow(string productVersion, bool isGerman)
    {
        LegacyGuard.NotNullOrWhiteSpace(productVersion, nameof(productVersion));
        _isGerman = isGerman;
        InitializeComponent();
        Title = isGerman ? "Über SX-Konfig-Tool" : "About SX-Konfig-Tool";
        ProgramLabel.Text = isGerman ? "Programmname" : "Program name";
        VersionLabel.Text = isGerman ? "Programmversion" : "Program version";
        AuthorLabel.Text = isGerman ? "Autor" : "Author";
        EmailLabel.Text = isGerman ? "E-Mail-Adresse" : "Email address";
        CloseButton.Content = isGerman ? "Schließen" : "Close";
        VersionValue.Text = productVersion;
        EmailLink.NavigateUri = ApplicationContact.CreateEmailUri(productVersion);
    }

    private void OnOpenLink(object sender, RequestNavigateEventArgs args)
    {
        try
        {
            // UseShellExecute lets the operating system choose the program for the link's scheme.
            // Handled is set only after a successful start, so a failed start leaves the event
            // unhandled and shows a warning owned by this window.
            Process.Start(new ProcessStartInfo(args.Uri.AbsoluteUri)
            {
                UseShellExecute = true
            });
            args.Handled = true;
        }
        catch (Exception exception)
        {
            MessageBox.Show(
                this,
                (_isGerman
                    ? "Der Link konnte nicht geöffnet werden: "
                    : "The link could not be opened: ") + exception.Message,
                Title,
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }

    private void OnClose(object sender, RoutedEventArgs args)
    {
        Close();
    }
}
