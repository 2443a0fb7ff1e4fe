/*
 * Builds and drives part of the main window from the shared _host object. It renders the known
 * phones with connect and forget buttons, runs code-based pairing over a typed address or the USB
 * tethering address, passes dropped local files on for sending, and shows the phone's files as
 * tiles that can be opened, saved or dragged out. A press on a tile stores _pressArgs, _pressItem
 * and _pressPos so that a later pointer move can start the drag. The shared _host.DraggingOut flag
 * keeps an outgoing drag from being taken back in as a drop. Closing by the window button only
 * hides the window; Quit sets _quitting first so the close goes through.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using JalriTec.Core;
using static JalriTec.Core.Peers;
using JalriTec.Theme;

namespace JalriTec.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Clears and rebuilds the whole list on every call, newest LastSeen first, then calls Refresh.
    /// </summary>
    private void RenderPhones()
    {
        // ToList takes one snapshot, so the empty check and the loop see the same peers.
        var phones = _host.Peers.All().OrderByDescending(p => p.LastSeen).ToList();
        NoPhones.IsVisible = phones.Count == 0;
        PhoneList.Children.Clear();
        foreach (var p in phones)
        {
            var frame = new ViseFrame { Classes = { "card" }, Padding = new Thickness(14, 12) };
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto") };
            var info = new StackPanel();
            info.Children.Add(new TextBlock { Text = p.Name, FontSize = 15, FontWeight = FontWeight.Medium });
            var hint = p.Version switch
            {
                >= 3 => "Begleitmodus",
                2 => "nur Spiegeln – ViseOS aktualisieren",
                _ => ""
            };
            info.Children.Add(new TextBlock
            {
                Text = p.Address + (hint.Length > 0 ? "  ·  " + hint : ""),
                FontSize = 11,
                Classes = { "dim", "mono" },
            });
            info.Children.Add(new TextBlock
            {
                Text = "Schlüssel " + Crypto.Fingerprint(p.PublicKeyBytes), FontSize = 10, Classes = { "mute", "mono" },
            });
            grid.Children.Add(info);

            var connect = new Button { Classes = { "hud", "small" }, Content = "Verbinden", VerticalAlignment = VerticalAlignment.Center };
            connect.Click += (_, _) =>
            {
                // The peer is saved again with its stored name and address and 0 as the last
                // argument, and only then is any running session disposed and Kick(true) called.
                _host.Peers.Save(p.PublicKey, p.Name, p.Address, 0);
                _host.Connection.Session?.Dispose();
                _host.Connection.Kick(true);
            };
            Grid.SetColumn(connect, 1);
            grid.Children.Add(connect);

            var forget = new Button
            {
                Classes = { "hud", "small", "danger" }, Padding = new Thickness(7, 4), Margin = new Thickness(6, 0, 0, 0),
                Content = new ViseIcon { Icon = "close", Width = 14, Height = 14 }, VerticalAlignment = VerticalAlignment.Center,
            };
            ToolTip.SetTip(forget, "Handy entfernen (am Handy den PC ebenfalls entfernen)");
            // Forgetting is keyed by the peer's public key only, not by name or address.
            forget.Click += (_, _) => _host.Connection.Forget(p.PublicKey);
            Grid.SetColumn(forget, 2);
            grid.Children.Add(forget);

            frame.Child = grid;
            PhoneList.Children.Add(frame);
        }
        Refresh();
    }

    /// <summary>
    /// Validates the code and address, disables both pairing buttons, awaits pairing while showing
    /// the comparison code, and reports the result or a mapped error in PairStatus.
    /// </summary>
    private async Task PairAsync(string address)
    {
        var code = (CodeBox.Text ?? "").Trim();
        // Set to the danger brush first so both early validation messages below appear in that
        // colour.
        PairStatus.Foreground = Brush("Danger");
        // Example: "012345" passes, while "12 34" is 5 characters after trimming and "12a456" has
        // a non-digit, so both are rejected.
        if (code.Length != 6 || !code.All(char.IsDigit)) { PairStatus.Text = "Bitte den 6-stelligen Code vom Handy eingeben."; return; }
        // A null Host from ParseAddress is treated as an unusable address.
        if (ConnectionManager.ParseAddress(address).Host == null) { PairStatus.Text = "Adresse ungültig. Beispiel: 192.168.1.20:8787"; return; }

        // Both buttons stay disabled for the whole attempt so no second pairing can start, and the
        // finally block enables them again on every path.
        PairButton.IsEnabled = UsbButton.IsEnabled = false;
        PairStatus.Text = "Verbinde …";
        try
        {
            // The comparison-code callback is posted to the UI thread before it touches the
            // controls.
            var phone = await _host.Connection.PairAsync(address, code, sas =>
                Dispatcher.UIThread.Post(() =>
                {
                    PairStatus.Foreground = Brush("Accent");
                    PairStatus.Text = "Vergleichscode: " + Crypto.FormatSas(sas) +
                        "\nPrüfe am Handy, ob dort genau dieselben Ziffern stehen, und bestätige dort. Weichen sie ab, lehne am Handy ab.";
                }), CancellationToken.None);
            CodeBox.Text = "";
            PairStatus.Foreground = Brush("Ok");
            // Version 3 or higher means fully paired; lower versions are told that mirroring
            // already works.
            PairStatus.Text = phone.Version >= 3 ? "Gekoppelt und verbunden." : "Gekoppelt. Für die Begleitfunktionen ViseOS auf dem Handy aktualisieren – Spiegeln geht schon.";
        }
        catch (Exception e)
        {
            PairStatus.Foreground = Brush("Danger");
            // A cancellation is reported as a timeout because the phone did not confirm; link and
            // argument errors show their own message.
            PairStatus.Text = e switch
            {
                LinkException le => le.Message,
                OperationCanceledException => "Zeit abgelaufen – am Handy wurde nicht bestätigt.",
                ArgumentException ae => ae.Message,
                _ => "Verbindung fehlgeschlagen: " + e.Message,
            };
        }
        finally { PairButton.IsEnabled = UsbButton.IsEnabled = true; }
    }

    /// <summary>Über das USB-Tethering: findet das Gegenüber von selbst. Mit eingegebenem Code wird direkt gekoppelt.</summary>
    private async Task UsbAsync()
    {
        // The USB target is always the fixed USB host on the protocol's default port.
        var usb = ConnectionManager.Format(ConnectionManager.UsbHost, Protocol.DefaultPort);
        // Any 6 characters after trimming go straight to PairAsync, which still rejects
        // non-digits.
        if ((CodeBox.Text ?? "").Trim().Length == 6) { await PairAsync(usb); return; }

        // Without a code, the most recently seen peer stored under the USB address is reused.
        var known = _host.Peers.All().Where(p => p.Address == usb).OrderByDescending(p => p.LastSeen).FirstOrDefault();
        if (known is null) { PairStatus.Text = "Über USB noch nicht gekoppelt – bitte den 6-stelligen Code vom Handy eingeben."; return; }
        // Same reconnect as the connect button, but without disposing the current session first.
        _host.Peers.Save(known.PublicKey, known.Name, usb, 0);
        _host.Connection.Kick(true);
    }

    // ---------- Ablegen: Dateien übergeben ----------

    private void OnDragOver(object? sender, DragEventArgs e)
    {
        // A drop is offered only when no tile drag is running, the data holds files and a session
        // exists; the overlay follows that answer.
        var ok = !_host.DraggingOut && e.DataTransfer.Contains(DataFormat.File) && _host.Session is not null;
        e.DragEffects = ok ? DragDropEffects.Copy : DragDropEffects.None;
        DropOverlay.IsVisible = ok;
        e.Handled = true;
    }

    private void OnDrop(object? sender, DragEventArgs e)
    {
        DropOverlay.IsVisible = false;
        // Checked again because a tile dragged out of this window can land back on it.
        if (_host.DraggingOut) return;
        var files = e.DataTransfer.TryGetFiles();
        if (files is null) return;
        // Items without a local path give null and are dropped by OfType<string>.
        _host.SendFiles(files.Select(i => i.TryGetLocalPath()).OfType<string>());
    }

    // ---------- Handy-Dateien ----------

    private void RenderPhoneFiles()
    {
        var session = _host.Session;
        var files = _host.PhoneFiles;
        // The section appears when the session advertises any one of the three capabilities;
        // without a session it is hidden and the tiles are discarded.
        bool available = session is not null && (session.Has("phonefiles") || session.Has("handoff") || session.Has("clipimage"));
        PhoneFilesSection.IsVisible = available;
        if (!available) { PhoneFilesPanel.Children.Clear(); _tiles.Clear(); return; }

        // Refresh is possible only with the phonefiles capability and while no load is running.
        PhoneFilesRefresh.IsEnabled = session!.Has("phonefiles") && !files.Loading;
        // Priority: loading with an empty list, then the error, then the empty notice; otherwise
        // an empty string, which hides the status line.
        PhoneFilesStatus.Text = session.Has("phonefiles")
            ? (files.Loading && files.Items.Count == 0 ? "Lade die Liste vom Handy …" : files.Error ?? (files.Items.Count == 0 ? "Keine neuen Bildschirmfotos, Kamerabilder oder Downloads." : ""))
            : "Am Handy in JalriTec „Fotos und Downloads am PC“ einschalten.";
        PhoneFilesStatus.IsVisible = PhoneFilesStatus.Text.Length > 0;
        PhoneFilesHint.IsVisible = files.Items.Count > 0;

        // Neue Kacheln entstehen nur, wenn sich die Liste geändert hat – sonst würden beim Nachladen der Vorschau Maus und Klicks ins Leere gehen.
        if (!files.Items.SequenceEqual(_tiles.Keys))
        {
            PhoneFilesPanel.Children.Clear();
            _tiles.Clear();
            foreach (var it in files.Items)
            {
                var t = BuildTile(it);
                _tiles[it] = t;
                PhoneFilesPanel.Children.Add(t.Tile);
            }
        }
        // Runs on every call, so progress and state text change even when no tiles were rebuilt.
        foreach (var (it, t) in _tiles) UpdateTile(it, t.Tile, t.State);
    }

    /// <summary>
    /// Returns the state TextBlock as well as the tile, so that UpdateTile can change it later
    /// without rebuilding the tile.
    /// </summary>
    private (Border Tile, TextBlock State) BuildTile(PhoneFilesManager.Item it)
    {
        var file = it.File;

        Control art;
        if (it.Thumb is not null)
        {
            art = new Image { Source = it.Thumb, Stretch = Stretch.UniformToFill, Width = 92, Height = 92 };
        }
        else
        {
            // Without a thumbnail, a video gets a triangle, otherwise the extension in capitals if
            // it has 1 to 4 letters: "photo.jpeg" gives "JPEG", "a.tar.gz" gives "GZ", and "notes"
            // or "data.backup" fall back to the block sign.
            art = new TextBlock
            {
                Text = file.IsVideo ? "▶" : Path.GetExtension(file.DisplayName).TrimStart('.').ToUpperInvariant() is { Length: > 0 and <= 4 } ext ? ext : "▤",
                FontSize = file.IsVideo ? 30 : 18,
                Foreground = Brush("Accent"),
                FontFamily = (FontFamily)this.FindResource("Mono")!,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
        }
        var thumb = new Border
        {
            Width = 92, Height = 92, CornerRadius = new CornerRadius(8, 2, 8, 2), ClipToBounds = true,
            Background = Brush("Panel2"), Child = art,
        };
        if (file.IsVideo && it.Thumb is not null)
        {
            // Das Dreieck auf dem Standbild sagt „läuft“, nicht nur „Video“
            thumb.Child = new Grid
            {
                Children =
                {
                    art,
                    new TextBlock
                    {
                        Text = "▶", FontSize = 22, Foreground = Brushes.White,
                        HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                    },
                },
            };
        }

        var state = new TextBlock { FontSize = 10, Classes = { "dim", "mono" }, HorizontalAlignment = HorizontalAlignment.Center };
        var body = new StackPanel { Spacing = 3, Width = 92 };
        body.Children.Add(thumb);
        body.Children.Add(new TextBlock { Text = file.DisplayName, FontSize = 11, TextTrimming = TextTrimming.CharacterEllipsis });
        body.Children.Add(state);

        var tile = new Border
        {
            Child = body, Padding = new Thickness(5), Margin = new Thickness(0, 0, 6, 6),
            CornerRadius = new CornerRadius(10, 3, 10, 3),
            BorderThickness = new Thickness(1.6), BorderBrush = Brushes.Transparent, Background = Brushes.Transparent,
            Cursor = new Cursor(StandardCursorType.Hand),
        };
        // Date is Unix milliseconds, shown in local time with the short "g" format.
        ToolTip.SetTip(tile, $"{file.DisplayName}\n{AppHost.FormatSize(file.Size)} · {file.KindLabel} · {DateTimeOffset.FromUnixTimeMilliseconds(file.Date).LocalDateTime:g}\n" +
                             "Ziehen: auf den Desktop oder in einen Ordner · Doppelklick: öffnen");

        var menu = new ContextMenu();
        tile.PointerEntered += (_, _) => { tile.Background = Brush("Panel3"); tile.BorderBrush = Brush("Border"); };
        // While the context menu is open the hover highlight stays on.
        tile.PointerExited += (_, _) => { if (menu.IsOpen) return; tile.Background = Brushes.Transparent; tile.BorderBrush = Brushes.Transparent; };
        tile.PointerPressed += (_, e) => OnTilePressed(it, e);
        tile.PointerMoved += (_, e) => OnTileMoved(it, e);
        // Releasing the button ends the pending press, so later moves cannot start a drag.
        tile.PointerReleased += (_, _) => { _pressArgs = null; _pressItem = null!; };

        // Local helper that adds one menu entry awaiting its action for this tile's item.
        void Item(string header, Func<Task> action)
        {
            var i = new MenuItem { Header = header };
            i.Click += async (_, _) => await action();
            menu.Items.Add(i);
        }
        Item("Öffnen", () => _host.PhoneFiles.OpenAsync(it, this));
        Item("Speichern unter …", () => _host.PhoneFiles.SaveAsAsync(it, this));
        Item("In Downloads speichern", () => _host.PhoneFiles.SaveToDownloadsAsync(it, this));
        tile.ContextMenu = menu;

        return (tile, state);
    }

    private void UpdateTile(PhoneFilesManager.Item it, Border tile, TextBlock state)
    {
        // Priority is progress, then error, then ready, then plain size; a Progress of 0.437 shows
        // "lädt … 43 %" because the int cast truncates.
        state.Text = it.Progress is { } p ? $"lädt … {(int)(p * 100)} %" : it.Error is { } ? "Fehler – erneut klicken" : it.Ready ? "↗ " + AppHost.FormatSize(it.File.Size) : AppHost.FormatSize(it.File.Size);
        state.Foreground = it.Error is not null ? Brush("Danger") : it.Ready ? Brush("Ok") : Brush("Dim");
        // The tooltip is only set while an error is present.
        if (it.Error is not null) ToolTip.SetTip(state, it.Error);
    }

    private void OnTilePressed(PhoneFilesManager.Item it, PointerPressedEventArgs e)
    {
        var point = e.GetCurrentPoint(this);
        // Only left-button presses count; other buttons fall through to the context menu.
        if (!point.Properties.IsLeftButtonPressed) return;
        // A double click cancels the pending drag and opens the file without awaiting it.
        if (e.ClickCount == 2) { _pressArgs = null; _ = _host.PhoneFiles.OpenAsync(it, this); return; }

        _pressArgs = e;
        _pressItem = it;
        _pressPos = point.Position;
        // Datei schon mal im Hintergrund holen – wenn es dann klappt, geht das Ziehen sofort los
        if (!it.Ready) _ = _host.PhoneFiles.EnsureCachedAsync(it, this).ContinueWith(_ => { }, TaskScheduler.Default);
    }

    /// <summary>
    /// async void because it is wired straight to PointerMoved; all exceptions from the drag are
    /// caught below.
    /// </summary>
    private async void OnTileMoved(PhoneFilesManager.Item it, PointerEventArgs e)
    {
        var args = _pressArgs;
        // Works only on the tile that was pressed and only while no drag is already running.
        if (args is null || _pressItem != it || _host.DraggingOut) return;

        var pos = e.GetPosition(this);
        // Manhattan distance: moving 3 right and 2 down (5) is ignored, 4 and 2 (6) starts the
        // drag.
        if (Math.Abs(pos.X - _pressPos.X) + Math.Abs(pos.Y - _pressPos.Y) < 6) return;

        if (!it.Ready || it.Storage is null)
        {
            // Noch laden – einmal loslassen, dann geht es
            _host.SetActivity(it.File.DisplayName + " wird noch vom Handy geladen – gleich noch einmal ziehen.");
            // Clearing the press ends this gesture, so the user has to press again once the file
            // is ready.
            _pressArgs = null;
            return;
        }

        // Cleared before the await so further move events during the drag return early;
        // DraggingOut makes OnDragOver and OnDrop ignore this window's own drag.
        _pressArgs = null;
        _host.DraggingOut = true;
        try
        {
            var data = new DataTransfer();
            data.Add(DataTransferItem.CreateFile(it.Storage));
            var done = await DragDrop.DoDragDropAsync(args, data, DragDropEffects.Copy);
            // An effect of None means the file was not dropped anywhere, so no message is shown.
            if (done != DragDropEffects.None) _host.SetActivity(it.File.DisplayName + " abgelegt.");
        }
        catch (Exception ex)
        {
            _host.SetActivity("Ziehen nicht möglich: " + ex.Message + " – Rechtsklick → Speichern unter …");
        }
        finally
        {
            // Reset in finally so a failed drag does not block later drops and drags.
            _host.DraggingOut = false;
        }
    }

    // ---------- Fenster & Ablage ----------

    protected override void OnClosing(WindowClosingEventArgs e)
    {
        // Der Knopf ist das Symbol: schließen heißt ablegen, nicht beenden
        if (!_quitting && e.CloseReason == WindowCloseReason.WindowClosing)
        {
            // Only a user close while not quitting is turned into hiding; other close reasons and
            // closes after Quit go to the base class.
            e.Cancel = true;
            Hide();
            return;
        }
        base.OnClosing(e);
    }

    private void Quit()
    {
        // Set before Shutdown so that OnClosing lets the resulting close pass instead of hiding
        // the window.
        _quitting = true;
        if (Application.Current?.ApplicationLifetime is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime life)
            life.Shutdown();
    }

    /// <summary>
    /// Throws with the control's name when the named control does not exist, instead of returning
    /// null.
    /// </summary>
    private T FindRequired<T>(string name) where T : Control =>
        this.FindControl<T>(name) ?? throw new InvalidOperationException(name);
}
