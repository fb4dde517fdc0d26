using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Albatross.Core;
using Albatross.Platform;

namespace Albatross.UI;

/// <summary>The other person's screen: one borderless-ish black window.</summary>
public sealed class RemoteWindow : Window, IRemoteView
{
    private readonly string peer;
    private readonly ChatSession chat;
    private readonly Action closed;
    private readonly Image image = new()
    {
        Stretch = Stretch.Uniform,
        Cursor = Cursors.Arrow,
    };
    private readonly Grid stage = new() { Background = Brushes.Black };
    private int fullWidth;
    private int fullHeight;
    private double level = 1.0;
    private readonly TextBlock zoomText = new()
    {
        VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 8, 0), FontSize = 12,
    };
    private WriteableBitmap? bitmap;
    private int screenWidth, screenHeight;
    private Action<InputEvent>? send;
    private KeyboardHook? hook;
    private bool closing;
    private readonly BlockingCollection<VideoFrame> frames = new(new ConcurrentQueue<VideoFrame>(), 8);
    private readonly Thread decoder;
    private volatile bool needKeyframe;
    private RegionRect region = RegionRect.Full;
    private RegionRect wanted = RegionRect.Full;
    private DateTime lastRequest = DateTime.MinValue;
    private readonly System.Windows.Threading.DispatcherTimer requestTimer = new()
    { Interval = TimeSpan.FromMilliseconds(85) };
    private readonly System.Windows.Threading.DispatcherTimer panTimer = new()
    { Interval = TimeSpan.FromMilliseconds(66) };
    private readonly StackPanel displayButtons = new() { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 14, 0), Visibility = Visibility.Collapsed };
    private readonly Button accessButton;
    private Action? requestAccess;
    private const double ChatWidth = 320;
    /// <summary>Whether opening the chat widened the window, so closing it narrows it back.</summary>
    private bool chatWidened;
    private readonly ChatPanel chatPanel;
    private readonly Border chatBorder;

    public Action<RegionRect>? RequestRegion { private get; set; }
    public Action<int>? RequestDisplay { private get; set; }
    /// <summary>Ask for an unattended access; the button stays hidden while this is unset or once the access exists.</summary>
    public Action? RequestAccess
    {
        set { requestAccess = value; accessButton.Visibility = value == null ? Visibility.Collapsed : Visibility.Visible; }
    }

    public RemoteWindow(string peer, ChatSession chat, Action closed)
    {
        this.peer = peer;
        this.chat = chat;
        this.closed = closed;
        Title = Loc.L("{0} — Albatross (affichage seul)", peer);
        Width = 1280;
        Height = 800;
        Background = Brushes.Black;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        var bar = new DockPanel { Background = (Brush)FindResource("Sidebar"), LastChildFill = false };
        var tools = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(6) };
        tools.Children.Add(displayButtons);
        tools.Children.Add(Tool("−", Loc.L("Zoom arrière"), ZoomOut));
        tools.Children.Add(zoomText);
        tools.Children.Add(Tool("+", Loc.L("Zoom avant, là où se trouve le pointeur"), ZoomIn));
        tools.Children.Add(Tool("⤢", Loc.L("Ajuster : tout l'écran distant"), () => SetZoom(1, null)));
        var chatButton = Tool($"💬  {Loc.L("Discussion")}",
            Loc.L("Écrire à la personne devant l'autre appareil : le message s'affiche aussitôt chez elle."),
            ToggleChat);
        chatButton.Margin = new Thickness(16, 0, 0, 0);
        tools.Children.Add(chatButton);
        if (chat.Voice != null)
        {
            tools.Children.Add(Tool($"📞  {Loc.L("Appel")}",
                Loc.L("Parler de vive voix avec la personne devant l'autre appareil ; elle répond depuis sa discussion."),
                () => { chat.Voice?.Start(); ShowChat(false); }));
        }
        if (chat.Files != null)
        {
            // The same upload you would get dragging onto the canvas: there is no
            // reachable desktop to drop onto from the keyboard.
            tools.Children.Add(Tool($"📎  {Loc.L("Fichier…")}",
                Loc.L("Envoyer un fichier à l'autre appareil : il arrive dans ses Téléchargements. Glissé sur l'écran distant, il arrive sur son Bureau."),
                () => ChatPanel.ChooseFiles(chat)));
            stage.AllowDrop = true;
            stage.DragOver += (_, e) =>
            {
                e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
                e.Handled = true;
            };
            stage.Drop += (_, e) => ChatPanel.SendDropped(chat, e, onDesktop: true);
        }
        accessButton = Tool($"🔑  {Loc.L("Accès sans code…")}",
            Loc.L("Demander à la personne de pouvoir revenir sur cet appareil sans code ni validation."),
            AskAccess);
        accessButton.Visibility = Visibility.Collapsed;
        tools.Children.Add(accessButton);
        DockPanel.SetDock(tools, Dock.Right);
        bar.Children.Add(tools);
        bar.Children.Add(new TextBlock
        {
            Text = Loc.L("Tout le clavier part à l'appareil distant. Fermer cette fenêtre termine la session."),
            Style = (Style)FindResource("Small"), VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(12, 0, 0, 0),
        });
        // The chat opens as a panel beside the screen, exactly like the page's
        // 💬 Discussion pane: typing there must never scroll or click the
        // remote desktop through the hook.
        var pane = new DockPanel();
        chatPanel = new ChatPanel(chat) { Width = ChatWidth, Visibility = Visibility.Collapsed };
        chatBorder = new Border
        {
            Child = chatPanel,
            BorderBrush = (Brush)FindResource("CardBorder"), BorderThickness = new Thickness(1, 0, 0, 0),
            Visibility = Visibility.Collapsed,
        };
        DockPanel.SetDock(bar, Dock.Top);
        pane.Children.Add(bar);
        DockPanel.SetDock(chatBorder, Dock.Right);
        pane.Children.Add(chatBorder);
        stage.Children.Add(image);
        pane.Children.Add(stage);

        // A resized stage needs a crop region matching its new shape.
        stage.SizeChanged += (_, _) => { if (level > 1.001) SetZoom(level, null); };
        Content = pane;
        UpdateZoomText();
        image.MouseMove += (_, e) => Pointer("move", e, null);
        // Clearing the chat draft's focus lets the keyboard hook forward keys again. Capturing the
        // mouse means the release reaches this window even outside it.
        image.MouseDown += (_, e) => { if (chatPanel.Typing) Keyboard.ClearFocus(); image.CaptureMouse(); Pointer("down", e, e); };
        image.MouseUp += (_, e) =>
        {
            Pointer("up", e, e);
            // Capture is held until every button is up, so a right click during a left drag does
            // not end the drag.
            if (Mouse.LeftButton == MouseButtonState.Released && Mouse.RightButton == MouseButtonState.Released)
            {
                image.ReleaseMouseCapture();
            }
        };
        // The wheel delta is divided by 4: one standard notch of 120 becomes 30.
        image.MouseWheel += (_, e) => send?.Invoke(new InputEvent { Kind = "scroll", Dx = 0, Dy = e.Delta / 4.0, Flags = hook?.Flags });
        requestTimer.Tick += (_, _) =>
        {
            // 12/s is far less than the encoder can produce, and the trailing send
            // guarantees where you land is always what you are shown.
            requestTimer.Stop();
            lastRequest = DateTime.UtcNow;
            RequestRegion?.Invoke(wanted);
        };
        panTimer.Tick += (_, _) => Pan();
        // An alt-tab during a click must not leave the remote mouse button held.
        Deactivated += (_, _) => hook?.Reset();
        ChatWindow.Dock(chat, ShowChat);
        Closed += (_, _) =>
        {
            ChatWindow.Dock(chat, null);
            chatPanel.Detach();
            hook?.Dispose();
            // Ending adding lets the decoder's foreach finish, and Show then takes no more frames.
            frames.CompleteAdding();
            requestTimer.Stop();
            panTimer.Stop();
            // When the session itself closed the window, the closed callback is not called back
            // into it.
            if (!closing)
            {
                closed();
            }
        };
        decoder = new Thread(Decode) { IsBackground = true, Name = "Albatross décodage" };
        decoder.Start();
        Show();
        Activate();
    }

    private void ShowChat(bool focus)
    {
        if (chatBorder.Visibility != Visibility.Visible)
        {
            chatBorder.Visibility = chatPanel.Visibility = Visibility.Visible;
            // Keep the remote screen the size the user asked for: the pane widens
            // the window rather than squeezing the picture.
            if (WindowState == WindowState.Normal)
            {
                // The window only widens in its normal state, since a maximized window cannot
                // grow. The left edge then moves back so the right edge stays within the work
                // area.
                Width += ChatWidth;
                chatWidened = true;
                var area = SystemParameters.WorkArea;
                if (Left + Width > area.Right)
                    Left = Math.Max(area.Left, area.Right - Width);
            }
        }
        if (focus)
        {
            Activate();
            chatPanel.FocusDraft();
        }
    }

    private void ToggleChat()
    {
        if (chatBorder.Visibility != Visibility.Visible) { ShowChat(true); return; }
        chatBorder.Visibility = chatPanel.Visibility = Visibility.Collapsed;
        if (chatWidened && WindowState == WindowState.Normal)
            Width -= ChatWidth;
        chatWidened = false;
        Keyboard.ClearFocus();
    }

    private Button Tool(string text, string tip, Action action)
    {
        var button = new Button
        {
            Content = text, ToolTip = tip, Padding = new Thickness(10, 4, 10, 4),
            Margin = new Thickness(2, 0, 2, 0), Focusable = false,
        };
        button.Click += (_, _) => action();
        return button;
    }

    private void AskAccess()
    {
        var answer = MessageBox.Show(this,
            Loc.L("La personne devant {0} devra l'accepter. Ensuite, tu pourras te connecter à cet appareil à tout moment, sans code ni validation ; un bandeau lui signalera chaque connexion, et elle pourra retirer cet accès dans ses réglages.", peer),
            Loc.L("Demander l'accès sans code ?"), MessageBoxButton.OKCancel, MessageBoxImage.Question);
        if (answer != MessageBoxResult.OK) return;
        accessButton.IsEnabled = false;
        accessButton.ToolTip = Loc.L("Demande envoyée : en attente de la réponse de la personne.");
        requestAccess?.Invoke();
    }

    /// <summary>Called by the page when the answer arrives.</summary>
    public void AccessAnswered(bool granted, string message)
    {
        // Re-enabled either way so a refused request can be asked again.
        accessButton.IsEnabled = true;
        accessButton.ToolTip = Loc.L("Demander à la personne de pouvoir revenir sur cet appareil sans code ni validation.");
        if (granted)
            accessButton.Visibility = Visibility.Collapsed;  // registered: nothing left to ask
        // Showing the message later lets this call return before the modal box blocks.
        Dispatcher.BeginInvoke(() => MessageBox.Show(this, message,
            granted ? Loc.L("Accès sans code accordé") : Loc.L("Accès sans code refusé"),
            MessageBoxButton.OK, granted ? MessageBoxImage.Information : MessageBoxImage.Warning));
    }

    /// <summary>Size the window to the remote screen on first contact.</summary>
    public void SetScreen(int width, int height)
    {
        var first = fullWidth == 0;
        fullWidth = width; fullHeight = height;
        // While zoomed, the decode size comes from SetRegion, so only an unzoomed view takes the
        // full screen size here.
        if (level <= 1.001) { screenWidth = width; screenHeight = height; }
        if (!first) return;
        var area = SystemParameters.WorkArea;
        // The window is 90% of the work area wide, plus 40 for the tool bar. If that is too tall,
        // it is fitted to 90% of the height instead, keeping the remote aspect.
        var aspect = (double)width / height;
        var w = area.Width * 0.9;
        var h = w / aspect + 40;
        if (h > area.Height * 0.9) { h = area.Height * 0.9; w = (h - 40) * aspect; }
        Width = w; Height = h;
        Left = area.Left + (area.Width - w) / 2; Top = area.Top + (area.Height - h) / 2;
    }

    /// <summary>One button per remote display; hidden when there is only one to pick.</summary>
    public void SetDisplays(int[][]? displays, int current)
    {
        displayButtons.Children.Clear();
        displayButtons.Visibility = displays != null && displays.Length > 1 ? Visibility.Visible : Visibility.Collapsed;
        if (displays == null || displays.Length <= 1) return;
        displayButtons.Children.Add(new TextBlock
        {
            Text = "🖥", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0),
        });
        for (var i = 0; i < displays.Length; i++)
        {
            var index = i;
            var label = i == 0 ? Loc.L("Écran {0} (principal)", i + 1) : Loc.L("Écran {0}", i + 1);
            var size = displays[i] is { Length: 2 } d ? $" — {d[0]} × {d[1]}" : "";
            var button = Tool($"{i + 1}", Loc.L("Afficher cet écran de l'appareil distant : {0}", label + size), () =>
            {
                // Picking the display already shown does nothing. Otherwise the zoom is reset
                // first so an old crop is not applied to the new screen.
                if (index == current) return;
                SetZoom(1, null);
                RequestDisplay?.Invoke(index);
            });
            if (i == current) button.Style = (Style)FindResource("Primary");
            displayButtons.Children.Add(button);
        }
    }

    /// <summary>Null = display only (the host refused control).</summary>
    public void SetControl(Action<InputEvent>? send)
    {
        this.send = send;
        Title = send == null ? Loc.L("{0} — Albatross (affichage seul)", peer) : Loc.L("{0} — Albatross", peer);
        // The hook is created once, on the first grant of control. Afterwards its filter reads the
        // current send, so losing control simply stops forwarding.
        if (send != null && hook == null)
        {
            // Only one window ever holds the foreground while capturing, and it is
            // exactly when this one has it.
            hook = new KeyboardHook(() => IsActive && this.send != null && !chatPanel.Typing,
                e => this.send?.Invoke(e));
        }
    }

    /// <summary>The current zoom factor.</summary>
    private double Zoom => level;
    private static readonly double[] ZoomLevels = [1, 1.5, 2, 3, 4, 6];

    /// <returns>False while a keyframe is awaited after a picture that would not decode.</returns>
    public bool Show(VideoFrame frame)
    {
        // Dropping delta frames until a keyframe arrives keeps corrupted references from being
        // shown. A false return tells the caller that a keyframe is awaited.
        if (needKeyframe && !frame.Keyframe) return false;  // stale until the next one
        // TryAdd fails without blocking when 8 frames are already queued, so a slow decoder drops
        // the newest frames rather than stalling the caller. The frames after a dropped one lack
        // their reference, so a keyframe is awaited and asked for.
        if (!frames.IsAddingCompleted && !frames.TryAdd(frame))  // a torn-down window takes none
        {
            needKeyframe = true;
            return false;
        }
        return true;
    }

    public void SetRegion(RegionRect region, int? width, int? height)
    {
        this.region = region;
        if (width is { } w && height is { } h) { screenWidth = w; screenHeight = h; }
    }

    void IRemoteView.Close()
    {
        closing = true;
        // Closing goes through the dispatcher because this can be called from a thread other than
        // the UI thread.
        Dispatcher.BeginInvoke(Close);
    }

    private void Decode()
    {
        using var decoder = new H264Decoder();
        foreach (var frame in frames.GetConsumingEnumerable())
        {
            try
            {
                // screenWidth and screenHeight are written on the UI thread and read here without
                // a lock, so a change can reach the decoder one frame late.
                var bgra = decoder.Decode(frame, screenWidth, screenHeight);
                if (bgra == null) continue;
                // Any successful decode ends the wait for a keyframe that started in the catch
                // block below.
                needKeyframe = false;
                var (w, h) = decoder.LastSize;
                // A backlog means the screen moved on: showing every queued frame in
                // turn would replay the whole history of the motion.
                if (frames.Count > 1) continue;
                Dispatcher.BeginInvoke(() =>
                {
                    // The bitmap is only rebuilt when the decoded size changes, for example after
                    // a zoom or a display switch. Otherwise the pixels are written into the
                    // existing bitmap.
                    if (bitmap == null || bitmap.PixelWidth != w || bitmap.PixelHeight != h)
                    {
                        bitmap = new WriteableBitmap(w, h, 96, 96, PixelFormats.Bgra32, null);
                        image.Source = bitmap;
                    }
                    bitmap.WritePixels(new Int32Rect(0, 0, w, h), bgra, w * 4, 0);
                });
            }
            catch (Exception)
            {
                // After a bad picture, frames are dropped until the next keyframe:
                // the stream repairs itself.
                needKeyframe = true;
            }
        }
    }

    private void Pointer(string kind, MouseEventArgs e, MouseButtonEventArgs? button)
    {
        if (send == null || image.ActualWidth <= 0) return;
        var p = e.GetPosition(image);
        // Positions are clamped to the picture so a captured drag past the window edge stays at
        // the remote border. The fractions are then mapped through the current region, so a zoomed
        // view clicks the right remote pixel.
        var (fx, fy) = (Math.Clamp(p.X / image.ActualWidth, 0, 1), Math.Clamp(p.Y / image.ActualHeight, 0, 1));
        send(new InputEvent
        {
            Kind = kind, X = region.X + (fx * region.Width), Y = region.Y + (fy * region.Height),
            Button = button?.ChangedButton switch
            {
                null => null,
                MouseButton.Left => 0, MouseButton.Right => 1, MouseButton.Middle => 2, MouseButton.XButton1 => 3,
                _ => 4,
            },
            Clicks = button?.ClickCount,
            Flags = hook?.Flags,
        });
    }

    /// <summary>The remote point under the pointer, normalized; null when it is off the drawn picture.</summary>
    private (double, double)? PointerOnRemote
    {
        get
        {
            if (image.ActualWidth <= 0) return null;
            var p = Mouse.GetPosition(image);
            if (p.X < 0 || p.Y < 0 || p.X > image.ActualWidth || p.Y > image.ActualHeight) return null;
            return (region.X + (p.X / image.ActualWidth * region.Width),
                    region.Y + (p.Y / image.ActualHeight * region.Height));
        }
    }

    /// <summary>
    /// The 0.01 margins step past the current level even when it is not exactly one of the listed
    /// values. Above 6 the zoom stays at 6, and below 1.5 it goes back to 1.
    /// </summary>
    private void ZoomIn() => SetZoom(ZoomLevels.FirstOrDefault(z => z > Zoom + 0.01, ZoomLevels[^1]), PointerOnRemote);
    private void ZoomOut() => SetZoom(ZoomLevels.LastOrDefault(z => z < Zoom - 0.01, 1), PointerOnRemote);

    private void SetZoom(double newLevel, (double X, double Y)? center)
    {
        level = Math.Clamp(newLevel, 1, ZoomLevels[^1]);
        // Without a pointer position, the zoom keeps the centre of the region last asked for.
        var (cx, cy) = center ?? (wanted.X + wanted.Width / 2.0, wanted.Y + wanted.Height / 2.0);
        // With no known screen size or stage height, no crop can be computed, so the view falls
        // back to the full screen at level 1.
        if (level <= 1.001 || fullWidth == 0 || stage.ActualHeight <= 0)
        {
            level = 1;  // an unknown shape cannot be cropped against
            Request(RegionRect.Full);
        }
        else
        {
            // A crop with the stage's aspect, narrowed when it would be wider than
            // the screen: one scale, never a distorted picture.
            var view = stage.ActualWidth / stage.ActualHeight;
            var fraction = 1.0 / level;
            // The crop width is the height fraction scaled by the stage's aspect over the remote
            // aspect. For example, at level 2 on a 16:10 stage showing a 16:9 screen, fraction is
            // 0.5 and w = 0.5 × 1.6 / 1.778 ≈ 0.45 of the remote width.
            var w = fraction * view / ((double)fullWidth / fullHeight);
            // When the stage is relatively wider than the remote screen, the width would pass 1.
            // Both sides shrink by the same factor, so the shape keeps the stage's aspect and only
            // gets smaller.
            if (w > 1) { fraction /= w; w = 1; }
            Request(new RegionRect(cx - (w / 2), cy - (fraction / 2), w, fraction));
        }
        if (level > 1.001) panTimer.Start(); else panTimer.Stop();
        UpdateZoomText();
    }

    private void Request(RegionRect r)
    {
        // Never ask for a patch larger than the screen, and never outside it.
        var w = Math.Min(r.Width, 1.0);
        var h = Math.Min(r.Height, 1.0);
        // Clamping to 1 − w keeps the whole patch inside the screen: a zoom centred near the right
        // edge slides left instead of being cut off.
        var rect = new RegionRect(Math.Clamp(r.X, 0, 1 - w), Math.Clamp(r.Y, 0, 1 - h), w, h);
        // An unchanged region sends nothing, which also stops Pan from re-sending once it has
        // reached an edge.
        if (rect == wanted) return;
        wanted = rect;
        UpdateZoomText();
        requestTimer.Stop();
        // Keeps requests at least 85 ms apart: with the last one sent 30 ms ago, the timer waits
        // 55 ms; once 85 ms have passed it fires after 1 ms, since a zero interval is not used.
        // Restarting the timer means only the latest wanted region is sent.
        var wait = TimeSpan.FromMilliseconds(85) - (DateTime.UtcNow - lastRequest);
        requestTimer.Interval = wait > TimeSpan.Zero ? wait : TimeSpan.FromMilliseconds(1);
        requestTimer.Start();
    }

    /// <summary>Scroll with the pointer at an edge of the picture: the note that does
    /// not fit the window should be readable without leaving it, the way you would
    /// slide a window over the page.</summary>
    private void Pan()
    {
        if (!IsActive || image.ActualWidth <= 0) return;
        var p = Mouse.GetPosition(image);
        // A 2-unit slack keeps panning alive right on the picture's border.
        if (p.X < -2 || p.Y < -2 || p.X > image.ActualWidth + 2 || p.Y > image.ActualHeight + 2) return;
        // The edge band is 6% of the shorter side, and each 66 ms tick moves the view by 4% of its
        // size.
        var band = Math.Min(image.ActualWidth, image.ActualHeight) * 0.06;
        var dx = p.X < band ? -1 : p.X > image.ActualWidth - band ? 1 : 0;
        var dy = p.Y < band ? -1 : p.Y > image.ActualHeight - band ? 1 : 0;
        if (dx == 0 && dy == 0) return;
        var step = wanted with { X = wanted.X + (dx * wanted.Width * 0.04), Y = wanted.Y + (dy * wanted.Height * 0.04) };
        Request(step);
    }

    private void UpdateZoomText() => zoomText.Text = Loc.L("{0} %", Math.Round(Zoom * 100));
}
