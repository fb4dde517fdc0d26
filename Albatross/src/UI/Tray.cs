/*
 * Shows a notification-area icon whose corner dot reflects the host's session and link state. Its
 * menu is rebuilt from the host, the controller and the updater each time it opens. The
 * constructor loads the bird bitmap once, subscribes to the host's Changed event and draws the
 * first icon, and each change goes through the WPF dispatcher before Update reads the host. Update
 * redraws only when the dot colour changes and destroys the previous icon handle.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Forms;
using Albatross.Core;
using Albatross.Platform;

namespace Albatross.UI;

/// <summary>
/// The notification-area icon and its menu. Reads the host, which owns every state — nothing here
/// remembers who is connected, so the menu can never disagree with the window.
/// </summary>
public sealed class Tray : IDisposable
{
    private readonly NotifyIcon icon = new() { Visible = true, Text = "Albatross" };
    private readonly System.Drawing.Bitmap bird;
    private System.Drawing.Icon? current;
    /// <summary>
    /// Holds the ARGB value of the last drawn dot as text. Starting empty forces the first Update
    /// to draw.
    /// </summary>
    private string lastKey = "";

    public Tray()
    {
        using var stream = System.Windows.Application.GetResourceStream(new Uri("pack://application:,,,/Assets/TrayBird.png"))!.Stream;
        bird = new System.Drawing.Bitmap(stream);
        icon.ContextMenuStrip = new ContextMenuStrip();
        icon.ContextMenuStrip.Opening += (_, _) => BuildMenu();
        icon.MouseClick += (_, e) => { if (e.Button == MouseButtons.Left) ShowMenu(); };
        icon.DoubleClick += (_, _) => App.Current.ShowMain();
        // BeginInvoke makes Update run on the WPF dispatcher, so the tray icon and the drawing
        // fields are only touched from there after a change.
        App.Current.Host.Changed += () => System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(Update));
        Update();
    }

    // A left click opens the menu too — ShowContextMenu is not public, so it is reached
    // through reflection.
    private void ShowMenu()
    {
        // If the method is not found, the null-conditional call leaves the click without effect.
        typeof(NotifyIcon).GetMethod("ShowContextMenu",
            System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)?.Invoke(icon, null);
    }

    /// <summary>Re-reads the host — for changes the host cannot publish, like monitor names.</summary>
    public void Refresh() => Update();

    private void Update()
    {
        var host = App.Current.Host;
        // Session state is checked before link state, so a pending or active session shows orange
        // even when online. With no such session, Online is green, Connecting is orange and
        // anything else is red.
        var (color, status) = (host.Link, host.Current?.State) switch
        {
            (_, HostService.SessionState.Pending) =>
                (System.Drawing.Color.FromArgb(255, 159, 10), Loc.L("demande de prise en main en attente")),
            (_, HostService.SessionState.Active) =>
                (System.Drawing.Color.FromArgb(255, 159, 10), Loc.L("piloté par {0}", host.Current!.Peer)),
            (HostService.LinkState.Online, _) =>
                (System.Drawing.Color.FromArgb(52, 199, 89), Loc.L("en ligne")),
            (HostService.LinkState.Connecting, _) =>
                (System.Drawing.Color.FromArgb(255, 159, 10), Loc.L("connexion…")),
            _ => (System.Drawing.Color.FromArgb(255, 69, 58), Loc.L("hors ligne")),
        };
        var tip = "Albatross — " + status;
        // The tooltip is cut to 63 characters before it is assigned.
        icon.Text = tip.Length > 63 ? tip[..63] : tip;
        var key = color.ToArgb().ToString();
        // The key holds only the colour, so a new peer or status text updates the tooltip but
        // skips the redraw.
        if (key == lastKey) return;
        lastKey = key;
        var old = current;
        current = Draw(color);
        icon.Icon = current;
        // The old icon is released only after the new one is assigned. DestroyIcon is needed
        // because Icon.FromHandle does not own the handle that GetHicon created.
        if (old is not null) { DestroyIcon(old.Handle); old.Dispose(); }
    }

    /// <summary>The bird with a presence dot in the corner — still the brand, now also a status.</summary>
    private System.Drawing.Icon Draw(System.Drawing.Color dot)
    {
        using var canvas = new System.Drawing.Bitmap(32, 32);
        using var g = System.Drawing.Graphics.FromImage(canvas);
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
        var width = 32f;
        // Keeps the bird's aspect ratio at 32 px wide and centres it vertically, raised by 3 px. A
        // 64×48 image gives a height of 24 and a top of (32 − 24) / 2 − 3 = 1.
        var height = 32f * bird.Height / bird.Width; // the logo PNG has its own dimensions
        g.DrawImage(bird, 0, (32 - height) / 2 - 3, width, height);
        using var ring = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(30, 30, 30));
        using var fill = new System.Drawing.SolidBrush(dot);
        // A dark 13 px disc at 19,19 holds the 9 px coloured disc at 21,21. This leaves a 2 px
        // ring around the dot, which touches the bottom-right corner.
        g.FillEllipse(ring, 32 - 13, 32 - 13, 13, 13);
        g.FillEllipse(fill, 21, 21, 9, 9);
        return System.Drawing.Icon.FromHandle(canvas.GetHicon());
    }

    /// <summary>
    /// Runs on every Opening: items are cleared and recreated, so labels and actions reflect the
    /// current host, controller and updater.
    /// </summary>
    private void BuildMenu()
    {
        var menu = icon.ContextMenuStrip!;
        menu.Items.Clear();
        var host = App.Current.Host;
        var control = App.Current.Control;
        // Only an active session adds this block; a pending one adds no session items.
        if (host.Current is { State: HostService.SessionState.Active } session)
        {
            menu.Items.Add(Bold(Loc.L("Piloté par {0}", session.Peer)));
            menu.Items.Add(Label(Loc.L("Depuis {0:HH:mm}", session.Started)));
            if (host.Chat is { } live) menu.Items.Add(Loc.L("Discussion…"), null, (_, _) => ChatWindow.Present(live, true));
            menu.Items.Add(Loc.L("Couper la session"), null, (_, _) => host.EndSession());
            menu.Items.Add(new ToolStripSeparator());
        }
        // Spoken for by the controller while piloting, exactly as while hosting.
        if (control.State is ControlService.Phase.Active)
        {
            menu.Items.Add(Bold(Loc.L("Vous pilotez {0}", control.Detail)));
            if (control.Chat is { } live) menu.Items.Add(Loc.L("Discussion…"), null, (_, _) => ChatWindow.Present(live, true));
            menu.Items.Add(Loc.L("Se déconnecter"), null, (_, _) => control.Disconnect());
            menu.Items.Add(new ToolStripSeparator());
        }
        // One glance, three facts: whether anyone can find this PC, and the two words that find it.
        menu.Items.Add(Label(host.Link switch
        {
            HostService.LinkState.Online => Loc.L("Albatross — en ligne"),
            HostService.LinkState.Connecting => Loc.L("Albatross — connexion…"),
            _ => Loc.L("Albatross — hors ligne"),
        }));
        // The identifier and code lines, and the copy action, appear only once the host has a
        // machine id.
        if (host.MachineId is { } id)
        {
            menu.Items.Add(Label(Loc.L("Identifiant : {0}", Relay.FormatId(id))));
            menu.Items.Add(Label(Loc.L("Code : {0}", host.Code)));
            menu.Items.Add(Loc.L("Copier l'identifiant et le code"), null,
                (_, _) => System.Windows.Clipboard.SetText(Loc.L("Identifiant : {0} — Code : {1}", Relay.FormatId(id), host.Code)));
        }
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(Loc.L("Ouvrir Albatross"), null, (_, _) => App.Current.ShowMain());
        menu.Items.Add(Loc.L("Recevoir de l'aide"), null, (_, _) => App.Current.ShowMain(Section.Receive));
        menu.Items.Add(Loc.L("Contrôler un appareil…"), null, (_, _) => App.Current.ShowMain(Section.Control));
        menu.Items.Add(Loc.L("Historique"), null, (_, _) => App.Current.ShowMain(Section.History));
        menu.Items.Add(Loc.L("Réglages…"), null, (_, _) => App.Current.ShowMain(Section.Settings));
        menu.Items.Add(new ToolStripSeparator());
        // When an update is already known, the item installs it. Otherwise the item checks
        // asynchronously and, if nothing is found, shows a 4-second balloon with the updater's
        // last error or the up-to-date message.
        if (Updater.Shared.Available is { } pending)
            menu.Items.Add(Loc.L("Installer la mise à jour {0}…", pending.Version), null, (_, _) => UpdateWindow.Present(pending));
        else
            menu.Items.Add(Loc.L("Rechercher les mises à jour"), null, async (_, _) =>
            {
                var found = await Updater.Shared.CheckAsync();
                if (found is not null) UpdateWindow.Present(found);
                else icon.ShowBalloonTip(4000, "Albatross",
                    Updater.Shared.LastError ?? Loc.L("Albatross {0} est à jour.", Identity.Version), ToolTipIcon.Info);
            });
        menu.Items.Add(Loc.L("Quitter Albatross"), null, (_, _) => App.Current.Quit());
    }

    private static ToolStripItem Label(string text) => new ToolStripLabel(text) { ForeColor = System.Drawing.Color.Gray };
    // One font for every opening of the menu, since the cleared labels never free theirs.
    private static readonly System.Drawing.Font BoldFont = new(System.Windows.Forms.Control.DefaultFont, System.Drawing.FontStyle.Bold);
    private static ToolStripItem Bold(string text) => new ToolStripLabel(text) { Font = BoldFont };

    /// <summary>
    /// Hides the icon before disposing it. The handle of the last drawn icon is destroyed here, as
    /// Update does for earlier ones.
    /// </summary>
    public void Dispose()
    {
        icon.Visible = false;
        icon.Dispose();
        if (current is not null) DestroyIcon(current.Handle);
        bird.Dispose();
    }

    [DllImport("user32.dll")]
    private static extern bool DestroyIcon(IntPtr handle);
}
