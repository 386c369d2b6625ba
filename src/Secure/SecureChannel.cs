using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace LanviVan.Secure;

/// <summary>
/// Encrypting and authenticating guests' mod messages.
/// <para>
/// THE SECRET is generated on the guest's machine and given to the host wrapped under the
/// host's freshly-generated RSA key. The wrap's PLAINTEXT is 32 random bytes followed by a
/// 16-byte copy of the host's nonce, which the host checks when unwrapping, so a wrap is only
/// accepted by the host key and run it was made for. Everything after it is symmetric.
/// </para>
/// </summary>
internal static class SecureChannel
{
    /// <summary>
    /// The secret and the nonce together make the 48-byte wrap plaintext.
    /// </summary>
    public const int SecretLength = 32;
    public const int NonceLength = 16;

    private const int IvLength = 16;
    private const int MacLength = 32; // the full SHA-256 tag
    /// <summary>Smallest accepted modulus length in bytes.</summary>
    private const int MinModulusBytes = 256; // 2048 bits

    /// <summary>Envelope format version, and everything before the payload: version, the direction byte, the sequence number.</summary>
    private const byte EnvelopeVersion = 1;
    /// <summary>
    /// These are bytes 0, 1 and 2–9 of every envelope.
    /// </summary>
    private const int HeaderLength = 1 + 1 + 8;

    /// <summary>Header, IV and tag: everything in an envelope but the ciphertext.</summary>
    internal const int OverheadMin = 58;

    /// <summary>Fresh bytes from the operating system's random number generator.</summary>
    public static byte[] Random(int length)
    {
        var bytes = new byte[length];
        using (var rng = RandomNumberGenerator.Create())
            rng.GetBytes(bytes);
        return bytes;
    }

    /// <summary>
    /// Wrap a fresh session secret under the host's key: returns the wrapped bytes to send
    /// and the plaintext secret for the sender to keep. The wrap decrypts to the secret
    /// followed by the host's nonce.
    /// </summary>
    public static byte[] WrapSecret(byte[] hostModulus, byte[] hostExponent, byte[] hostNonce, out byte[] secret)
    {
        secret = null;
        // A modulus under 2048 bits, a missing exponent or a nonce of the wrong size yields null,
        // with no secret.
        if (hostModulus == null || hostModulus.Length < MinModulusBytes) return null;
        if (hostExponent == null || hostExponent.Length == 0) return null;
        if (hostNonce == null || hostNonce.Length != NonceLength) return null;

        var s = Random(SecretLength);
        var payload = new byte[SecretLength + NonceLength];
        Buffer.BlockCopy(s, 0, payload, 0, SecretLength);
        Buffer.BlockCopy(hostNonce, 0, payload, SecretLength, NonceLength);
        using (var rsa = new RSACryptoServiceProvider())
        {
            rsa.PersistKeyInCsp = false;
            rsa.ImportParameters(new RSAParameters { Modulus = hostModulus, Exponent = hostExponent });
            // true selects OAEP padding. The 48-byte payload fits well within what OAEP allows for
            // a 2048-bit key.
            var wrapped = rsa.Encrypt(payload, true);
            // The copy of the secret inside the payload is wiped. The returned array is the
            // sender's only copy.
            Array.Clear(payload, 0, payload.Length);
            secret = s;
            return wrapped;
        }
    }

    /// <summary>
    /// The short group shown for a fingerprint: the first four bytes of the SHA-256 over the
    /// host's modulus and the pair's secret — hex, uppercase, so it can be compared by eye.
    /// </summary>
    public static string Fingerprint(byte[] hostModulus, byte[] secret)
    {
        if (hostModulus == null || secret == null) return "????-????";
        using (var sha = SHA256.Create())
        {
            var input = new byte[hostModulus.Length + secret.Length];
            Buffer.BlockCopy(hostModulus, 0, input, 0, hostModulus.Length);
            Buffer.BlockCopy(secret, 0, input, hostModulus.Length, secret.Length);
            var h = sha.ComputeHash(input);
            // Only 32 bits of the hash, e.g. "3F0A-91C2". Both ends show the same group because
            // both hold the modulus and the secret.
            return string.Format(CultureInfo.InvariantCulture, "{0:X2}{1:X2}-{2:X2}{3:X2}", h[0], h[1], h[2], h[3]);
        }
    }

    /// <summary>Compares without an early exit — a MAC check must not be a timing oracle.</summary>
    internal static bool ConstantTimeEquals(byte[] a, int aOffset, byte[] b, int bOffset, int length)
    {
        // Null or out-of-range input is treated as unequal.
        if (a == null || b == null || a.Length - aOffset < length || b.Length - bOffset < length) return false;
        int diff = 0;
        // Every byte is visited, so the time taken depends only on length.
        for (int i = 0; i < length; i++) diff |= a[aOffset + i] ^ b[bOffset + i];
        return diff == 0;
    }

    /// <summary>An independent key for each label, derived from the session secret.</summary>
    internal static byte[] Derive(byte[] secret, string label)
    {
        using (var h = new HMACSHA256(secret))
        {
            // Each key is HMAC-SHA256(secret, label), 32 bytes long. A different label gives an
            // unrelated key from the same secret.
            return h.ComputeHash(System.Text.Encoding.ASCII.GetBytes(label));
        }
    }

    /// <summary>Big-endian byte order — written out rather than relying on <c>BitConverter</c>'s.</summary>
    internal static void WriteInt64BigEndian(byte[] into, int at, long value)
    {
        // Fills from the last byte back, so 1 becomes 00 00 00 00 00 00 00 01.
        for (int i = 7; i >= 0; i--) { into[at + i] = (byte)(value & 0xFF); value >>= 8; }
    }

    internal static long ReadInt64BigEndian(byte[] from, int at)
    {
        long v = 0;
        // Mirrors the writer. A first byte with its top bit set reads back as a negative number.
        for (int i = 0; i < 8; i++) v = (v << 8) | from[at + i];
        return v;
    }

    internal static void WriteInt32BigEndian(byte[] into, int at, int value)
    {
        into[at] = (byte)(value >> 24);
        into[at + 1] = (byte)(value >> 16);
        into[at + 2] = (byte)(value >> 8);
        into[at + 3] = (byte)value;
    }

    /// <summary>Envelope layout, for the receiver's own length checks.</summary>
    internal static int MacHeaderLength => HeaderLength + 4; // + the guest's actor number
    internal static int Iv => IvLength;
    internal static int Mac => MacLength;
    internal static int Header => HeaderLength;  // which the receiver's length checks count
    internal static byte Version => EnvelopeVersion;

    public enum Direction : byte { HostToGuest = 0, GuestToHost = 1 }
}

/// <summary>The host's generated key: its public half is handed out, its private half never leaves.</summary>
internal sealed class HostKey : IDisposable
{
    public byte[] Modulus { get; }  // public
    public byte[] Exponent { get; } // public
    public byte[] Nonce { get; }    // random, fresh per key, and public — checked inside every wrap

    private readonly RSACryptoServiceProvider _rsa;

    public HostKey()
    {
        // PersistKeyInCsp = false keeps the private key out of the OS key store, so it lives only
        // in this object.
        _rsa = new RSACryptoServiceProvider(2048) { PersistKeyInCsp = false };
        var p = _rsa.ExportParameters(false);
        Modulus = p.Modulus;
        Exponent = p.Exponent;
        // A new nonce for each key. Every accepted wrap must carry it in bytes 32–47.
        Nonce = SecureChannel.Random(SecureChannel.NonceLength);
    }

    /// <summary>The session secret, or null if the wrap is not one this host can open.</summary>
    public byte[] Unwrap(byte[] wrapped)
    {
        // Bounds the input before the private-key operation. A 2048-bit ciphertext is 256 bytes.
        if (wrapped == null || wrapped.Length == 0 || wrapped.Length > 1024) return null;
        byte[] payload;
        // All callers share one provider, so decryptions run one at a time.
        lock (_rsa)
        {
            // true selects OAEP, matching WrapSecret. Bad padding surfaces as a
            // CryptographicException and yields null.
            try { payload = _rsa.Decrypt(wrapped, true); }
            catch (CryptographicException) { return null; }
        }
        try
        {
            // Anything that was never produced under this host's key simply does not open,
            // and the check after it confirms the wrap was made for THIS key's nonce.
            if (payload.Length != SecureChannel.SecretLength + SecureChannel.NonceLength) return null;
            if (!SecureChannel.ConstantTimeEquals(payload, SecureChannel.SecretLength, Nonce, 0, SecureChannel.NonceLength)) return null;
            var secret = new byte[SecureChannel.SecretLength];
            Buffer.BlockCopy(payload, 0, secret, 0, SecureChannel.SecretLength);
            return secret;
        }
        finally { Array.Clear(payload, 0, payload.Length); }
    }

    public void Dispose() { _rsa.Dispose(); }
}
