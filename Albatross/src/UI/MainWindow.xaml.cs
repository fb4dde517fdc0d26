/*
 * Drives the main window: a sidebar selects one of five panels (receive, control, devices,
 * history, settings), and each panel is redrawn from scratch by its own Refresh method, reading
 * the host service, the control service, the session history and Settings.Current. The constructor
 * seeds the settings controls, subscribes to the change events of those four sources and routes
 * each notification onto the UI thread to redraw the matching panels. User actions either call
 * into the services or change Settings.Current and save it. Closing the window only hides it,
 * unless the application is quitting or Replace was called. While the devices panel is shown, a
 * timer polls the relay every twenty seconds for presence; the answer colours each device's dot
 * and feeds the online counts in the group headers.
 */
namespace Albatross.UI;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Albatross.Core;
using static Albatross.Core.Relay;
using Albatross.Platform;

/// <summary>La fenêtre principale d'Albatross, avec une navigation par barre latérale.</summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Each handler is kept in a field so that the exact same delegate instance can be removed in
    /// the Closed handler; writing a fresh lambda at unsubscribe time would create a different
    /// delegate and leave the subscription in place.
    /// </summary>
    readonly Action onHost;
    readonly Action onControl;
    readonly Action onHistory;
    readonly Action onSettings;
    /// <summary>
    /// Host and Control are read from App.Current on every access, so the window does not hold its
    /// own reference to either service.
    /// </summary>
    HostService Host => App.Current.Host;
    ControlService Control => App.Current.Control;

    public MainWindow()
    {
        InitializeComponent();
        Translator.Apply(this);
        // The settings controls are seeded here, while loading is still true, so their Checked and
        // TextChanged handlers do nothing in response to these assignments.
        VersionText.Text = Loc.L("Version {0}", Identity.Version);
        BirdsLink.ToolTip = Loc.L("Birds, la suite d'applications gratuites de GALREVIO");
        LaunchBox.IsChecked = LaunchAtLogin.IsEnabled;
        KeepAwakeBox.IsChecked = Settings.Current.KeepAwake;
        RelayBox.Text = Settings.Current.RelayHost;
        // Host and control notifications use Invoke, which blocks the raising thread until the
        // refresh has run on the UI thread; history and settings notifications use BeginInvoke,
        // which only queues the refresh and returns at once.
        onHost = () => Dispatcher.Invoke(RefreshReceive);
        onControl = () => Dispatcher.Invoke(RefreshControl);
        onHistory = () => Dispatcher.BeginInvoke(RefreshHistory);
        // A settings change can touch saved devices, groups, trusted controllers and access
        // grants, so it redraws all three panels that depend on them.
        onSettings = () => Dispatcher.BeginInvoke(() => { RefreshDevices(); RefreshControl(); RefreshTrusted(); });
        Host.Changed += onHost;
        Control.Changed += onControl;
        App.Current.History.Changed += onHistory;
        Settings.Changed += onSettings;
        // The window normally hides instead of closing (see OnClosing), so this runs only once the
        // close actually proceeds; it detaches from the long-lived services and stops the presence
        // polling.
        Closed += (_, _) =>
        {
            Host.Changed -= onHost;
            Control.Changed -= onControl;
            App.Current.History.Changed -= onHistory;
            Settings.Changed -= onSettings;
            presenceTimer.Stop();
        };

        // Every panel is built once up front, so each is already filled when the sidebar first
        // shows it.
        BuildLanguageButtons();
        RefreshTrusted();
        RefreshReceive();
        RefreshControl();
        RefreshDevices();
        RefreshHistory();
        presenceTimer.Tick += async (_, _) => await RefreshPresence();
        // From this point on, the settings and control field handlers react to user edits.
        loading = false;
    }

    /// <summary>Affiche la fenêtre, éventuellement sur une section donnée.</summary>
    public void Show(Section? section)
    {
        // Checking a sidebar radio button raises Nav_Checked, and that handler switches the
        // visible panel. A null section leaves whichever panel is already selected.
        if (section is { } target)
            (target switch { Section.Control => NavControl, Section.Devices => NavDevices, Section.History => NavHistory, Section.Settings => NavSettings, _ => NavReceive }).IsChecked = true;

        Show();
        // Show alone does not restore a minimized window, so the state is reset before Activate
        // brings the window to the front.
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
    }

    void Nav_Checked(object sender, RoutedEventArgs e)
    {
        if (ReceivePanel is null) return; // le chargement n'a pas encore eu lieu
        ReceivePanel.Visibility = NavReceive.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        ControlPanel.Visibility = NavControl.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        DevicesPanel.Visibility = NavDevices.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        HistoryPanel.Visibility = NavHistory.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        SettingsPanel.Visibility = NavSettings.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        // Presence is polled only while the devices panel is visible: the timer starts, and an
        // immediate refresh runs so the dots do not wait the first twenty seconds.
        if (NavDevices.IsChecked == true) { presenceTimer.Start(); RefreshPresence(); }
        else presenceTimer.Stop();
    }

    /// <summary>
    /// True from construction until the end of the constructor; the change handlers check it so
    /// that seeding the controls is not mistaken for a user edit.
    /// </summary>
    bool loading = true;

    /// <summary>Interroge le relai pour savoir quels appareils enregistrés sont en ligne — toutes les vingt
    /// secondes, tant que la section des appareils est affichée.</summary>
    Dictionary<string, Presence> online = new();
    /// <summary>
    /// A DispatcherTimer raises Tick on the UI thread, so RefreshPresence can update controls
    /// directly.
    /// </summary>
    readonly System.Windows.Threading.DispatcherTimer presenceTimer = new()
    { Interval = TimeSpan.FromSeconds(20) };

    async Task RefreshPresence()
    {
        var devices = Settings.Current.Devices;
        // With no saved devices the relay is not queried at all, and the previous presence map
        // stays as it is.
        if (devices.Count is 0) return;
        var result = await Relay.PresenceAsync(devices.Select(d => d.Id));
        if (result is null) return; // relai muet : on garde la dernière réponse
        online = result;
        var changed = false;
        // The relay's answer can report each device's platform; a saved device is updated only
        // when the reported platform differs, and the settings are saved once at most, however
        // many devices changed.
        foreach (var device in Settings.Current.Devices)
            if (result.TryGetValue(device.Id, out var presence) && presence.Platform is { } platform && device.Platform != platform)
            { device.Platform = platform; changed = true; }
        if (changed) Settings.Current.Save();
        // The device rows read the online map when they are built, so they are rebuilt to show the
        // new presence.
        RefreshDevices();
    }

    /// <summary>Ferme la console pour laisser la place à une nouvelle fenêtre principale.</summary>
    public void Replace()
    {
        // The flag has to be set before Close, because Close runs OnClosing right away, and that
        // method cancels the close unless this flag or App.Current.Quitting is set.
        replaced = true;
        Close();
    }

    /// <summary>
    /// Set only by Replace; it lets OnClosing allow a real close while the application keeps
    /// running.
    /// </summary>
    bool replaced;

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // A close is cancelled unless the application is quitting or Replace set the flag. The
        // window is then only hidden, so its service subscriptions and presence timer stay active.
        if (!App.Current.Quitting && !replaced)
        {
            e.Cancel = true;
            Hide(); // on cache la fenêtre : Albatross reste ouvert
        }

        base.OnClosing(e);
    }

    void RefreshReceive()
    {
        // When the host has no machine id yet, a placeholder takes the place of the formatted id.
        IdText.Text = Host.MachineId is { } id ? Relay.FormatId(id) : "— — —";
        CodeText.Text = Host.Code;

        // The link state picks both a label and the key of a brush resource; any state other than
        // Online or Connecting falls back to the red offline display.
        var (label, key) = Host.Link switch
        {
            HostService.LinkState.Online => (Loc.L("En ligne"), "Green"),
            HostService.LinkState.Connecting => (Loc.L("Connexion…"), "Orange"),
            _ => (Loc.L("Hors ligne"), "Red"),
        };
        var color = (SolidColorBrush)FindResource(key);
        LinkDot.Fill = color;
        LinkText.Text = label;
        LinkText.Foreground = color;
        // The badge background reuses the status colour at alpha 40 out of 255, which is about 16%
        // opacity: a green status gives a faint green badge behind green text.
        LinkBadge.Background = new SolidColorBrush(Color.FromArgb(40, color.Color.R, color.Color.G, color.Color.B));
        // The tooltip carries the host's offline reason, whatever the current link state.
        LinkBadge.ToolTip = Host.OfflineReason;

        // The session card appears only for a session in the Active state; pending or other
        // states keep it collapsed.
        if (Host.Current is { State: HostService.SessionState.Active } session)
        {
            SessionCard.Visibility = Visibility.Visible;
            SessionText.Text = Loc.L("Piloté par {0}", session.Peer);
            SessionSince.Text = Loc.L("Depuis {0:HH:mm}", session.Started);
        }
        else SessionCard.Visibility = Visibility.Collapsed;
    }

    void RefreshTrusted()
    {
        var trusted = Settings.Current.Trusted;
        // The note and the empty-list text are mutually exclusive: with zero trusted controllers
        // only NoTrustedText shows, with one or more only the note does.
        TrustedNote.Visibility = trusted.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        // The singular sentence is used only for a count of exactly one; zero and two or more both
        // take the plural form with the count filled in.
        TrustedNoteText.Text = trusted.Count is 1
            ? "🔑  " + Loc.L("Sauf pour 1 appareil autorisé sans code : il se connecte aussitôt, avec un bandeau en haut de l'écran.")
            : "🔑  " + Loc.L("Sauf pour {0} appareils autorisés sans code : ils se connectent aussitôt, avec un bandeau en haut de l'écran.", trusted.Count);
        NoTrustedText.Visibility = trusted.Count is 0 ? Visibility.Visible : Visibility.Collapsed;
        // The list is rebuilt from nothing on each call, so the rows always match
        // Settings.Current.Trusted.
        TrustedList.Children.Clear();
        foreach (var controller in trusted)
        {
            var remove = new Button { Content = Loc.L("Retirer"), Style = (Style)FindResource("Danger"), VerticalAlignment = VerticalAlignment.Center };
            // Each remove button captures its own controller, removes it from the trusted list and
            // saves.
            remove.Click += (_, _) => { Settings.Current.Trusted.Remove(controller); Settings.Current.Save(); };

            var details = new StackPanel();
            details.Children.Add(new TextBlock { Text = "🔑  " + controller.Name, FontWeight = FontWeights.SemiBold });
            details.Children.Add(new TextBlock
            {
                Text = Loc.L("Autorisé le {0:d MMM yyyy}", controller.Added.ToLocalTime())
                     + (controller.LastUsed is { } used ? " · " + Loc.L("dernière connexion le {0:d MMM} à {0:HH:mm}", used.ToLocalTime()) : ""),
                Style = (Style)FindResource("Small"),
            });

            var row = new DockPanel { Margin = new Thickness(0, 6, 0, 6) };
            // The remove button is docked right and added first, so the details panel fills the
            // width left over.
            DockPanel.SetDock(remove, Dock.Right);
            row.Children.Add(remove);
            row.Children.Add(details);
            TrustedList.Children.Add(row);
        }
    }

    void ManageTrusted_Click(object sender, RoutedEventArgs e) => Show(Section.Settings);

    void RenewCode_Click(object sender, RoutedEventArgs e) => Host.RenewCode();
    void EndSession_Click(object sender, RoutedEventArgs e) => Host.EndSession();

    void ReceiveChat_Click(object sender, RoutedEventArgs e)
    {
        if (Host.Chat is { } chat) ChatWindow.Present(chat, true);
    }

    void RefreshControl()
    {
        // While the control service is busy, the cancel button takes the place of the connect
        // button; once a session is active that button reads as a disconnect instead.
        var busy = Control.IsBusy;
        ConnectButton.Visibility = busy ? Visibility.Collapsed : Visibility.Visible;
        CancelButton.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        CancelButton.Content = "✕  " + (Control.State == ControlService.Phase.Active ? Loc.L("Se déconnecter") : Loc.L("Annuler"));
        ControlChatButton.Visibility = Control.State == ControlService.Phase.Active ? Visibility.Visible : Visibility.Collapsed;

        // Connect is enabled only when Settings.Digits(IdBox.Text) has length 9 and either the
        // normalized code has length 6 or WithoutCode holds. For example, a nine-digit id of a
        // device holding a saved access grant, with the code field empty, enables the button with
        // the without-code label.
        ConnectButton.IsEnabled = Settings.Digits(IdBox.Text).Length == 9
            && (SecureChannel.Normalize(CodeBox.Text).Length == 6 || WithoutCode);
        ConnectButton.Content = "🖥  " + (WithoutCode ? Loc.L("Se connecter sans code") : Loc.L("Se connecter"));

        ControlStatus.Text = Control.State switch
        {
            ControlService.Phase.Connecting => Loc.L("Connexion…"),
            ControlService.Phase.AwaitingApproval => Loc.L("En attente de l'accord de l'autre appareil…"),
            ControlService.Phase.Active => Loc.L("Connecté à {0}", Control.Detail ?? ""),
            ControlService.Phase.Failed or ControlService.Phase.Ended => Control.Detail ?? "",
            _ => "",
        };
        // Any state other than Active or Failed, Ended included, uses the muted colour.
        ControlStatus.Foreground = (Brush)FindResource(Control.State switch
        {
            ControlService.Phase.Active => "Green",
            ControlService.Phase.Failed => "Orange",
            _ => "Muted",
        });

        var digits = Settings.Digits(IdBox.Text);
        var saved = Settings.Current.Devices.Find(d => d.Id == digits);
        // The save-device shortcut appears only for a complete nine-digit id that is not already
        // among the saved devices. A saved device shows its name instead, plus a hint when it
        // holds a no-code access grant.
        SaveDeviceButton.Visibility = digits.Length == 9 && saved is null ? Visibility.Visible : Visibility.Collapsed;
        SavedDeviceText.Text = saved is null ? "" : "★ " + saved.Name + (saved.Access is null ? "" : "   🔑 " + Loc.L("accès sans code (laisse le code vide)"));
    }

    /// <summary>Vrai si ce contrôle est une autorisation enregistrée : le champ « code » est facultatif, le
    /// bouton le dit, et la connexion ouvre directement la session.</summary>
    bool WithoutCode => SecureChannel.Normalize(CodeBox.Text).Length is 0
        && Settings.Current.AccessFor(IdBox.Text) is not null;

    /// <summary>
    /// The guard keeps TextChanged events raised during InitializeComponent, before the window has
    /// finished loading, from running RefreshControl.
    /// </summary>
    void ControlFields_Changed(object sender, TextChangedEventArgs e) { if (!loading) RefreshControl(); }

    void CodeBox_KeyDown(object sender, KeyEventArgs e)
    {
        // Pressing Enter calls Connect_Click directly, which bypasses the button's disabled state;
        // for that reason Connect_Click checks IsEnabled again itself.
        if (e.Key is Key.Enter) Connect_Click(sender, e);
    }

    void Connect_Click(object sender, RoutedEventArgs e)
    {
        if (!ConnectButton.IsEnabled) return;
        // A null code tells App.Current.Connect to connect without a code; otherwise the raw code
        // text is passed as typed.
        App.Current.Connect(IdBox.Text, WithoutCode ? null : CodeBox.Text);
    }

    void Disconnect_Click(object sender, RoutedEventArgs e) => Control.Disconnect();

    void ControlChat_Click(object sender, RoutedEventArgs e)
    {
        if (Control.Chat is { } chat) ChatWindow.Present(chat, true);
    }

    /// <summary>
    /// The current id is saved with an empty name and no group.
    /// </summary>
    void SaveDevice_Click(object sender, RoutedEventArgs e) => Settings.Current.SaveDevice(IdBox.Text, "", null);

    void Invite_Click(object sender, RoutedEventArgs e) => new InvitationWindow { Owner = this }.ShowDialog();

    void RefreshDevices()
    {
        // The list is cleared and rebuilt on each call. The group chooser in the add-device card
        // is refreshed before the early return, so it stays in step with the groups even when no
        // device is saved.
        DevicesList.Children.Clear();
        var settings = Settings.Current;
        NoDevicesText.Visibility = settings.Devices.Count is 0 ? Visibility.Visible : Visibility.Collapsed;
        RefreshGroupChoice();
        if (settings.Devices.Count is 0) return;

        var sections = settings.Sections();
        // Rangés par groupe : on groupe. Sans groupe enregistré, la vue reste à plat : pas la peine d'en-tête.
        foreach (var (group, rows) in sections)
        {
            // A null group stands for the devices that belong to no group. That section gets a
            // title only when other sections exist too, so with no groups the list stays flat.
            if (group is not null)
            {
                DevicesList.Children.Add(GroupHeader(group, rows));
                // A collapsed group shows its header and then skips straight to the next section,
                // without its device rows.
                if (settings.CollapsedGroups.Contains(group)) continue; // groupe plié : seul l'en-tête reste
                // An existing group with no members still shows its header, followed by a hint on
                // how to file a device into it.
                if (rows.Count is 0)
                    DevicesList.Children.Add(new TextBlock
                    {
                        Text = Loc.L("Aucun appareil dans ce groupe : range-en un avec le bouton « Groupe… » d'un appareil."),
                        Style = (Style)FindResource("Small"),
                        Margin = new Thickness(26, 0, 0, 10),
                    });
            }
            else if (sections.Count > 1)
                DevicesList.Children.Add(SectionTitle("🗂  " + Loc.L("Autres appareils"), rows));
            foreach (var device in rows) DevicesList.Children.Add(DeviceRow(device));
        }
    }

    /// <summary>En-tête d'un groupe : il se plie et se déplie au clic, et porte ses actions de gestion.</summary>
    FrameworkElement GroupHeader(string group, List<SavedDevice> members)
    {
        // The arrow in the title shows the current folded state; clicking the title calls
        // ToggleGroup, and the header is rebuilt with the arrow flipped.
        var collapsed = Settings.Current.CollapsedGroups.Contains(group);
        var title = SectionTitle((collapsed ? "▸  " : "▾  ") + "📁  " + group, members);
        title.Cursor = Cursors.Hand;
        title.MouseLeftButtonUp += (_, _) => Settings.Current.ToggleGroup(group);

        var rename = new Button { Content = Loc.L("Renommer…"), Margin = new Thickness(8, 0, 0, 0) };
        rename.Click += (_, _) =>
        { if (Prompt.Ask(this, Loc.L("Renommer le groupe"), group) is { Length: > 0 } name) Settings.Current.RenameGroup(group, name); };
        var delete = new Button { Content = Loc.L("Supprimer le groupe"), Style = (Style)FindResource("Danger"), Margin = new Thickness(8, 0, 0, 0), ToolTip = Loc.L("Les appareils du groupe ne sont pas supprimés : ils passent dans « Autres appareils ».") };
        delete.Click += (_, _) => Settings.Current.RemoveGroup(group);
        var actions = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        actions.Children.Add(rename);
        actions.Children.Add(delete);

        var row = new DockPanel { Margin = new Thickness(0, 8, 0, 8) };
        DockPanel.SetDock(actions, Dock.Right);
        row.Children.Add(actions);
        row.Children.Add(title);
        return row;
    }

    /// <summary>En-tête d'une section, avec le nombre d'appareils en ligne sur le total. Le fond transparent
    /// rend tout le titre cliquable.</summary>
    FrameworkElement SectionTitle(string text, List<SavedDevice> members)
    {
        // A member counts as online only when the relay reported it and its Online flag is true;
        // devices missing from the last answer count as offline. For example, 2 of 5 reported
        // online shows "2/5" with the 2 in green.
        var running = members.Count(d => online.TryGetValue(d.Id, out var p) && p.Online);
        var title = new TextBlock
        {
            FontSize = 14,
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 8, 0, 8),
            Background = Brushes.Transparent,
            ToolTip = Loc.L("{0} en ligne sur {1}", running, members.Count),
        };
        title.Inlines.Add(new System.Windows.Documents.Run(text + "   "));
        title.Inlines.Add(new System.Windows.Documents.Run(running.ToString()) { Foreground = (Brush)FindResource(running > 0 ? "Green" : "Muted") });
        title.Inlines.Add(new System.Windows.Documents.Run("/" + members.Count) { Foreground = (Brush)FindResource("Muted") });
        return title;
    }

    /// <summary>Menu des groupes existants, avec l'option de creer le groupe souhaite dans la foulee : on range
    /// un appareil sans quitter sa fiche.</summary>
    void ShowGroupMenu(Button anchor, SavedDevice device)
    {
        var menu = new ContextMenu { PlacementTarget = anchor };
        foreach (var group in Settings.Current.Groups)
        {
            // Each existing group is a checkable item, checked only for the device's current
            // group; choosing one moves the device there.
            var item = new MenuItem { Header = group, IsCheckable = true, IsChecked = device.Group == group };
            item.Click += (_, _) => Settings.Current.MoveDevice(device, group);
            menu.Items.Add(item);
        }
        // The separator appears only when at least one group item sits above the create item.
        if (menu.Items.Count > 0) menu.Items.Add(new Separator());
        var create = new MenuItem { Header = Loc.L("Nouveau groupe…") };
        create.Click += (_, _) =>
        { if (Prompt.Ask(this, Loc.L("Nouveau groupe"), "") is { } name && Settings.Current.AddGroup(name) is { } made) Settings.Current.MoveDevice(device, made); };
        menu.Items.Add(create);
        // The remove-from-group item is offered only for a device that is already in a group.
        if (device.Group is not null)
        {
            var remove = new MenuItem { Header = Loc.L("Retirer du groupe") };
            remove.Click += (_, _) => Settings.Current.MoveDevice(device, null);
            menu.Items.Add(remove);
        }
        menu.IsOpen = true;
    }

    void RefreshGroupChoice()
    {
        // The current choice is remembered by name so that it survives the rebuild of the list.
        var selected = NewDeviceGroup.SelectedItem as string;
        NewDeviceGroup.Items.Clear();
        NewDeviceGroup.Items.Add(Loc.L("Aucun groupe"));
        foreach (var group in Settings.Current.Groups) NewDeviceGroup.Items.Add(group);
        // Index 0 of the combo box is the "no group" entry, so group i sits at index i + 1. For
        // example, a selection of "Office" at index 2 of Groups is restored as index 3; a group
        // that no longer exists, or the "no group" entry itself, gives -1 and falls back to 0.
        var index = selected is null ? -1 : Settings.Current.Groups.IndexOf(selected);
        NewDeviceGroup.SelectedIndex = index < 0 ? 0 : index + 1;
        // The chooser is hidden while no group exists, since "no group" would be its only choice.
        NewDeviceGroup.Visibility = Settings.Current.Groups.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    void NewGroup_Click(object sender, RoutedEventArgs e)
    {
        // The new group is only created here; no device is moved into it.
        if (Prompt.Ask(this, Loc.L("Nouveau groupe"), "") is { } name) Settings.Current.AddGroup(name);
    }

    Border DeviceRow(SavedDevice device)
    {
        // The local variable is tri-state: null when the last relay answer had no entry for this
        // device, which shows a muted dot with a "checking" tooltip instead of red.
        var online = this.online.TryGetValue(device.Id, out var presence) ? (bool?)presence.Online : null;
        var dot = new Ellipse { Width = 11, Height = 11, Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
        dot.Fill = (Brush)FindResource(online == true ? "Green" : online == false ? "Red" : "Muted");
        dot.ToolTip = online switch
        {
            true => Loc.L("En ligne : Albatross est ouvert sur cet appareil."),
            false => Loc.L("Hors ligne : Albatross n'est pas ouvert sur cet appareil, ou il est éteint."),
            null => Loc.L("Vérification…"),
        };
        var title = new StackPanel { Orientation = Orientation.Horizontal };
        title.Children.Add(dot);
        title.Children.Add(PlatformLogo(device.Platform));
        title.Children.Add(new TextBlock { Text = device.Name, FontWeight = FontWeights.SemiBold });
        // A device holding an access grant gets the no-code badge, a direct connect button and an
        // extra button to forget the grant.
        bool trusted = device.Access is not null;
        if (trusted)
            title.Children.Add(new TextBlock
            {
                Text = "  🔑 " + Loc.L("sans code"),
                FontSize = 11,
                Foreground = (Brush)FindResource("Accent"),
                VerticalAlignment = VerticalAlignment.Center,
                ToolTip = Loc.L("Cet appareil t'a accordé l'accès sans code : la session s'ouvre aussitôt, sans validation."),
            });

        var id = new TextBlock
        {
            Text = Relay.FormatId(device.Id) + (device.LastUsed is { } used ? " · " + Loc.L("dernière session le {0:d MMM} à {0:HH:mm}", used.ToLocalTime()) : ""),
            Style = (Style)FindResource("Small"),
            FontFamily = new FontFamily("Cascadia Mono, Consolas"),
        };

        var control = new Button { Content = "🖥  " + (trusted ? Loc.L("Se connecter") : Loc.L("Se connecter…")), Style = (Style)FindResource("Primary"), Margin = new Thickness(8, 0, 0, 0) };
        // The control button fills the control panel with the formatted id and clears the code,
        // then switches to that panel. A device with an access grant connects at once with a null
        // code; any other device leaves the user in the code field to type the code.
        control.Click += (_, _) =>
        {
            IdBox.Text = Relay.FormatId(device.Id);
            CodeBox.Text = "";
            Show(Section.Control);
            if (trusted) App.Current.Connect(device.Id, null); // l'appareil a donné son accord : direct
            else CodeBox.Focus();
        };
        var rename = new Button { Content = Loc.L("Renommer…"), Margin = new Thickness(8, 0, 0, 0) };
        rename.Click += (_, _) =>
        {
            // The new name is trimmed before it is stored, but the emptiness check runs on the
            // untrimmed answer.
            if (Prompt.Ask(this, Loc.L("Renommer l'appareil"), device.Name) is { Length: > 0 } name)
            { device.Name = name.Trim(); Settings.Current.Save(); }
        };
        var delete = new Button { Content = Loc.L("Supprimer"), Style = (Style)FindResource("Danger"), Margin = new Thickness(8, 0, 0, 0) };
        // The device is removed from the saved list and the settings are saved, with no
        // confirmation step.
        delete.Click += (_, _) => { Settings.Current.Devices.Remove(device); Settings.Current.Save(); };
        // Un menu pour ranger l'appareil dans un groupe.
        var group = new Button { Content = "📁  " + Loc.L("Groupe…"), Margin = new Thickness(8, 0, 0, 0), ToolTip = Loc.L("Ranger cet appareil dans un groupe") };
        group.Click += (_, _) => ShowGroupMenu(group, device);

        var actions = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        if (trusted)
        {
            var forget = new Button { Content = Loc.L("Oublier l'accès sans code"), Margin = new Thickness(8, 0, 0, 0) };
            forget.Click += (_, _) => Settings.Current.ForgetAccess(device.Id);
            actions.Children.Add(forget);
        }
        actions.Children.Add(group);
        actions.Children.Add(rename);
        actions.Children.Add(delete);
        // The actions panel is docked right and filled left to right, so the connect button ends
        // up rightmost.
        actions.Children.Add(control);

        var row = new DockPanel();
        DockPanel.SetDock(actions, Dock.Right);
        row.Children.Add(actions);
        var texts = new StackPanel();
        texts.Children.Add(title);
        texts.Children.Add(id);
        row.Children.Add(texts);

        return new Border { Style = (Style)FindResource("Card"), Child = row };
    }

    /// <summary>Le logo de la plateforme, en bleu Windows ou blanc Mac : reconnaître l'appareil d'un coup d'œil.</summary>
    static FrameworkElement PlatformLogo(string? platform)
    {
        // Any value other than exactly "mac" or "windows", null included, takes the empty-element
        // branch.
        if (platform is not ("mac" or "windows"))
            return new FrameworkElement(); // plateforme inconnue : on ne montre rien plutôt qu'un faux logo

        // Stretch.Uniform scales the 24×24 drawing down into the 16×16 box without distorting it.
        return new Path
        {
            // Le logo Apple et les quatre carreaux de Windows, tracés en 24×24.
            Data = Geometry.Parse(platform is "mac"
                ? "M15.5,1.5 C15.6,3 14.8,4.5 13.5,5.3 C12.5,5.8 11.8,5.7 11.7,5.6 C11.6,4.2 12.3,2.8 13.4,2.1 C14.1,1.7 15,1.5 15.5,1.5 Z " +
                  "M8,7 C5,7 3,9.5 3,13 C3,17.5 6,22 8.5,22 C9.7,22 10.3,21.3 12,21.3 C13.7,21.3 14.3,22 15.5,22 C18,22 20.5,18 21,15.5 C19,14.6 18,13 18,11 " +
                  "C18,9.5 18.8,8.3 20,7.6 C19,6.4 17.5,6 16,6 C14.5,6 13.5,6.8 12,6.8 C10.5,6.8 9.8,7 8,7 Z"
                : "M2,2 H11 V11 H2 Z M13,2 H22 V11 H13 Z M2,13 H11 V22 H2 Z M13,13 H22 V22 H13 Z"),
            Fill = platform is "mac" ? Brushes.White : new SolidColorBrush(Color.FromRgb(0, 120, 214)),
            Width = 16,
            Height = 16,
            Stretch = Stretch.Uniform,
            Margin = new Thickness(0, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center,
            ToolTip = platform is "mac" ? "Mac" : Loc.L("PC Windows"),
        };
    }

    void AddDevice_Click(object sender, RoutedEventArgs e)
    {
        // Each click toggles the add-device card between shown and collapsed.
        AddDeviceCard.Visibility = AddDeviceCard.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
    }

    void ConfirmAddDevice_Click(object sender, RoutedEventArgs e)
    {
        // The id is checked here; the name is not checked, and an empty name is passed on to
        // SaveDevice unchanged.
        if (Settings.Digits(NewDeviceId.Text).Length != 9)
        {
            MessageBox.Show(this, Loc.L("L'identifiant compte 9 chiffres."), "Albatross");
            return;
        }

        // Index 0 is the "no group" entry, so only a higher index passes a group name.
        Settings.Current.SaveDevice(NewDeviceId.Text, NewDeviceName.Text,
            NewDeviceGroup.SelectedIndex > 0 ? NewDeviceGroup.SelectedItem as string : null);
        // After a successful save the fields are cleared and the card is closed, ready for the
        // next entry.
        NewDeviceId.Text = NewDeviceName.Text = "";
        AddDeviceCard.Visibility = Visibility.Collapsed;
    }

    void RefreshHistory()
    {
        // The selected record is remembered by the Guid stored in each item's Tag, so the
        // selection survives the rebuild; a null or missing id matches no record.
        var keep = (HistoryList.SelectedItem as ListBoxItem)?.Tag as Guid?;
        HistoryList.Items.Clear();
        foreach (var record in App.Current.History.Records)
        {
            var item = new ListBoxItem { Tag = record.Id, Padding = new Thickness(10, 8, 10, 8) };
            var stack = new StackPanel();
            stack.Children.Add(new TextBlock { Text = (record.Direction == "received" ? "↙" : "↗") + "  " + record.Peer, FontWeight = FontWeights.SemiBold });
            stack.Children.Add(new TextBlock { Text = Summary(record) + (record.Messages.Count > 0 ? $" · 💬 {record.Messages.Count}" : ""), Style = (Style)FindResource("Small") });
            item.Content = stack;
            HistoryList.Items.Add(item);
            if (record.Id == keep) item.IsSelected = true;
        }

        // When the previous selection is gone, the first record is selected; with no records at
        // all, ShowRecord shows the empty-state title.
        if (HistoryList.SelectedIndex < 0 && HistoryList.Items.Count > 0) HistoryList.SelectedIndex = 0;
        ShowRecord();
    }

    void HistoryList_SelectionChanged(object sender, SelectionChangedEventArgs e) => ShowRecord();

    void ShowRecord()
    {
        HistoryMessages.Children.Clear();
        var id = (HistoryList.SelectedItem as ListBoxItem)?.Tag as Guid?;
        // The record is looked up again in History.Records by id, so a record deleted since the
        // list was built falls through to the empty state.
        var record = App.Current.History.Records.FirstOrDefault(r => r.Id == id);
        if (record is null)
        {
            HistoryTitle.Text = Loc.L("Aucune session pour l'instant.");
            HistoryInfo.Text = "";
            return;
        }

        HistoryTitle.Text = record.Direction == "received" ? Loc.L("{0} a piloté ce PC", record.Peer) : Loc.L("Vous avez piloté {0}", record.Peer);
        HistoryInfo.Text = Summary(record) + (record.MachineId is { } mid ? " · " + Loc.L("Identifiant {0}", mid) : "");
        // A session without chat shows a placeholder line instead of an empty panel.
        if (record.Messages.Count is 0)
            HistoryMessages.Children.Add(new TextBlock { Text = Loc.L("Pas de discussion pendant cette session."), Style = (Style)FindResource("Small") });
        foreach (var message in record.Messages)
            HistoryMessages.Children.Add(ChatWindow.Bubble(message, null));
    }

    static string Summary(SessionRecord record)
    {
        var date = Loc.L("{0:d MMM yyyy} à {0:HH:mm}", record.Started.ToLocalTime());
        // A record without an end time is shown as still in progress.
        if (record.Ended is not { } end) return date + " · " + Loc.L("en cours");
        // The duration is cut down to whole minutes, with a minimum of 1. For example, 20 seconds
        // shows "1 min", and 135 minutes shows "2 h 15", with the minutes padded to two digits.
        var minutes = Math.Max(1, (int)(end - record.Started).TotalMinutes);
        return date + " · " + (minutes < 60 ? Loc.L("{0} min", minutes) : Loc.L("{0} h {1:00}", minutes / 60, minutes % 60));
    }

    void ClearHistory_Click(object sender, RoutedEventArgs e)
    {
        // The history is cleared only on OK; Cancel or closing the dialog leaves it untouched.
        if (MessageBox.Show(this, Loc.L("Les sessions et leurs discussions seront supprimées de ce PC."), Loc.L("Effacer tout l'historique ?"), MessageBoxButton.OKCancel, MessageBoxImage.Warning) == MessageBoxResult.OK)
            App.Current.History.Clear();
    }

    void Launch_Changed(object sender, RoutedEventArgs e)
    {
        if (loading) return;
        LaunchAtLogin.Set(LaunchBox.IsChecked == true);
    }

    void KeepAwake_Changed(object sender, RoutedEventArgs e)
    {
        if (loading) return;
        // The new value is saved first, and only then does UpdatePower apply it.
        Settings.Current.KeepAwake = KeepAwakeBox.IsChecked == true;
        Settings.Current.Save();
        App.Current.UpdatePower();
    }

    void Relay_LostFocus(object sender, RoutedEventArgs e)
    {
        // The comparison has to happen before the assignment, since afterwards the two values are
        // always equal. The trimmed text is saved on every loss of focus, but the host reconnects
        // only when the value actually changed.
        var changed = Settings.Current.RelayHost != RelayBox.Text.Trim();
        Settings.Current.RelayHost = RelayBox.Text.Trim();
        Settings.Current.Save();
        // The host registers on the new relay.
        if (changed) Host.Reconnect();
    }

    async void CheckUpdates_Click(object sender, RoutedEventArgs e)
    {
        // The button stays disabled while the check is running, so the check cannot be started a
        // second time at once.
        UpdateButton.IsEnabled = false;
        UpdateStatus.Text = Loc.L("Recherche…");
        var feed = await Updater.Shared.CheckAsync();
        UpdateButton.IsEnabled = true;
        // A null feed means no update was found: the updater's last error is shown when it has
        // one, otherwise an up-to-date message. A non-null feed also opens the update window.
        UpdateStatus.Text = feed is null
            ? Updater.Shared.LastError ?? Loc.L("Albatross {0} est à jour.", Identity.Version)
            : Loc.L("Version {0} disponible.", feed.Version);
        if (feed is not null) UpdateWindow.Present(feed);
    }

    void BuildLanguageButtons()
    {
        // The empty code stands for following the system language. The button for the stored
        // language gets the Primary style, and since the buttons are built only once, the
        // highlight shows the language as it was when the window was built.
        foreach (var (code, label) in new[] { ("", Loc.L("Langue du système")), ("fr", "Français"), ("en", "English"), ("es", "Español") })
        {
            var button = new Button { Content = label, Margin = new Thickness(0, 0, 8, 0) };
            if (code == Settings.Current.Language) button.Style = (Style)FindResource("Primary");
            button.Click += (_, _) => App.Current.SetLanguage(code);
            LanguageButtons.Children.Add(button);
        }
    }

    void Birds_Click(object sender, MouseButtonEventArgs e)
        => System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://birds.example") { UseShellExecute = true });

    void Coffee_Click(object sender, RoutedEventArgs e)
        => System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://buymeacoffee.com/example") { UseShellExecute = true });
}
