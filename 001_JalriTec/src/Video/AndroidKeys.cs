/*
 * Translates Avalonia keys and modifiers into Android key codes and meta-state bits; Map returns 0
 * for any key it does not list, and Meta ORs one bit per modifier, so Shift+Control gives 4097.
 */
using Avalonia.Input;

namespace JalriTec.Video;

public static class AndroidKeys
{
    public static int Map(Key key)
        => key switch
        {
            Key.Enter => 66,
            Key.Back => 67,
            Key.Tab => 61,
            Key.Up => 19,
            Key.Down => 20,
            Key.Left => 21,
            Key.Right => 22,
            Key.Home => 122,
            Key.End => 123,
            Key.PageUp => 92,
            Key.PageDown => 93,
            Key.Escape => 111,
            Key.Delete => 112,
            _ => 0
        };

    public static int Meta(KeyModifiers m) =>
        (m.HasFlag(KeyModifiers.Shift) ? 1 : 0)
        | (m.HasFlag(KeyModifiers.Alt) ? 2 : 0)
        | (m.HasFlag(KeyModifiers.Control) ? 4096 : 0);
}
