using System;
using System.Security.Cryptography;

namespace LanviVan.Secure;

/// <summary>
/// The two keys of a session, and the two jobs they do: one encrypts (AES-256-CBC), the
/// other authenticates (HMAC-SHA256). Each direction carries its own sequence number, and
/// an envelope whose number is not higher than the last one accepted is refused.
/// </summary>
internal sealed class Session
{
    /// <summary>
    /// Both keys come from one secret under different labels, so host and guest derive the same
    /// pair.
    /// </summary>
    private readonly byte[] _encKey;
    private readonly byte[] _macKey;
    private readonly int _guestActor;
    /// <summary>
    /// The host sends HostToGuest and receives GuestToHost, and the guest the reverse. An envelope
    /// echoed back to its sender therefore fails the direction check.
    /// </summary>
    private readonly SecureChannel.Direction _sending;
    private readonly SecureChannel.Direction _receiving;
    private long _sendSeq;
    /// <summary>
    /// Both counters start at 0 and the first number sent is 1, so 0 is never accepted.
    /// </summary>
    private long _recvSeq;

    public string Fingerprint { get; }

    public Session(byte[] secret, int guestActor, bool isHost, byte[] hostModulus)
    {
        if (secret == null || secret.Length != SecureChannel.SecretLength) throw new ArgumentException("session secret must be 32 bytes");
        _encKey = SecureChannel.Derive(secret, "lanvivan/v1/enc");
        _macKey = SecureChannel.Derive(secret, "lanvivan/v1/mac");
        _guestActor = guestActor;
        _sending = isHost ? SecureChannel.Direction.HostToGuest : SecureChannel.Direction.GuestToHost;
        _receiving = isHost ? SecureChannel.Direction.GuestToHost : SecureChannel.Direction.HostToGuest;
        Fingerprint = SecureChannel.Fingerprint(hostModulus, secret);
    }

    public int GuestActor => _guestActor;

    /// <summary>An envelope for the rest of the world to carry and to refuse without reading: version, direction, sequence.</summary>
    public byte[] Seal(byte[] plaintext)
    {
        if (plaintext == null) plaintext = new byte[0];
        var iv = SecureChannel.Random(SecureChannel.Iv);
        byte[] cipher;
        using (var aes = Aes.Create())
        {
            aes.KeySize = 256;
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            aes.Key = _encKey;
            aes.IV = iv;
            using (var enc = aes.CreateEncryptor()) cipher = enc.TransformFinalBlock(plaintext, 0, plaintext.Length);
        }
        // The number is used up even if the envelope is never delivered. The receiver accepts
        // gaps.
        var seq = ++_sendSeq;
        var h = SecureChannel.Header;
        // Empty plaintext still pads to one 16-byte block: 10 + 16 + 16 + 32 = 74 bytes, the
        // smallest envelope TryOpen accepts.
        var envelope = new byte[h + SecureChannel.Iv + cipher.Length + SecureChannel.Mac];
        envelope[0] = SecureChannel.Version;
        envelope[1] = (byte)_sending;
        SecureChannel.WriteInt64BigEndian(envelope, 2, seq);
        Buffer.BlockCopy(iv, 0, envelope, h, SecureChannel.Iv);
        Buffer.BlockCopy(cipher, 0, envelope, h + SecureChannel.Iv, cipher.Length);
        // The tag covers everything before it: header, IV and ciphertext.
        var tag = ComputeMac(envelope, envelope.Length - SecureChannel.Mac);
        Buffer.BlockCopy(tag, 0, envelope, envelope.Length - SecureChannel.Mac, SecureChannel.Mac);
        return envelope;
    }

    /// <summary>Authenticates first, then checks direction and ORDER, then decrypts — never the reverse.</summary>
    public bool TryOpen(byte[] envelope, out byte[] plaintext)
    {
        plaintext = null;
        // 1 + 1 + 8 + 16 + 16 + 32 is the smallest envelope CBC will ever make (header, IV,
        // one block and the tag).
        if (envelope == null || envelope.Length < 1 + 1 + 8 + 16 + 16 + 32) return false;
        if (envelope[0] != SecureChannel.Version) return false;
        if (envelope[1] != (byte)_receiving) return false;

        var macAt = envelope.Length - SecureChannel.Mac;
        var tag = ComputeMac(envelope, macAt);
        if (!SecureChannel.ConstantTimeEquals(tag, 0, envelope, macAt, SecureChannel.Mac)) return false;

        var seq = SecureChannel.ReadInt64BigEndian(envelope, 2);
        // Checked only after the tag, so a forged number never reaches this comparison. Gaps pass:
        // after 3, 5 is accepted and 4 is then refused.
        if (seq <= _recvSeq) return false; // a replay, or a reordering

        var h = SecureChannel.Header;
        var cipherAt = h + SecureChannel.Iv;
        var cipherLen = macAt - cipherAt;
        if (cipherLen <= 0 || cipherLen % 16 != 0) return false;
        try
        {
            var iv = new byte[SecureChannel.Iv];
            Buffer.BlockCopy(envelope, h, iv, 0, SecureChannel.Iv);
            using (var aes = Aes.Create())
            {
                aes.KeySize = 256;
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                aes.Key = _encKey;
                aes.IV = iv;
                using (var dec = aes.CreateDecryptor()) plaintext = dec.TransformFinalBlock(envelope, cipherAt, cipherLen);
            }
        }
        catch (CryptographicException) { plaintext = null; return false; }
        // Advanced only after a successful decrypt, so an envelope that fails does not block later
        // ones.
        _recvSeq = seq;
        return true;
    }

    private byte[] ComputeMac(byte[] envelope, int length)
    {
        // over `header . guest's own actor . iv . ciphertext`: the actor is not carried in
        // the envelope, so a tagged message cannot be moved to another pair.
        var h = SecureChannel.Header;
        // For a 74-byte envelope, length is 42 and the buffer 46. The header is at 0–9, the actor
        // at 10–13, then the IV and ciphertext.
        var buffer = new byte[length + 4];
        Buffer.BlockCopy(envelope, 0, buffer, 0, h);
        SecureChannel.WriteInt32BigEndian(buffer, h, _guestActor);
        Buffer.BlockCopy(envelope, h, buffer, h + 4, length - h);
        using (var mac = new HMACSHA256(_macKey)) return mac.ComputeHash(buffer);
    }
}
