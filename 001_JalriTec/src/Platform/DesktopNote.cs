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
    string Category = "im.received");
