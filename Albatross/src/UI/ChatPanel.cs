using Albatross.Core;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Albatross.UI;

/// <summary>
/// One conversation: its messages and files, the call controls, and the draft box. Hosted by
/// ChatWindow and docked beside the remote screen by RemoteWindow.
/// </summary>
public sealed class ChatPanel : DockPanel
{
    private readonly ChatSession chat;
    private readonly StackPanel list = new() { Margin = new Thickness(10) };
    private readonly ScrollViewer scroll;
    private readonly TextBox draft = new()
    {
        MaxLength = ChatSession.MaxLength, TextWrapping = TextWrapping.Wrap, MaxHeight = 90,
        VerticalContentAlignment = VerticalAlignment.Center, Padding = new Thickness(4),
    };
    private readonly Button sendButton = new() { Content = Loc.L("Envoyer"), Margin = new Thickness(6, 0, 0, 0), Padding = new Thickness(10, 4, 10, 4) };
    private readonly StackPanel callButtons = new() { Orientation = Orientation.Horizontal };
    private readonly TextBlock callMessage = new() { TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed };
    private readonly TextBlock endedText = new() { Text = Loc.L("Session terminée."), Margin = new Thickness(10, 0, 10, 6), Visibility = Visibility.Collapsed };
    /// <summary>The repaint action of each file bubble, by message id.</summary>
    private readonly Dictionary<Guid, Action<TransferStatus>> painters = new();
    /// <summary>
    /// Kept as fields so that Detach removes the very delegates that were added.
    /// </summary>
    private readonly Action<ChatMessage> added;
    private readonly Action<Guid, TransferStatus> transferred;
    private readonly Action<bool> callChanged;
    private readonly Action finished;

    /// <summary>True while the draft box has the keyboard: the keyboard hook must not capture then.</summary>
    public bool Typing => draft.IsKeyboardFocusWithin;

    public ChatPanel(ChatSession chat)
    {
        this.chat = chat;
        LastChildFill = true;

        var calls = new StackPanel { Margin = new Thickness(10, 8, 10, 0) };
        calls.Children.Add(callButtons);
        calls.Children.Add(callMessage);
        callMessage.Style = (Style)FindResource("Small");
        endedText.Style = (Style)FindResource("Small");
        SetDock(calls, Dock.Top);
        // The call row is added only when the session has voice.
        if (chat.Voice != null) Children.Add(calls);

        var row = new DockPanel { Margin = new Thickness(10, 0, 10, 10) };
        if (chat.Files != null)
        {
            var file = new Button { Content = "📎", ToolTip = Loc.L("Envoyer un fichier"), Margin = new Thickness(0, 0, 6, 0), Padding = new Thickness(8, 4, 8, 4) };
            file.Click += (_, _) => ChooseFiles(chat);
            SetDock(file, Dock.Left);
            row.Children.Add(file);
            // Dropping files is enabled only when the session can send files.
            AllowDrop = true;
            DragOver += (_, e) =>
            {
                e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
                e.Handled = true;
            };
            Drop += (_, e) => SendDropped(chat, e, onDesktop: false);
        }
        SetDock(sendButton, Dock.Right);
        row.Children.Add(sendButton);
        // Added last, the draft fills whatever width the buttons leave.
        row.Children.Add(draft);
        SetDock(row, Dock.Bottom);
        Children.Add(row);
        SetDock(endedText, Dock.Bottom);
        Children.Add(endedText);
        // Added last, the message list fills the space between the call row and the draft row.
        Children.Add(scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = list });

        sendButton.Click += (_, _) => Send();
        // Enter sends; Shift+Enter is left to the box, which has no line breaks anyway.
        draft.KeyDown += (_, e) => { if (e.Key == Key.Enter) { Send(); e.Handled = true; } };

        // Messages already in the session are drawn before the panel subscribes.
        foreach (var message in chat.Messages) Add(message);
        scroll.ScrollToEnd();
        UpdateCall();
        if (chat.Ended) ShowEnded();

        // The session raises its events from network threads, so each goes through the dispatcher.
        added = message => Dispatcher.BeginInvoke(() => { Add(message); scroll.ScrollToEnd(); });
        // A status for a message that has no painter is ignored.
        transferred = (id, status) => Dispatcher.BeginInvoke(() => { if (painters.TryGetValue(id, out var paint)) paint(status); });
        callChanged = _ => Dispatcher.BeginInvoke(UpdateCall);
        finished = () => Dispatcher.BeginInvoke(ShowEnded);
        chat.MessageAdded += added;
        chat.TransferChanged += transferred;
        chat.CallChanged += callChanged;
        chat.Finished += finished;
    }

    /// <summary>Stops following the session, once the panel is gone.</summary>
    public void Detach()
    {
        chat.MessageAdded -= added;
        chat.TransferChanged -= transferred;
        chat.CallChanged -= callChanged;
        chat.Finished -= finished;
    }

    public void FocusDraft()
    {
        // The draft is disabled once the session ends, and focus is skipped then.
        if (draft.IsEnabled) draft.Focus();
    }

    /// <summary>Picks files and sends them to the peer's Downloads.</summary>
    public static void ChooseFiles(ChatSession chat)
    {
        var dialog = new OpenFileDialog { Multiselect = true, Title = Loc.L("Envoyer un fichier") };
        if (dialog.ShowDialog() != true) return;
        // Does nothing when the session has no file transfer.
        foreach (var path in dialog.FileNames) chat.Files?.Send(path);
    }

    /// <summary>Sends the dropped files; onDesktop lands them on the peer's Desktop.</summary>
    public static void SendDropped(ChatSession chat, DragEventArgs e, bool onDesktop)
    {
        // Drops carrying no files are left unhandled.
        if (e.Data.GetData(DataFormats.FileDrop) is not string[] paths) return;
        foreach (var path in paths) chat.Files?.Send(path, onDesktop);
        e.Handled = true;
    }

    private void Send()
    {
        chat.Say(draft.Text);
        draft.Clear();
    }

    private void Add(ChatMessage message)
    {
        var bubble = ChatWindow.Bubble(message, chat.Transfer(message.Id));
        // Only file bubbles carry a painter in their Tag.
        if (bubble.Tag is Action<TransferStatus> paint) painters[message.Id] = paint;
        list.Children.Add(bubble);
    }

    private void ShowEnded()
    {
        endedText.Visibility = Visibility.Visible;
        // Once the session ends, nothing more can be typed or sent.
        draft.IsEnabled = sendButton.IsEnabled = false;
        UpdateCall();
    }

    private void UpdateCall()
    {
        // The buttons are rebuilt from scratch on every call change.
        callButtons.Children.Clear();
        callMessage.Text = chat.CallMessage ?? "";
        callMessage.Visibility = chat.CallMessage == null ? Visibility.Collapsed : Visibility.Visible;
        // The call message still shows after the session ends; only the buttons are dropped.
        if (chat.Voice is not { } voice || chat.Ended) return;
        switch (chat.Call)
        {
            case CallState.Idle:
                callButtons.Children.Add(CallButton("📞  " + Loc.L("Appel"), voice.Start));
                break;
            case CallState.Calling:
                callButtons.Children.Add(new TextBlock { Text = Loc.L("Appel en cours…"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) });
                callButtons.Children.Add(CallButton(Loc.L("Annuler l'appel"), () => voice.HangUp(null), "Danger"));
                break;
            case CallState.Ringing:
                callButtons.Children.Add(CallButton("📞  " + Loc.L("Répondre"), voice.Accept, "Primary"));
                callButtons.Children.Add(CallButton(Loc.L("Refuser"), () => voice.HangUp("Appel refusé."), "Danger"));
                break;
            case CallState.Active:
                callButtons.Children.Add(CallButton(chat.Muted ? "🔇  " + Loc.L("Micro coupé") : "🎙  " + Loc.L("Couper le micro"), voice.ToggleMute));
                callButtons.Children.Add(CallButton(Loc.L("Raccrocher"), () => voice.HangUp(null), "Danger"));
                break;
        }
    }

    private Button CallButton(string text, Action action, string? style = null)
    {
        var button = new Button { Content = text, Margin = new Thickness(0, 0, 6, 0), Padding = new Thickness(10, 4, 10, 4) };
        if (style != null) button.Style = (Style)FindResource(style);
        button.Click += (_, _) => action();
        return button;
    }
}
