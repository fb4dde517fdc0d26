using System.Windows;
using System.Windows.Controls;
using Albatross.Core;
using Albatross.Platform;

namespace Albatross.UI;

/// <summary>Offers a new version and installs it, with the download's progress.</summary>
public sealed class UpdateWindow : Window
{
    /// <summary>At most one offer at a time; a later Present brings it forward.</summary>
    static UpdateWindow? open;

    public static void Present(Updater.Feed feed)
    {
        open ??= new UpdateWindow(feed);
        open.Show();
        open.Activate();
    }

    UpdateWindow(Updater.Feed feed)
    {
        Title = Loc.L("Mise à jour d'Albatross");
        SizeToContent = SizeToContent.WidthAndHeight;
        ResizeMode = ResizeMode.NoResize;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = (System.Windows.Media.Brush)FindResource("Window");
        var panel = new StackPanel { Margin = new Thickness(30, 24, 30, 22), Width = 340 };
        panel.Children.Add(new TextBlock
        {
            Text = Loc.L("Albatross {0} est disponible.", feed.Version), FontSize = 16, FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 0, 0, 6),
        });
        panel.Children.Add(new TextBlock
        {
            Text = Loc.L("Version installée : {0} · téléchargement de {1:0.#} Mo", Identity.Version, feed.Size / 1e6),
            Style = (Style)FindResource("Small"), TextWrapping = TextWrapping.Wrap,
        });
        var bar = new ProgressBar { Height = 6, Maximum = 1, Margin = new Thickness(0, 14, 0, 0), Visibility = Visibility.Collapsed };
        var status = new TextBlock { Style = (Style)FindResource("Small"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };
        panel.Children.Add(bar);
        panel.Children.Add(status);
        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 18, 0, 0),
        };
        var later = new Button { Content = Loc.L("Plus tard"), MinWidth = 100, IsCancel = true };
        later.Click += (_, _) => Close();
        var install = new Button { Content = Loc.L("Installer"), Style = (Style)FindResource("Primary"), MinWidth = 100, Margin = new Thickness(10, 0, 0, 0), IsDefault = true };
        install.Click += async (_, _) =>
        {
            install.IsEnabled = later.IsEnabled = false;
            bar.Visibility = Visibility.Visible;
            status.Text = Loc.L("Téléchargement…");
            // Progress<T> reports on the thread that created it, the UI thread here.
            var progress = new Progress<double>(p => bar.Value = p);
            try
            {
                // The installer takes over once the package is checked, and the app quits for it.
                await Updater.Shared.InstallAsync(feed, progress, () => App.Current.Quit());
            }
            catch (Exception error)
            {
                bar.Visibility = Visibility.Collapsed;
                status.Text = Loc.L("La mise à jour a échoué : {0}", error.Message);
                install.IsEnabled = later.IsEnabled = true;
            }
        };
        buttons.Children.Add(later);
        buttons.Children.Add(install);
        panel.Children.Add(buttons);
        Content = panel;
        Closed += (_, _) => open = null;
    }
}
