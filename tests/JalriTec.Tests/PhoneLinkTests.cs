using JalriTec.Core;
using Xunit;

namespace JalriTec.Tests;

/// <summary>Koppeln, Verbinden und Anfragen über ConnectionManager und PhoneSession gegen das Ersatz-Handy.</summary>
public class PhoneLinkTests
{
    [Fact]
    public async Task PairingNeedsTheRightCodeAndForgettingEndsTheSession()
    {
        using var f = new PhoneFixture();
        var wrong = await Assert.ThrowsAsync<LinkException>(() =>
            f.Connection.PairAsync(f.Address, "000000", _ => { }, CancellationToken.None));
        // A wrong code surfaces as a LinkException carrying the PairAborted handshake status, and
        // no peer is stored.
        Assert.Equal((int)HandshakeStatus.PairAborted, wrong.Status);
        Assert.Empty(f.Peers.All());

        var session = await f.PairAsync();
        Assert.Equal(LinkState.Connected, f.Connection.State);
        Assert.True(session.Has("sms"));
        Assert.Equal("Testhandy", session.DisplayName);
        var phone = Assert.Single(f.Peers.All());
        Assert.Equal(Convert.ToBase64String(f.Phone.PublicKey), phone.PublicKey);
        // Polls until the peer's stored keys can be read under its base64 public key.
        await PhoneFixture.Until(() => f.Peers.GetKeys(phone.PublicKey) is not null);

        f.Connection.Forget(phone.PublicKey);
        // Forget ends the live session during the call: IsAlive is already false right after it
        // returns.
        Assert.False(session.IsAlive);
        Assert.Empty(f.Peers.All());
    }

    [Fact]
    public async Task ADroppedLinkReconnectsAndAChangedPhoneKeyIsRefused()
    {
        using var f = new PhoneFixture();
        var first = await f.PairAsync();
        // Start is called after pairing so the manager reconnects on its own after the drop.
        f.Connection.Start();
        f.Phone.Execute("drop");
        await PhoneFixture.Until(() => f.Connection.Session is { IsAlive: true } s && s != first && f.Connection.State == LinkState.Connected);

        // Once the phone has a new key, the reconnect must end in the error state with a warning
        // text and no session.
        f.Phone.Execute("newkey");
        f.Phone.Execute("drop");
        await PhoneFixture.Until(() => f.Connection.State == LinkState.Error);
        Assert.StartsWith("WARNUNG", f.Connection.StateText);
        Assert.Null(f.Connection.Session);
    }

    [Fact]
    public async Task RequestsAreAnsweredAndASentSmsJoinsItsThread()
    {
        using var f = new PhoneFixture();
        var session = await f.PairAsync();
        var threads = await session.GetSmsThreadsAsync(100);
        var anna = Assert.Single(threads, t => t.Name == "Anna Berger");
        Assert.Equal(3, (await session.GetSmsMessagesAsync(anna.Thread, 200)).Count);

        // r.Error is shown if the send fails; afterwards the sent text must appear as an outgoing
        // message in the same thread.
        var r = await session.SendSmsAsync([anna.Address], "Bis gleich");
        Assert.True(r.Ok, r.Error);
        var msgs = await session.GetSmsMessagesAsync(anna.Thread, 200);
        Assert.Contains(msgs, m => m.Out && m.Body == "Bis gleich");
    }
}
