/*
 * Shows one topmost alert for a voice call that is ringing on a ChatSession, with a refuse button
 * and an answer button. Present opens it only when no alert is already open and the call state is
 * Ringing. While it is open, a timer repeats a system chime, and a CallChanged subscription closes
 * the window once the state is no longer Ringing. The buttons only call into the session's Voice
 * object and never close the window themselves. Closing it by any route stops the chime,
 * unsubscribes, frees the single slot and declines a call that is still ringing.
 */
using System.Media;
using System.Windows;
using System.Windows.Controls;
using Albatross.Core;

namespace Albatross.UI;

/// <summary>The incoming-call alert: it says who is calling and offers to answer — or refuse.</summary>
public sealed class CallWindow : Window
{
    /// <summary>
    /// The one alert on screen, or null; Present refuses to open another while it is set, and the
    /// Closed handler clears it.
    /// </summary>
    static CallWindow? open;

    readonly ChatSession chat;
    readonly Action<bool> changed;
    /// <summary>
    /// Repeats the chime every 2.5 seconds until the Closed handler stops it.
    /// </summary>
    readonly System.Windows.Threading.DispatcherTimer ring = new()
    {
        Interval = TimeSpan.FromSeconds(2.5),
    };

    /// <summary>
    /// A second ringing notice while an alert is already up is ignored, as is a call in any other
    /// state.
    /// </summary>
    public static void Present(ChatSession chat)
    {
        if (open is not null || chat.Call != CallState.Ringing)
            return;
        open = new CallWindow(chat);
        open.Show();
        open.Activate();
    }

    CallWindow(ChatSession chat)
    {
        this.chat = chat;
        Title = Loc.L("Appel");
        SizeToContent = SizeToContent.WidthAndHeight;
        ResizeMode = ResizeMode.NoResize;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Topmost = true;
        // FindResource throws if the named brush or style is not found in the application
        // resources.
        Background = (System.Windows.Media.Brush)FindResource("Window");
        var panel = new StackPanel { Margin = new Thickness(30, 24, 30, 22), Width = 320 };
        panel.Children.Add(new TextBlock { Text = "📞", FontSize = 34, HorizontalAlignment = HorizontalAlignment.Center });
        panel.Children.Add(new TextBlock
        {
            Text = Loc.L("{0} t'appelle", chat.Peer), FontSize = 16, FontWeight = FontWeights.SemiBold,
            TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 10, 0, 6),
        });
        panel.Children.Add(new TextBlock
        {
            Text = Loc.L("Appel vocal pendant la session Albatross. En répondant, tu parles de vive voix avec cette personne."),
            Style = (Style)FindResource("Small"), TextAlignment = TextAlignment.Center,
        });
        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 18, 0, 0),
        };
        var refuse = new Button
        {
            Content = Loc.L("Refuser"),
            Style = (Style)FindResource("Danger"), MinWidth = 120,
        };
        // When Voice is null the click does nothing and the alert stays open.
        refuse.Click += (_, _) => chat.Voice?.HangUp("Appel refusé.");
        var accept = new Button
        {
            Content = "📞  " + Loc.L("Répondre"),
            Style = (Style)FindResource("Primary"), MinWidth = 120, Margin = new Thickness(12, 0, 0, 0), IsDefault = true,
        };
        // Accepting does not close the window here; it closes when CallChanged reports a state
        // other than Ringing.
        accept.Click += (_, _) => chat.Voice?.Accept();
        buttons.Children.Add(refuse);
        buttons.Children.Add(accept);
        panel.Children.Add(buttons);
        Content = panel;
        // A repeated gentle chime while the call is pending.
        SystemSounds.Exclamation.Play();
        ring.Tick += (_, _) => SystemSounds.Exclamation.Play();
        ring.Start();
        // The bool argument is ignored; the handler is queued on the window's dispatcher and reads
        // the call state when it runs, so Close happens on the UI thread.
        changed = _ => Dispatcher.BeginInvoke(() =>
        {
            if (chat.Call != CallState.Ringing)
                Close();
        });
        // The delegate is kept in a field so that Closed can remove this exact handler.
        chat.CallChanged += changed;
        Closed += (_, _) =>
        {
            // Cleanup runs on every close path (a button, the state change or the title bar), so
            // the timer and the subscription never outlive the window.
            ring.Stop();
            chat.CallChanged -= changed;
            open = null;
            // Closing the window without answering declines the call.
            if (chat.Call == CallState.Ringing)
                chat.Voice?.HangUp("Appel refusé.");
        };
    }
}
