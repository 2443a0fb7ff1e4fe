/*
 * Builds the whole main window in code rather than markup. InitializeComponent sets the window's
 * size, icon and drop support, then stacks the sections made by the Build methods in a scrolling
 * panel and layers the drop overlay above it in a root Grid. Each Build method creates its
 * controls, stores the ones other code needs in the internal fields, and returns its container, so
 * the builders must run before the fields are read. Tile, Switch, SectionLabel and Separator give
 * repeated controls a uniform look, and SetResource copies brushes and fonts from resources by
 * key. Afterwards every field is registered under its Name in one NameScope, which is then
 * completed.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using JalriTec.Theme;

namespace JalriTec.Views;

/// <summary>
/// Hauptfenster im HUD-Stil: Handy-Karte mit Akku, Netz und Kacheln, Dateien vom Handy,
/// Einstellungen und Entsperren, gekoppelte Handys, Koppeln und Versionszeile.
/// Farben, Pinsel und Schriften kommen als Ressourcen aus dem App-Theme.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Each field below is filled by a Build method and registered by InitializeComponent under its
    /// Name. A field left null makes that loop throw when it reads Name, so every builder must
    /// assign its fields and set a unique Name on each.
    /// </summary>
    internal ViseFrame PhoneCard;
    internal TextBlock PhoneName;
    internal ViseBadge StateDot;
    internal TextBlock StateText;
    internal TextBlock BatteryText;
    internal TextBlock NetworkText;
    internal Button MirrorButton;
    internal Button SmsButton;
    internal Button CallsButton;
    internal Button FileButton;
    internal Button LinkButton;
    internal Button HotspotButton;
    /// <summary>
    /// Kept apart from HotspotButton because it is the label TextBlock inside that tile's content,
    /// so its text can be reached without walking the button's content tree.
    /// </summary>
    internal TextBlock HotspotLabel;
    internal Button WebcamButton;
    /// <summary>
    /// Same arrangement as HotspotLabel: the TextBlock inside WebcamButton's content.
    /// </summary>
    internal TextBlock WebcamLabel;
    internal Grid ActivityRow;
    internal TextBlock ActivityText;
    internal Button ConnectButton;
    internal Grid LastLinkRow;
    internal TextBlock LastLinkText;
    internal Button LastLinkButton;
    internal ViseFrame DropHint;
    internal StackPanel PhoneFilesSection;
    internal Button PhoneFilesRefresh;
    internal TextBlock PhoneFilesStatus;
    internal WrapPanel PhoneFilesPanel;
    internal TextBlock PhoneFilesHint;
    internal ToggleSwitch AutoConnectSwitch;
    internal ToggleSwitch ClipboardSwitch;
    internal ToggleSwitch ClipImagesSwitch;
    internal ToggleSwitch HandoffSwitch;
    internal ToggleSwitch NotifySwitch;
    internal ToggleSwitch SmsNotifySwitch;
    internal ToggleSwitch AutostartSwitch;
    internal TextBox ManualAddressBox;
    internal Button ManualAddressSave;
    internal StackPanel UnlockPanel;
    internal ToggleSwitch UnlockSwitch;
    internal Slider RssiSlider;
    internal TextBlock RssiText;
    internal TextBlock BluetoothText;
    internal StackPanel PhoneList;
    internal TextBlock NoPhones;
    internal TextBox AddressBox;
    internal TextBox CodeBox;
    internal Button PairButton;
    internal Button UsbButton;
    internal TextBlock PairStatus;
    internal TextBlock UpdateLine;
    internal TextBlock VersionText;
    internal Button QuitButton;
    internal Border DropOverlay;

    /// <summary>Baut das Fenster auf und registriert alle benannten Elemente im Namensraum.</summary>
    private void InitializeComponent()
    {
        Title = "JalriTec";
        Width = 540;
        Height = 860;
        MinWidth = 400;
        MinHeight = 520;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Icon = new WindowIcon(AssetLoader.Open(new Uri("avares://JalriTec/Assets/logo.png")));
        DragDrop.SetAllowDrop(this, true);

        var content = new StackPanel { Margin = new Thickness(24, 20, 24, 24), Spacing = 0 };
        content.Children.Add(new TextBlock { Classes = { "label", "accent" }, Text = "VISEOS · HANDY UND PC" });
        content.Children.Add(new TextBlock { Classes = { "title" }, Text = "JalriTec", Margin = new Thickness(0, 4, 0, 2) });
        content.Children.Add(new TextBlock
        {
            Classes = { "dim" },
            Text = "Handy und PC als ein Gerät – Benachrichtigungen, SMS, Dateien, Zwischenablage, Links, Hotspot und Bildschirm. Lokal und Ende-zu-Ende verschlüsselt."
        });
        content.Children.Add(BuildPhoneCard());
        content.Children.Add(BuildDropHint());
        content.Children.Add(BuildPhoneFilesSection());
        content.Children.Add(SectionLabel("EINSTELLUNGEN"));
        content.Children.Add(BuildSettings());
        content.Children.Add(SectionLabel("GEKOPPELTE HANDYS"));
        PhoneList = new StackPanel { Name = "PhoneList", Spacing = 8 };
        content.Children.Add(PhoneList);
        NoPhones = new TextBlock { Name = "NoPhones", Classes = { "dim" }, Text = "Noch kein Handy gekoppelt.", IsVisible = false };
        content.Children.Add(NoPhones);
        content.Children.Add(SectionLabel("NEUES HANDY KOPPELN"));
        content.Children.Add(BuildPairing());

        UpdateLine = new TextBlock
        {
            Name = "UpdateLine",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 16, 0, 0),
            Cursor = new Cursor(StandardCursorType.Hand),
            IsVisible = false
        };
        SetResource(UpdateLine, TextBlock.ForegroundProperty, "Accent");
        content.Children.Add(UpdateLine);

        VersionText = new TextBlock
        {
            Name = "VersionText",
            Classes = { "mute", "mono" },
            FontSize = 11,
            VerticalAlignment = VerticalAlignment.Center
        };
        QuitButton = new Button { Name = "QuitButton", Classes = { "hud", "small", "danger" }, Content = "Beenden" };
        Grid.SetColumn(QuitButton, 1);
        content.Children.Add(new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(0, 20, 0, 0),
            Children = { VersionText, QuitButton }
        });

        Content = new Grid
        {
            Children =
            {
                new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = content },
                BuildDropOverlay()
            }
        };

        var scope = new NameScope();
        foreach (var control in new StyledElement[]
        {
            PhoneCard, PhoneName, StateDot, StateText, BatteryText, NetworkText,
            MirrorButton, SmsButton, CallsButton, FileButton, LinkButton, HotspotButton, HotspotLabel,
            WebcamButton, WebcamLabel, ActivityRow, ActivityText, ConnectButton,
            LastLinkRow, LastLinkText, LastLinkButton, DropHint,
            PhoneFilesSection, PhoneFilesRefresh, PhoneFilesStatus, PhoneFilesPanel, PhoneFilesHint,
            AutoConnectSwitch, ClipboardSwitch, ClipImagesSwitch, HandoffSwitch, NotifySwitch,
            SmsNotifySwitch, AutostartSwitch, ManualAddressBox, ManualAddressSave,
            UnlockPanel, UnlockSwitch, RssiSlider, RssiText, BluetoothText,
            PhoneList, NoPhones, AddressBox, CodeBox, PairButton, UsbButton, PairStatus,
            UpdateLine, VersionText, QuitButton, DropOverlay
        })
            scope.Register(control.Name!, control);
        NameScope.SetNameScope(this, scope);
        scope.Complete();
    }

    /// <summary>
    /// Builds the phone card as one vertical stack: a header with logo, name and state, and battery
    /// and network; the seven action tiles; the activity row with the connect button; and the
    /// last-link row, which starts hidden.
    /// </summary>
    private Control BuildPhoneCard()
    {
        // The badge and the phone icon form the logo; both take their colours from the
        // "AccentFill" and "Accent" resources.
        var badge = new ViseBadge();
        SetResource(badge, ViseBadge.FillProperty, "AccentFill");
        SetResource(badge, ViseBadge.StrokeBrushProperty, "Accent");
        var phoneIcon = new ViseIcon
        {
            Icon = "phone",
            Width = 24,
            Height = 24,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        SetResource(phoneIcon, ViseIcon.ForegroundProperty, "Accent");
        // A plain Panel draws its children on top of each other, so the centred icon sits over the
        // badge inside the 46 by 46 box.
        var logo = new Panel { Width = 46, Height = 46, VerticalAlignment = VerticalAlignment.Center, Children = { badge, phoneIcon } };

        // Starts as "Kein Handy" and trims with an ellipsis, which works because its header column
        // is the star column and so has a bounded width.
        PhoneName = new TextBlock
        {
            Name = "PhoneName",
            Classes = { "heading" },
            Text = "Kein Handy",
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        // A small hex badge used as a status light beside StateText.
        StateDot = new ViseBadge
        {
            Name = "StateDot",
            Shape = "hex",
            Width = 10,
            Height = 9,
            VerticalAlignment = VerticalAlignment.Center
        };
        // Starts with the "Dim" fill; StateText starts as a bare ellipsis until real state text is
        // set.
        SetResource(StateDot, ViseBadge.FillProperty, "Dim");
        StateText = new TextBlock { Name = "StateText", Classes = { "dim" }, FontSize = 12, Text = "…" };
        var title = new StackPanel
        {
            Margin = new Thickness(14, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 2,
            Children =
            {
                PhoneName,
                new StackPanel { Orientation = Orientation.Horizontal, Spacing = 7, Children = { StateDot, StateText } }
            }
        };
        // Column 1 is the star column of the header, so the title takes whatever width the logo
        // and status leave.
        Grid.SetColumn(title, 1);

        BatteryText = new TextBlock
        {
            Name = "BatteryText",
            FontSize = 20,
            FontWeight = FontWeight.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        // Only the battery figure uses the "Display" font resource, which sets it apart from the
        // other header text.
        SetResource(BatteryText, TextBlock.FontFamilyProperty, "Display");
        NetworkText = new TextBlock
        {
            Name = "NetworkText",
            Classes = { "dim" },
            FontSize = 11,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        var status = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 2,
            Children = { BatteryText, NetworkText }
        };
        Grid.SetColumn(status, 2);

        // With "Auto,*,Auto" the logo and the battery/network block keep their natural widths on
        // the left and right, and a long phone name is cut off instead of pushing them out.
        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), Children = { logo, title, status } };

        // Each tile gets a name, an icon key, a label and a tooltip; most labels are throwaway
        // TextBlocks.
        MirrorButton = Tile("MirrorButton", "mirror", new TextBlock { Text = "Bildschirm" }, "Bildschirm des Handys ansehen und steuern");
        SmsButton = Tile("SmsButton", "sms", new TextBlock { Text = "SMS" }, "SMS lesen und schreiben");
        CallsButton = Tile("CallsButton", "call", new TextBlock { Text = "Anrufe" }, "Anrufe über den PC: wählen, annehmen, Anrufliste");
        FileButton = Tile("FileButton", "files", new TextBlock { Text = "Dateien" }, "Dateien aufs Handy senden (oder hierher ziehen)");
        LinkButton = Tile("LinkButton", "link", new TextBlock { Text = "Link" }, "Link am Handy öffnen (z. B. aus der Zwischenablage)");
        // Built before its tile so the same TextBlock can be passed to Tile and kept in a field.
        HotspotLabel = new TextBlock { Name = "HotspotLabel", Text = "Hotspot" };
        HotspotButton = Tile("HotspotButton", "hotspot", HotspotLabel, "Hotspot des Handys einschalten und verbinden");
        WebcamLabel = new TextBlock { Name = "WebcamLabel", Text = "Webcam" };
        WebcamButton = Tile("WebcamButton", "webcam", WebcamLabel, "Handy als Webcam: die Handykamera erscheint am PC als „JalriTec Kamera“");
        // Four columns and seven tiles give two rows: four tiles, then three and an empty cell.
        // The negative side margin widens the grid by 4 on each side.
        var tiles = new UniformGrid
        {
            Columns = 4,
            Margin = new Thickness(-4, 0, -4, 0),
            Children = { MirrorButton, SmsButton, CallsButton, FileButton, LinkButton, HotspotButton, WebcamButton }
        };

        ActivityText = new TextBlock
        {
            Name = "ActivityText",
            Classes = { "dim" },
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        // Placed in the Auto column of ActivityRow, so it keeps its width and ActivityText takes
        // the rest, trimming with an ellipsis.
        ConnectButton = new Button
        {
            Name = "ConnectButton",
            Classes = { "hud", "small" },
            Content = "Trennen",
            Margin = new Thickness(8, 0, 0, 0)
        };
        Grid.SetColumn(ConnectButton, 1);
        ActivityRow = new Grid
        {
            Name = "ActivityRow",
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Children = { ActivityText, ConnectButton }
        };

        var linkIcon = new ViseIcon
        {
            Icon = "link",
            Width = 16,
            Height = 16,
            Margin = new Thickness(0, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        SetResource(linkIcon, ViseIcon.ForegroundProperty, "Accent");
        // Placed in the star column between the icon and the button, so long links are trimmed,
        // not wrapped.
        LastLinkText = new TextBlock
        {
            Name = "LastLinkText",
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        Grid.SetColumn(LastLinkText, 1);
        SetResource(LastLinkText, TextBlock.ForegroundProperty, "Accent");
        LastLinkButton = new Button
        {
            Name = "LastLinkButton",
            Classes = { "hud", "small", "accent" },
            Content = "Öffnen",
            Margin = new Thickness(8, 0, 0, 0)
        };
        Grid.SetColumn(LastLinkButton, 2);
        // Hidden at build time; the link icon, text and "Öffnen" button share one row.
        LastLinkRow = new Grid
        {
            Name = "LastLinkRow",
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            IsVisible = false,
            Children = { linkIcon, LastLinkText, LastLinkButton }
        };

        // Spacing 12 separates header, tiles, activity and last-link rows; a hidden row takes no
        // space in the stack.
        PhoneCard = new ViseFrame
        {
            Name = "PhoneCard",
            Classes = { "card" },
            Margin = new Thickness(0, 18, 0, 0),
            Child = new StackPanel { Spacing = 12, Children = { header, tiles, ActivityRow, LastLinkRow } }
        };
        return PhoneCard;
    }

    /// <summary>
    /// Builds a centred hint line, a send icon in the "Mute" colour beside a short text, framed
    /// with the "hint" class.
    /// </summary>
    private Control BuildDropHint()
    {
        var sendIcon = new ViseIcon { Icon = "send", Width = 16, Height = 16, VerticalAlignment = VerticalAlignment.Center };
        SetResource(sendIcon, ViseIcon.ForegroundProperty, "Mute");
        DropHint = new ViseFrame
        {
            Name = "DropHint",
            Classes = { "hint" },
            Margin = new Thickness(0, 10, 0, 0),
            Child = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                HorizontalAlignment = HorizontalAlignment.Center,
                Children =
                {
                    sendIcon,
                    new TextBlock
                    {
                        Classes = { "dim" },
                        FontSize = 12,
                        VerticalAlignment = VerticalAlignment.Center,
                        Text = "Dateien hierher ziehen, um sie aufs Handy zu senden"
                    }
                }
            }
        };
        return DropHint;
    }

    /// <summary>
    /// Builds the "VOM HANDY" block: a header row with the refresh button, then a card holding a
    /// status line, an empty wrap panel and a usage hint. The whole section starts hidden.
    /// </summary>
    private Control BuildPhoneFilesSection()
    {
        PhoneFilesRefresh = new Button
        {
            Name = "PhoneFilesRefresh",
            Classes = { "hud", "small" },
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                Children =
                {
                    new ViseIcon { Icon = "refresh", Width = 14, Height = 14 },
                    new TextBlock { Text = "Aktualisieren" }
                }
            }
        };
        Grid.SetColumn(PhoneFilesRefresh, 1);
        // The button shows an icon and text, so the tooltip carries the longer explanation.
        ToolTip.SetTip(PhoneFilesRefresh, "Neueste Bildschirmfotos, Kamerabilder und Downloads des Handys laden");

        PhoneFilesStatus = new TextBlock { Name = "PhoneFilesStatus", Classes = { "dim" }, FontSize = 12 };
        // Starts empty; it wraps whatever children are added into rows as wide as the card allows.
        PhoneFilesPanel = new WrapPanel { Name = "PhoneFilesPanel" };
        PhoneFilesHint = new TextBlock
        {
            Name = "PhoneFilesHint",
            Classes = { "dim" },
            FontSize = 11,
            Text = "Auf den Desktop oder in einen Ordner ziehen · Doppelklick öffnet · Rechtsklick: Speichern unter …"
        };

        PhoneFilesSection = new StackPanel
        {
            Name = "PhoneFilesSection",
            IsVisible = false,
            Children =
            {
                new Grid
                {
                    // The label takes the star column and the refresh button the Auto column; the
                    // 24/8 margin matches SectionLabel, so this header is spaced like the other
                    // section titles.
                    ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                    Margin = new Thickness(0, 24, 0, 8),
                    Children =
                    {
                        new TextBlock { Classes = { "label" }, Text = "VOM HANDY", VerticalAlignment = VerticalAlignment.Center },
                        PhoneFilesRefresh
                    }
                },
                new ViseFrame
                {
                    Classes = { "card" },
                    Padding = new Thickness(12),
                    Child = new StackPanel { Spacing = 8, Children = { PhoneFilesStatus, PhoneFilesPanel, PhoneFilesHint } }
                }
            }
        };
        return PhoneFilesSection;
    }

    /// <summary>
    /// Builds the settings card: toggles split by Separator lines, then the fixed-address field and
    /// the unlock panel.
    /// </summary>
    private Control BuildSettings()
    {
        AutoConnectSwitch = Switch("AutoConnectSwitch", "Automatisch verbinden");
        ClipboardSwitch = Switch("ClipboardSwitch", "Zwischenablage teilen");
        // Indented 16 and in a dim style, and no separator sits between it and ClipboardSwitch, so
        // it reads as a sub-option of sharing the clipboard.
        ClipImagesSwitch = new ToggleSwitch
        {
            Name = "ClipImagesSwitch",
            Margin = new Thickness(16, 0, 0, 10),
            Content = new TextBlock { Classes = { "dim" }, Text = "Auch Bilder (z. B. Bildschirmfotos, bis 8 MB)" }
        };
        // Unlike Switch, its content is two lines: a title and a dim explanation.
        HandoffSwitch = new ToggleSwitch
        {
            Name = "HandoffSwitch",
            Margin = new Thickness(0, 10, 0, 10),
            Content = new StackPanel
            {
                Spacing = 2,
                Children =
                {
                    new TextBlock { Classes = { "row-title" }, Text = "Links vom Handy sofort öffnen", TextWrapping = TextWrapping.Wrap },
                    new TextBlock { Classes = { "dim" }, FontSize = 12, Text = "Sonst erscheint eine Benachrichtigung mit „Öffnen“." }
                }
            }
        };
        NotifySwitch = Switch("NotifySwitch", "Benachrichtigungen des Handys zeigen");
        SmsNotifySwitch = Switch("SmsNotifySwitch", "Neue SMS anzeigen");
        AutostartSwitch = Switch("AutostartSwitch", "Mit dem System starten (im Tray)");

        // The placeholder shows the expected host:port form; like AddressBox, it uses the "Mono"
        // font resource.
        ManualAddressBox = new TextBox { Name = "ManualAddressBox", PlaceholderText = "10.77.0.12:8787" };
        SetResource(ManualAddressBox, TemplatedControl.FontFamilyProperty, "Mono");
        ManualAddressSave = new Button
        {
            Name = "ManualAddressSave",
            Classes = { "hud" },
            Content = "Übernehmen",
            Margin = new Thickness(8, 0, 0, 0)
        };
        // The field takes the star column and the "Übernehmen" button the Auto column.
        Grid.SetColumn(ManualAddressSave, 1);
        var manualAddress = new StackPanel
        {
            Margin = new Thickness(0, 12, 0, 12),
            Spacing = 6,
            Children =
            {
                new TextBlock { Classes = { "row-title" }, Text = "Feste Adresse des Handys" },
                new TextBlock
                {
                    Classes = { "dim" },
                    FontSize = 12,
                    Text = "Optional, z. B. die ForgeLink-IP. Sonst sucht JalriTec das Handy im Netzwerk."
                },
                new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                    Margin = new Thickness(0, 2, 0, 0),
                    Children = { ManualAddressBox, ManualAddressSave }
                }
            }
        };

        UnlockSwitch = new ToggleSwitch
        {
            Name = "UnlockSwitch",
            Margin = new Thickness(0, 6, 0, 6),
            Content = new TextBlock { Classes = { "row-title" }, Text = "Diesen PC mit dem Handy entsperren", TextWrapping = TextWrapping.Wrap }
        };
        // Snapping to ticks every 5 between -95 and -40 gives 11 steps, so 12 values: -95, -90 …
        // -40.
        RssiSlider = new Slider
        {
            Name = "RssiSlider",
            Minimum = -95,
            Maximum = -40,
            TickFrequency = 5,
            IsSnapToTickEnabled = true,
            Margin = new Thickness(12, 0, 12, 0)
        };
        Grid.SetColumn(RssiSlider, 1);
        // A fixed width of 74 keeps the star column of the slider the same width while this text
        // changes length.
        RssiText = new TextBlock
        {
            Name = "RssiText",
            Classes = { "mono", "dim" },
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
            Width = 74
        };
        Grid.SetColumn(RssiText, 2);
        BluetoothText = new TextBlock
        {
            Name = "BluetoothText",
            Classes = { "dim" },
            FontSize = 12,
            Margin = new Thickness(0, 0, 0, 10)
        };
        // Groups the unlock toggle, its explanation, the range row and the Bluetooth line, so they
        // share one element in the name scope. It opens with its own separator line.
        UnlockPanel = new StackPanel
        {
            Name = "UnlockPanel",
            Spacing = 6,
            Children =
            {
                new Border { Classes = { "sep" }, Margin = new Thickness(0, 0, 0, 4) },
                UnlockSwitch,
                new TextBlock
                {
                    Classes = { "dim" },
                    FontSize = 12,
                    Text = "Liegt das entsperrte Handy daneben (Bluetooth), entsperrt sich die Bildschirmsperre selbst. Sonst fragt das Handy nach Fingerabdruck/PIN. Muss auch am Handy für diesen PC erlaubt sein."
                },
                new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                    Margin = new Thickness(0, 4, 0, 0),
                    Children =
                    {
                        new TextBlock { Classes = { "dim" }, FontSize = 12, Text = "Reichweite", VerticalAlignment = VerticalAlignment.Center },
                        RssiSlider,
                        RssiText
                    }
                },
                BluetoothText
            }
        };

        // No Separator is placed between manualAddress and UnlockPanel because UnlockPanel begins
        // with its own "sep" border.
        return new ViseFrame
        {
            Classes = { "card" },
            Padding = new Thickness(16, 6, 16, 6),
            Child = new StackPanel
            {
                Children =
                {
                    AutoConnectSwitch,
                    Separator(),
                    ClipboardSwitch,
                    ClipImagesSwitch,
                    Separator(),
                    HandoffSwitch,
                    Separator(),
                    NotifySwitch,
                    Separator(),
                    SmsNotifySwitch,
                    Separator(),
                    AutostartSwitch,
                    Separator(),
                    manualAddress,
                    UnlockPanel
                }
            }
        };
    }

    /// <summary>
    /// Builds the pairing card: instructions, address and code fields, the pair and USB buttons
    /// side by side, and a status line in the "Danger" colour.
    /// </summary>
    private Control BuildPairing()
    {
        AddressBox = new TextBox { Name = "AddressBox", PlaceholderText = "Adresse, z. B. 192.168.1.20:8787" };
        SetResource(AddressBox, TemplatedControl.FontFamilyProperty, "Mono");
        // MaxLength 6 limits how many characters can be typed, matching the six-digit code in the
        // instructions, but it does not limit them to digits.
        CodeBox = new TextBox { Name = "CodeBox", FontSize = 20, MaxLength = 6, PlaceholderText = "Code" };
        SetResource(CodeBox, TemplatedControl.FontFamilyProperty, "Mono");

        // With "*,*" columns and inner margins of 4 on each side, the two stretched buttons are
        // equal halves with an 8-unit gap.
        PairButton = new Button
        {
            Name = "PairButton",
            Classes = { "hud", "filled" },
            Content = "Koppeln",
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Margin = new Thickness(0, 0, 4, 0)
        };
        UsbButton = new Button
        {
            Name = "UsbButton",
            Classes = { "hud" },
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Margin = new Thickness(4, 0, 0, 0),
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                Children =
                {
                    new ViseIcon { Icon = "usb", Width = 16, Height = 16 },
                    new TextBlock { Text = "Über USB" }
                }
            }
        };
        Grid.SetColumn(UsbButton, 1);
        ToolTip.SetTip(UsbButton, "Handy per USB-Kabel anschließen und im Handy „USB-Verbindung“ einschalten");

        PairStatus = new TextBlock { Name = "PairStatus", TextWrapping = TextWrapping.Wrap };
        // Coloured with "Danger" from the start, so any text placed here shows in that colour.
        SetResource(PairStatus, TextBlock.ForegroundProperty, "Danger");

        return new ViseFrame
        {
            Classes = { "card" },
            Child = new StackPanel
            {
                Spacing = 8,
                Children =
                {
                    new TextBlock
                    {
                        Classes = { "dim" },
                        FontSize = 12,
                        Text = "Am Handy JalriTec öffnen und „PC koppeln“ tippen. Adresse und 6-stelligen Code von dort eingeben."
                    },
                    AddressBox,
                    CodeBox,
                    new Grid
                    {
                        ColumnDefinitions = new ColumnDefinitions("*,*"),
                        Margin = new Thickness(0, 2, 0, 0),
                        Children = { PairButton, UsbButton }
                    },
                    PairStatus
                }
            }
        };
    }

    /// <summary>
    /// Builds the full-window drop overlay: a large send icon and a prompt, centred in a rounded
    /// border filled with "Scrim". It starts hidden and, as the second child of the root Grid,
    /// covers the scroll area when shown.
    /// </summary>
    private Control BuildDropOverlay()
    {
        var sendIcon = new ViseIcon { Icon = "send", Width = 40, Height = 40 };
        SetResource(sendIcon, ViseIcon.ForegroundProperty, "Accent");
        var text = new TextBlock { Classes = { "heading" }, Text = "Loslassen, um aufs Handy zu senden" };
        SetResource(text, TextBlock.ForegroundProperty, "Accent");

        DropOverlay = new Border
        {
            Name = "DropOverlay",
            IsVisible = false,
            // Not a drop target of its own: showing it must not move the drag to another element,
            // whose DragLeave would hide it again at once.
            IsHitTestVisible = false,
            BorderThickness = new Thickness(2),
            CornerRadius = new CornerRadius(14, 3, 14, 3),
            Margin = new Thickness(10),
            Child = new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Spacing = 12,
                Children = { sendIcon, text }
            }
        };
        SetResource(DropOverlay, Border.BackgroundProperty, "Scrim");
        SetResource(DropOverlay, Border.BorderBrushProperty, "Accent");
        return DropOverlay;
    }

    /// <summary>
    /// Makes a styled action button with an icon above the label and a tooltip. The caller passes
    /// the label in, so it can keep a reference when the text must change.
    /// </summary>
    private static Button Tile(string name, string icon, TextBlock label, string tip)
    {
        var button = new Button
        {
            Name = name,
            Classes = { "hud", "tile" },
            Content = new StackPanel { Spacing = 6, Children = { new ViseIcon { Icon = icon }, label } }
        };
        ToolTip.SetTip(button, tip);
        return button;
    }

    /// <summary>
    /// Every plain settings toggle gets the same 10-unit vertical margin and a wrapping title in
    /// "row-title" style.
    /// </summary>
    private static ToggleSwitch Switch(string name, string title) => new()
    {
        Name = name,
        Margin = new Thickness(0, 10, 0, 10),
        Content = new TextBlock { Classes = { "row-title" }, Text = title, TextWrapping = TextWrapping.Wrap }
    };

    /// <summary>
    /// The 24 top and 8 bottom margins space each section title apart from the card above and close
    /// to the card below.
    /// </summary>
    private static TextBlock SectionLabel(string text) => new()
    {
        Classes = { "label" },
        Text = text,
        Margin = new Thickness(0, 24, 0, 8)
    };

    /// <summary>
    /// Returns a new Border on each call because an Avalonia control can have only one parent, so
    /// one separator cannot be shared.
    /// </summary>
    private static Border Separator() => new() { Classes = { "sep" } };

    /// <summary>Setzt eine Eigenschaft auf die Theme-Ressource mit dem angegebenen Schlüssel.</summary>
    private void SetResource(AvaloniaObject target, AvaloniaProperty property, string key)
        => target.SetValue(property, this.FindResource(key));
}
