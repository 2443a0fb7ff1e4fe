/*
 * Loads the window's XAML and defines a per-tile helper that holds one file tile's border, its
 * owning window, its item and its context menu. Pointer enter and exit switch the tile's highlight
 * brushes. Press and move are passed to the window's tile methods, and release clears the window's
 * stored press state. Menu entries built through AddMenuItem await their action when clicked, and
 * the open and save actions pass the tile's item and the window to the host's phone files manager.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using JalriTec.Core.Daemon;
using JalriTec.Core.Util;
using PhoneFilesManager = JalriTec.Core.Media.PhoneFilesManager;

namespace JalriTec.Views;

public partial class MainWindow : Window
{
    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }

    /// <summary>
    /// One instance serves one tile, so all four fields must be set before any handler or menu
    /// action runs.
    /// </summary>
    private sealed class TileHandlers
    {
        public Border tile;
        public MainWindow owner;
        public PhoneFilesManager.Item it;
        public ContextMenu menu;

        internal void OnPointerEntered(object sender, PointerEventArgs e)
        {
            tile.BorderBrush = owner.Brush("Accent");
            tile.Background = owner.Brush("AccentFill");
        }

        internal void OnPointerExited(object sender, PointerEventArgs e)
        {
            tile.BorderBrush = Brushes.Transparent;
            tile.Background = Brushes.Transparent;
        }

        internal void OnPointerPressed(object sender, PointerPressedEventArgs e)
        {
            owner.OnTilePressed(it, e);
        }

        internal void OnPointerMoved(object sender, PointerEventArgs e)
        {
            owner.OnTileMoved(it, e);
        }

        internal void OnPointerReleased(object sender, PointerReleasedEventArgs e)
        {
            // Both press fields on the window are reset to null when the pointer is released over
            // this tile.
            owner._pressArgs = null;
            owner._pressItem = null;
        }

        internal MenuItem AddMenuItem(string header, Func<Task> run)
        {
            MenuItem item = new MenuItem
            {
                Header = header
            };
            // Because the lambda is async, a click awaits the action without blocking the UI
            // thread.
            item.Click += async delegate
            {
                await run();
            };
            menu.Items.Add(item);
            return item;
        }

        internal Task OpenAsync()
        {
            return owner._host.PhoneFiles.OpenAsync(it, owner);
        }

        internal Task SaveAsAsync()
        {
            return owner._host.PhoneFiles.SaveAsAsync(it, owner);
        }

        internal Task SaveToDownloadsAsync()
        {
            return owner._host.PhoneFiles.SaveToDownloadsAsync(it, owner);
        }
    }
}
