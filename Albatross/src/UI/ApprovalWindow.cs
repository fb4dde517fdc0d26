using System.Media;
using System.Windows;
using System.Windows.Controls;
using Albatross.Core;

namespace Albatross.UI;

/// <summary>Asks the person in front of this PC to let a controller in, or to grant it code-free access.</summary>
public sealed class ApprovalWindow : Window
{
    readonly TaskCompletionSource<bool> answer = new();

    /// <summary>True when the person lets the controller take this PC; false on refusal, close or cancel.</summary>
    public static Task<bool> AskAsync(string peer, CancellationToken ct) => Ask(
        Loc.L("Demande de prise en main"),
        Loc.L("{0} veut piloter ce PC", peer),
        Loc.L("En acceptant, cette personne voit ton écran et peut utiliser la souris et le clavier. Tu peux couper la session à tout moment."),
        Loc.L("Accepter"), ct);

    /// <summary>True when the person grants the controller access without a code.</summary>
    public static Task<bool> AskAccessAsync(string peer, CancellationToken ct) => Ask(
        Loc.L("Accès sans code"),
        Loc.L("{0} demande l'accès sans code", peer),
        Loc.L("Cet appareil pourra ensuite se connecter à ce PC à tout moment, sans code ni validation. Un bandeau signalera chaque connexion, et tu pourras retirer cet accès dans Réglages."),
        Loc.L("Autoriser"), ct);

    static Task<bool> Ask(string title, string question, string detail, string yes, CancellationToken ct)
    {
        var window = new ApprovalWindow(title, question, detail, yes);
        // The request can go away before the person answers: the peer left, or the socket closed.
        var registration = ct.Register(() => window.Dispatcher.BeginInvoke(window.Close));
        window.Closed += (_, _) => registration.Dispose();
        window.Show();
        window.Activate();
        SystemSounds.Exclamation.Play();
        return window.answer.Task;
    }

    ApprovalWindow(string title, string question, string detail, string yes)
    {
        Title = title;
        SizeToContent = SizeToContent.WidthAndHeight;
        ResizeMode = ResizeMode.NoResize;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Topmost = true;
        Background = (System.Windows.Media.Brush)FindResource("Window");
        var panel = new StackPanel { Margin = new Thickness(30, 24, 30, 22), Width = 360 };
        panel.Children.Add(new TextBlock
        {
            Text = question, FontSize = 16, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 0, 0, 8),
        });
        panel.Children.Add(new TextBlock
        {
            Text = detail, Style = (Style)FindResource("Small"), TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center,
        });
        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 18, 0, 0),
        };
        var refuse = new Button { Content = Loc.L("Refuser"), Style = (Style)FindResource("Danger"), MinWidth = 120, IsCancel = true };
        refuse.Click += (_, _) => Close();
        var accept = new Button { Content = yes, Style = (Style)FindResource("Primary"), MinWidth = 120, Margin = new Thickness(12, 0, 0, 0) };
        accept.Click += (_, _) => { answer.TrySetResult(true); Close(); };
        buttons.Children.Add(refuse);
        buttons.Children.Add(accept);
        panel.Children.Add(buttons);
        Content = panel;
        // Any way out but the accept button is a refusal.
        Closed += (_, _) => answer.TrySetResult(false);
    }
}
