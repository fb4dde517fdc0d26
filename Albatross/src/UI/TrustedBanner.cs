/*
 * Keeps a small floating, borderless, topmost banner on screen while a remote session is active,
 * naming the peer who is controlling the PC and whether access came from trust or a code. Update
 * is the entry point: it keeps at most one banner, builds a new one when the chat changes, and
 * closes it when there is no active session. The banner holds a drag grip, a chat button, call
 * buttons that UpdateCall rebuilds on each CallChanged, the texts and an end button. Dragging the
 * rounded border moves the window. On load the saved position is restored if it still lies on a
 * display, and on close the position is saved only if the banner was moved.
 */
using System.Windows;
using System.Windows.Controls;
using Albatross.Core;
using static Albatross.Core.HostService;
using Albatross.Platform;

namespace Albatross.UI;

public sealed class TrustedBanner : Window
{
    /// <summary>
    /// The banner on screen, or null. Its Closed handler does not reset this field, so Update
    /// clears it itself.
    /// </summary>
    static TrustedBanner? open;

    /// <summary>
    /// With an active session and the same chat, nothing changes. With a different chat, the old
    /// banner closes and a new one opens. Otherwise any banner is closed.
    /// </summary>
    public static void Update(Session? session, ChatSession? chat)
    {
        if (session is { State: SessionState.Active } && chat is not null)
        {
            // The check uses only the chat reference, so a new peer name or trust flag on the same
            // chat keeps the existing banner.
            if (open?.chat == chat)
                return;
            open?.Close();
            open = new TrustedBanner(session.Peer, session.Trusted, chat);
            open.Show();
        }
        else if (open is not null)
        {
            open.Close();
            open = null;
        }
    }

    readonly ChatSession chat;
    readonly StackPanel callButtons = new() { Orientation = Orientation.Horizontal };
    readonly Action<bool> callChanged;
    /// <summary>
    /// Set only by the LocationChanged handler, which is attached after the initial placement in
    /// Loaded, so that placement does not count as a move.
    /// </summary>
    bool moved;

    TrustedBanner(string peer, bool trusted, ChatSession chat)
    {
        this.chat = chat;
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = System.Windows.Media.Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        SizeToContent = SizeToContent.WidthAndHeight;
        Topmost = true;
        ShowInTaskbar = false;
        // The banner appears without taking focus from the window in use.
        ShowActivated = false;

        var end = new Button
        {
            Content = Loc.L("Couper"), Margin = new Thickness(14, 0, 0, 0), Padding = new Thickness(14, 4, 14, 4),
            VerticalAlignment = VerticalAlignment.Center
        };
        // Ends the whole remote session, not only a call.
        end.Click += (_, _) => App.Current!.Host.EndSession();

        var texts = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        var grip = new TextBlock
        {
            Text = "⠿", Foreground = System.Windows.Media.Brushes.White, Opacity = 0.7, FontSize = 16,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0)
        };
        texts.Children.Add(new TextBlock
        {
            Text = (trusted ? "🔑  " : "🖥  ") + Loc.L("{0} pilote ce PC", peer),
            Foreground = System.Windows.Media.Brushes.White, FontWeight = FontWeights.SemiBold, FontSize = 13,
        });
        texts.Children.Add(new TextBlock
        {
            Text = trusted
                ? Loc.L("Accès sans code — retirable dans Albatross › Réglages")
                : Loc.L("Session ouverte avec le code"),
            Foreground = System.Windows.Media.Brushes.White, Opacity = 0.85, FontSize = 11,
        });

        var row = new StackPanel { Orientation = Orientation.Horizontal };
        row.Children.Add(grip);
        row.Children.Add(BannerButton("💬  " + Loc.L("Discussion"), () => ChatWindow.Present(chat, true)));
        row.Children.Add(callButtons);
        // The handler is queued on the dispatcher and kept in a field so Closed can remove it.
        callChanged = _ => Dispatcher.BeginInvoke(UpdateCall);
        chat.CallChanged += callChanged;
        // Builds the call buttons for the current state before any CallChanged arrives.
        UpdateCall();
        row.Children.Add(texts);
        row.Children.Add(end);

        var border = new Border
        {
            Child = row,
            CornerRadius = new CornerRadius(20),
            Padding = new Thickness(14, 8, 10, 8),
            Cursor = System.Windows.Input.Cursors.SizeAll,
            Background = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(0xF2, 0x8C, 0x1A)),
            ToolTip = Loc.L("Glisser pour déplacer le bandeau"),
        };

        // Pointer position inside the window at the moment of the press, or null when no drag is
        // in progress.
        Point? grab = null;
        border.MouseLeftButtonDown += (_, e) =>
        {
            grab = e.GetPosition(this);
            // Capturing the mouse keeps MouseMove events coming even when the pointer outruns the
            // window during a fast drag.
            border.CaptureMouse();
            e.Handled = true;
        };
        border.MouseMove += (_, e) =>
        {
            // The drag also stops if the left button is no longer down, which covers a release
            // that was never seen.
            if (grab is not { } start || e.LeftButton != System.Windows.Input.MouseButtonState.Pressed)
                return;
            var p = e.GetPosition(this);
            // Example: the press was at (40, 10) and the pointer is now at (55, 12), so the window
            // shifts 15 right and 2 down, and the grab point stays under the cursor.
            Left += p.X - start.X;
            Top += p.Y - start.Y;
        };
        border.MouseLeftButtonUp += (_, e) =>
        {
            grab = null;
            border.ReleaseMouseCapture();
        };
        // Losing capture, for instance to another window, ends the drag.
        border.LostMouseCapture += (_, _) => grab = null;
        end.Cursor = System.Windows.Input.Cursors.Arrow;
        Content = border;

        Loaded += (_, _) =>
        {
            // Position saved by the operator (a display that is no longer attached is ignored).
            var s = Settings.Current;
            // The banner's horizontal centre must lie within the virtual screen, its top must be
            // at or below the top edge, and its vertical centre must be above the bottom. Example:
            // on a screen 1920 wide, a 400-wide banner saved at left 1800 has its centre at 2000,
            // so it is placed again.
            if (s.BannerLeft is { } left && s.BannerTop is { } top
                && left + ActualWidth / 2 >= SystemParameters.VirtualScreenLeft
                && left + ActualWidth / 2 <= SystemParameters.VirtualScreenLeft + SystemParameters.VirtualScreenWidth
                && top >= SystemParameters.VirtualScreenTop
                && top + ActualHeight / 2 <= SystemParameters.VirtualScreenTop + SystemParameters.VirtualScreenHeight)
            {
                Left = left;
                Top = top;
            }
            else
            {
                // Fallback: centred on the primary work area, 10 px below its top. For example,
                // with a width of 1920 and a 400-wide banner, Left is 760.
                var area = SystemParameters.WorkArea;
                Left = area.Left + (area.Width - ActualWidth) / 2;
                Top = area.Top + 10;
            }
            LocationChanged += (_, _) => moved = true;
        };
        Closed += (_, _) =>
        {
            chat.CallChanged -= callChanged;
            // Settings are written only when the operator dragged the banner, so an unmoved banner
            // leaves any saved position unchanged.
            if (!moved) return;
            Settings.Current.BannerLeft = Left;
            Settings.Current.BannerTop = Top;
            Settings.Current.Save();
        };
    }

    /// <summary>
    /// With no color given, the background is white with alpha 70 of 255, so the banner's own color
    /// shows through.
    /// </summary>
    static Button BannerButton(string text, Action action, System.Windows.Media.Color? color = null)
    {
        var button = new Button
        {
            Content = text, Margin = new Thickness(0, 0, 8, 0), Padding = new Thickness(10, 4, 10, 4),
            VerticalAlignment = VerticalAlignment.Center, Cursor = System.Windows.Input.Cursors.Arrow,
            Foreground = System.Windows.Media.Brushes.White, BorderThickness = new Thickness(0),
            Background = new System.Windows.Media.SolidColorBrush(color
                ?? System.Windows.Media.Color.FromArgb(70, 255, 255, 255)),
        };
        button.Click += (_, _) => action();
        return button;
    }

    /// <summary>
    /// The buttons are rebuilt from scratch on each change. With no Voice object, the call area
    /// stays empty.
    /// </summary>
    void UpdateCall()
    {
        callButtons.Children.Clear();
        var voice = chat.Voice;
        if (voice is null)
            return;
        var hangUpColor = System.Windows.Media.Color.FromRgb(0xDC, 0x35, 0x45);
        // A state other than these four leaves the call area empty. The mute icon reflects
        // chat.Muted only as of the last rebuild.
        switch (chat.Call)
        {
            case CallState.Idle:
                callButtons.Children.Add(BannerButton("📞  " + Loc.L("Appel"), voice.Start));
                break;
            case CallState.Calling:
                callButtons.Children.Add(
                    BannerButton("📞  " + Loc.L("Annuler l'appel"), () => voice.HangUp(null), hangUpColor));
                break;
            case CallState.Ringing:
                callButtons.Children.Add(
                    BannerButton("📞  " + Loc.L("Répondre"), voice.Accept,
                        System.Windows.Media.Color.FromRgb(0x28, 0xA7, 0x45)));
                break;
            case CallState.Active:
                callButtons.Children.Add(
                    BannerButton(chat.Muted ? "🔇" : "🎙", voice.ToggleMute));
                callButtons.Children.Add(
                    BannerButton("📞  " + Loc.L("Raccrocher"), () => voice.HangUp(null), hangUpColor));
                break;
        }
    }
}
