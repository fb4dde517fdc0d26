/*
 * Shows each conversation in a small always-on-top window in the bottom right corner, or hands it
 * to whichever host has docked that conversation. Open and Docked are static maps keyed by
 * session, and Present checks Docked first, then reuses or creates the window. Follow subscribes
 * to a session's call and message events and moves each handler onto the UI dispatcher before
 * calling Present. Bubble builds the visual for one message. For a file message, it returns a
 * repaint callback in Tag so the caller can push later transfer updates.
 */
using Albatross.Core;
using Microsoft.Win32;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Albatross.UI;

/// Pops when a message arrives — from either side.
public sealed class ChatWindow : Window
{
    /// <summary>
    /// The window's only content; it is detached when the window closes.
    /// </summary>
    private readonly ChatPanel panel;

    // One per conversation, brought back rather than doubled
    private static readonly Dictionary<ChatSession, ChatWindow> Open = new();

    // A thread shown elsewhere is brought up there instead of in its own window
    private static readonly Dictionary<ChatSession, Action<bool>> Docked = new();
    /// <summary>
    /// A non-null callback reroutes every later Present for this session to that host; passing null
    /// removes it, and Present goes back to the floating window.
    /// </summary>
    public static void Dock(ChatSession chat, Action<bool>? show)
    {
        if (show == null) Docked.Remove(chat);
        else Docked[chat] = show;
    }

    /// Bring a conversation up, taking the focus only when asked.
    public static void Present(ChatSession chat, bool focus)
    {
        // Already up somewhere — in the remote window, say: bring it up there, in front of the remote
        if (Docked.TryGetValue(chat, out var show))
        {
            // Focus is passed on unchanged, and no floating window is created or shown.
            show(focus);
            return;
        }
        if (!Open.TryGetValue(chat, out var window))
        {
            // Created at most once while open; the Closed handler below removes the entry, so the
            // next Present builds a new window rather than reusing a closed one.
            window = new ChatWindow(chat);
            Open[chat] = window;
            window.Closed += (_, _) =>
            {
                Open.Remove(chat);
                window.panel.Detach();
            };
        }
        // Set before Show, so a pop with focus false does not take the keyboard from the user's
        // current window.
        window.ShowActivated = focus;
        if (!window.IsVisible) window.Show();
        if (focus)
        {
            window.Activate();
            window.panel.FocusDraft();
        }
    }

    /// Keep a conversation up to date: bring the window up when a message arrives or a call rings.
    public static void Follow(ChatSession chat)
    {
        // Each call adds another pair of handlers, and the session may raise these events off the
        // UI thread, so every handler is queued to the dispatcher.
        chat.CallChanged += ringing => Application.Current.Dispatcher.BeginInvoke(() =>
        {
            // Only the start of ringing pops anything; the end of a call is ignored here.
            if (!ringing) return;
            Present(chat, false);
            CallWindow.Present(chat);
        });
        chat.MessageAdded += message => Application.Current.Dispatcher.BeginInvoke(() =>
        {
            // The peer's messages pop the thread, and so do files from either side
            if (!message.Mine || message.File != null) Present(chat, false);
            // The sound is for the peer's messages only, so one's own file messages pop the thread
            // silently.
            if (!message.Mine) System.Media.SystemSounds.Asterisk.Play();
        });
    }

    private ChatWindow(ChatSession chat)
    {
        Title = Loc.L("Discussion avec {0}", chat.Peer);
        Width = 380;
        Height = 460;
        MinWidth = 300;
        MinHeight = 280;
        Topmost = true;
        ShowInTaskbar = false;
        Background = (Brush)FindResource("Window");
        // Bottom right of the work area
        WindowStartupLocation = WindowStartupLocation.Manual;
        var work = SystemParameters.WorkArea;
        // With a work area whose right edge is 1920, Left is 1920 − 380 − 24 = 1516, leaving a 24
        // pixel gap from the edge.
        Left = work.Right - Width - 24;
        Top = work.Bottom - Height - 24;
        Content = panel = new ChatPanel(chat);
    }

    /// One message as it sits in the conversation — who wrote it, at what time, whichever window.
    /// A file message carries its own progress, and its Tag repaints that progress.
    public static FrameworkElement Bubble(ChatMessage message, TransferStatus? status = null)
    {
        Brush text = message.Mine ? Brushes.White : (Brush)Application.Current.FindResource("Text");
        FrameworkElement lines = new TextBlock { Text = message.Text, Foreground = text };
        if (message.File is { } file)
        {
            var box = new StackPanel();
            box.Children.Add(new TextBlock { Text = "📄  " + file.Name, Foreground = text, FontWeight = FontWeights.SemiBold });
            var detail = new TextBlock { Foreground = text, FontSize = 11, Opacity = 0.85, Margin = new Thickness(0, 2, 0, 0) };
            var bar = new ProgressBar { Height = 4, Maximum = 1, Margin = new Thickness(0, 4, 0, 0), Visibility = Visibility.Collapsed };
            var show = new Button
            {
                Content = Loc.L("Afficher dans l'Explorateur"), FontSize = 11,
                Padding = new Thickness(6, 2, 6, 2), Margin = new Thickness(0, 6, 0, 0),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Visibility = Visibility.Collapsed
            };
            string? path = null;
            // The path is captured by the closure and rewritten by Paint, so the button always
            // selects the most recently received file in Explorer.
            show.Click += (_, _) => { if (path != null) Process.Start("explorer.exe", $"/select,\"{path}\""); };
            box.Children.Add(detail);
            box.Children.Add(bar);
            box.Children.Add(show);
            void Paint(TransferStatus? s)
            {
                // A null status gives a null label, and the line then shows only the size.
                var state = s?.State switch
                {
                    TransferState.Waiting => Loc.L("en attente…"),
                    TransferState.Sending => Loc.L("envoi… {0} %", (int)(s.Progress * 100)),
                    TransferState.Receiving => Loc.L("réception… {0} %", (int)(s.Progress * 100)),
                    TransferState.Sent => Loc.L("envoyé"),
                    TransferState.Received => s.Path is { } p && Path.GetDirectoryName(p) == FileTransfers.DesktopFolder
                        ? Loc.L("reçu sur le Bureau")
                        : Loc.L("reçu dans Téléchargements"),
                    TransferState.Failed or TransferState.Cancelled => s.Error,
                    _ => null
                };
                // For example, "1.5 Mo · envoi… 42 %" while a 1.5 MB file is sending.
                detail.Text = Size(file.Size) + (state == null ? "" : " · " + state);
                bar.Visibility = s?.State is TransferState.Sending or TransferState.Receiving
                    ? Visibility.Visible : Visibility.Collapsed;
                bar.Value = s?.Progress ?? 0;
                path = s is { State: TransferState.Received } ? s.Path : null;
                show.Visibility = path == null ? Visibility.Collapsed : Visibility.Visible;
            }
            Paint(status);
            lines = box;
            // Callers invoke this with each new status; for plain text messages, Tag stays null.
            box.Tag = new Action<TransferStatus>(Paint);
        }
        var bubble = new Border
        {
            Child = lines,
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(11, 7, 11, 7),
            MaxWidth = 280,
            Background = message.Mine
                ? (Brush)Application.Current.FindResource("AccentStrong")
                : new SolidColorBrush(Color.FromArgb(40, 255, 255, 255))
        };
        var copy = new MenuItem { Header = Loc.L("Copier") };
        copy.Click += (_, _) =>
        {
            // A file message copies its name, not its text; a COMException from a busy clipboard
            // is swallowed.
            try { Clipboard.SetText(message.File?.Name ?? message.Text); }
            catch (System.Runtime.InteropServices.COMException) { }
        };
        bubble.ContextMenu = new ContextMenu { Items = { copy } };
        var when = new TextBlock
        {
            Text = message.Date.ToLocalTime().ToString("HH:mm"),
            FontSize = 10,
            Foreground = (Brush)Application.Current.FindResource("Muted")
        };
        var column = new StackPanel
        {
            HorizontalAlignment = message.Mine
                ? System.Windows.HorizontalAlignment.Right
                : System.Windows.HorizontalAlignment.Left,
            Margin = new Thickness(0, 0, 0, 8)
        };
        when.HorizontalAlignment = column.HorizontalAlignment;
        column.Children.Add(bubble);
        column.Children.Add(when);
        // The callback is copied onto the returned column so callers can reach it without digging
        // into the bubble.
        column.Tag = lines.Tag;
        return column;
    }

    /// <summary>
    /// Decimal thresholds: 999 gives "999 octets", 1 500 000 gives "1.5 Mo".
    /// </summary>
    private static string Size(long bytes) => bytes switch
    {
        < 1_000 => Loc.L("{0} octets", bytes),
        < 1_000_000 => Loc.L("{0:0.#} Ko", bytes / 1e3),
        < 1_000_000_000 => Loc.L("{0:0.#} Mo", bytes / 1e6),
        _ => Loc.L("{0:0.##} Go", bytes / 1e9),
    };
}
