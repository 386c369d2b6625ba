/*
 * Exercises the secure channel end to end: a host key wraps a fresh secret for a guest, two
 * Sessions built from that secret seal and open envelopes, and MessageWriter and MessageReader
 * frame the payload. One HostKey is generated once and shared by all tests, and Pair builds
 * matching host and guest sessions for a given actor number and secret.
 */
using System.IO;
using LanviVan.Secure;
using Xunit;

namespace LanviVan.Tests;

public class SecureChannelTests
{
    private static readonly HostKey Key = new HostKey();

    /// <summary>
    /// The wrapped secret is bound to key and nonce: another key, a wrap made with a different
    /// nonce, or one flipped bit all make Unwrap return null.
    /// </summary>
    [Fact]
    public void WrappedSecret_UnwrapsOnlyWithRightKeyAndNonce()
    {
        var wrapped = SecureChannel.WrapSecret(Key.Modulus, Key.Exponent, Key.Nonce, out var secret);
        Assert.Equal(SecureChannel.SecretLength, secret.Length);
        Assert.Equal(secret, Key.Unwrap(wrapped));

        using (var other = new HostKey())
            Assert.Null(other.Unwrap(wrapped));

        var staleNonce = SecureChannel.WrapSecret(Key.Modulus, Key.Exponent, SecureChannel.Random(16), out _);
        Assert.Null(Key.Unwrap(staleNonce));

        wrapped[10] ^= 1;
        Assert.Null(Key.Unwrap(wrapped));
    }

    /// <summary>
    /// Both refusals return null for the envelope and the secret alike.
    /// </summary>
    [Fact]
    public void WrapRefusesWeakKeyOrBadNonce()
    {
        Assert.Null(SecureChannel.WrapSecret(new byte[128], Key.Exponent, Key.Nonce, out var s1));
        Assert.Null(s1);
        Assert.Null(SecureChannel.WrapSecret(Key.Modulus, Key.Exponent, new byte[15], out var s2));
        Assert.Null(s2);
    }

    /// <summary>
    /// Both sides get the same secret, actor number and key modulus and differ only in the host
    /// flag, so their fingerprints match.
    /// </summary>
    private static (Session host, Session guest) Pair(int actor = 7, byte[] secret = null)
    {
        secret ??= SecureChannel.Random(SecureChannel.SecretLength);
        return (new Session(secret, actor, true, Key.Modulus), new Session(secret, actor, false, Key.Modulus));
    }

    /// <summary>
    /// Fields read back in the order written, and sealing null gives an empty payload.
    /// </summary>
    [Fact]
    public void SealedMessage_OpensOnTheOtherSide()
    {
        var (host, guest) = Pair();
        Assert.Equal(host.Fingerprint, guest.Fingerprint);
        var msg = new MessageWriter(3).Int(42).Text("hi").Bytes(new byte[] { 1, 2 }).ToArray();

        Assert.True(host.TryOpen(guest.Seal(msg), out var got));
        var r = new MessageReader(got);
        Assert.Equal((3, 42, "hi"), (r.Type, r.Int(), r.Text()));
        Assert.Equal(new byte[] { 1, 2 }, r.Bytes());
        Assert.True(r.AtEnd);

        Assert.True(guest.TryOpen(host.Seal(null), out var empty));
        Assert.Empty(empty);
    }

    /// <summary>
    /// A Session opens only envelopes sealed by the opposite side with the same actor and secret,
    /// in rising sequence order.
    /// </summary>
    [Fact]
    public void TamperedReplayedOrMisdirectedEnvelopes_AreRefused()
    {
        var secret = SecureChannel.Random(SecureChannel.SecretLength);
        var (host, guest) = Pair(7, secret);
        var first = guest.Seal(new byte[] { 1 });
        var second = guest.Seal(new byte[] { 2 });

        var tampered = (byte[])second.Clone();
        tampered[SecureChannel.Header + SecureChannel.Iv] ^= 1;
        Assert.False(host.TryOpen(tampered, out var none));
        Assert.Null(none);
        var forgedSeq = (byte[])second.Clone();
        forgedSeq[9] ^= 1;
        Assert.False(host.TryOpen(forgedSeq, out _));

        Assert.True(host.TryOpen(second, out _));   // failures above did not use up the number
        Assert.False(host.TryOpen(second, out _));  // replay
        Assert.False(host.TryOpen(first, out _));   // reordered: older than the last accepted

        Assert.False(guest.TryOpen(guest.Seal(new byte[] { 3 }), out _)); // echoed to its sender
        var (otherActor, _) = Pair(8, secret);   // same secret, another guest's pair
        Assert.False(otherActor.TryOpen(guest.Seal(new byte[] { 4 }), out _));
        var (otherSecret, _) = Pair();
        Assert.False(otherSecret.TryOpen(guest.Seal(new byte[] { 5 }), out _));
    }

    /// <summary>
    /// A length prefix larger than the data left, or a NaN float, throws InvalidDataException
    /// instead of returning a value.
    /// </summary>
    [Fact]
    public void Reader_RefusesForgedLengthsAndNonFiniteFloats()
    {
        var blob = new MessageWriter(1).Int(1000).ToArray();
        Assert.Throws<InvalidDataException>(() => new MessageReader(blob).Bytes());
        var nan = new MessageWriter(1).Float(float.NaN).ToArray();
        Assert.Throws<InvalidDataException>(() => new MessageReader(nan).Float());
    }
}
