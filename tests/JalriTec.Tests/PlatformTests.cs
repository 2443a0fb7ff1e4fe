using JalriTec.Platform;
using JalriTec.Platform.Linux;
using Xunit;

namespace JalriTec.Tests;

/// <summary>The notifier's rules that J5–J9 and J13 rest on: actions go out and come back under the app's keys.</summary>
public class NotifierRuleTests
{
    static readonly DesktopNote Note = new(Key: "n:42", App: "Signal", Title: "Anna", Text: "Hallo",
        Actions: [("reply:3", "Antworten"), ("act:1", "Gelesen"), ("reply:4", "Zitieren")], SoundKey: "im.received");

    [Fact]
    public void ActionListOffersInlineReplyOnlyWhereTheServerHasIt()
    {
        Assert.Equal(["default", "", "reply:3", "Antworten", "act:1", "Gelesen", "reply:4", "Zitieren"],
            DBusNotifier.ActionList(Note, false, out var none));
        Assert.Null(none);
        // Only the first reply action becomes the server's reply field.
        Assert.Equal(["default", "", "inline-reply", "Antworten", "act:1", "Gelesen", "reply:4", "Zitieren"],
            DBusNotifier.ActionList(Note, true, out var reply));
        Assert.Equal("reply:3", reply);
        Assert.Equal("phone-incoming-call", DBusNotifier.SoundName("call.incoming"));
        Assert.Equal("message-new-instant", DBusNotifier.SoundName(Note.Category));
    }

    [Fact]
    public void SignalsComeBackUnderTheAppsKeys()
    {
        var n = new DBusNotifier();
        var got = new List<string>();
        n.ActionInvoked += (k, a) => got.Add($"action {k} {a}");
        n.Replied += (k, a, t) => got.Add($"reply {k} {a} {t}");
        n.Dismissed += k => got.Add($"dismissed {k}");
        n.Remember("n:42", 7, "reply:3");
        n.Remember("sms:1", 8, null);
        n.OnSignal("ActionInvoked", 7, "act:1");
        n.OnSignal("ActionInvoked", 7, DBusNotifier.InlineReply);   // the reply itself follows as NotificationReplied
        n.OnSignal("NotificationReplied", 7, "Bis gleich");
        n.OnSignal("ActionInvoked", 99, "open");                    // another program's notification
        n.OnSignal("NotificationClosed", 8, "3");                   // closed by the app: no dismiss
        n.OnSignal("ActionInvoked", 8, "open");                     // its id is forgotten
        n.Remember("n:42", 9, null);                                // shown again under the same key
        n.OnSignal("ActionInvoked", 7, "act:1");
        n.OnSignal("NotificationClosed", 9, "2");                   // closed by the user
        Assert.Equal(["action n:42 act:1", "reply n:42 reply:3 Bis gleich", "dismissed n:42"], got);
    }
}

/// <summary>The autostart entry lives under XDG_CONFIG_HOME, the same rule as the program's config.</summary>
public class AutostartTests
{
    [Fact]
    public void ASetConfigFolderIsUsedAndARelativeOneFallsBackToHomeConfig()
    {
        var old = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        try
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", "/cfg");
            Assert.Equal("/cfg/autostart/jalritec.desktop", XdgAutostart.DefaultFile());
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", "relative");
            Assert.Equal(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config/autostart/jalritec.desktop"), XdgAutostart.DefaultFile());
        }
        finally { Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", old); }
    }
}
