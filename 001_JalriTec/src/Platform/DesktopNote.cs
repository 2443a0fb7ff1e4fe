namespace JalriTec.Platform;

/// <summary>
/// デスクトップに出す通知 1 件(鍵・アプリ名・題・本文・アイコン・操作・消音・常駐・分類)。
/// </summary>
public sealed record DesktopNote(
    string Key, string AppName, string Title, string Body,
    byte[]? IconPng,
    IReadOnlyList<(string Id, string Label)> Actions,
    bool Silent,
    bool Persistent = false,
    string Category = "im.received")
{
    /// <summary>Die Form, in der AppHost sie baut: der Klang kommt aus dem Schlüssel (der Kategorie).</summary>
    public DesktopNote(string Key, string App, string Title, string Text,
        IReadOnlyList<(string Id, string Label)> Actions, string SoundKey, byte[]? Icon = null, bool Persistent = false)
        : this(Key, App, Title, Text, Icon, Actions, false, Persistent, SoundKey) { }
}
