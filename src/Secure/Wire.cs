using System;
using System.IO;
using System.Text;

namespace LanviVan.Secure;

/// <summary>A tiny explicit format — sizes and bytes are written out, nothing here trusts its sender's arithmetic.</summary>
internal sealed class MessageWriter
{
    private readonly BinaryWriter _w;
    private readonly MemoryStream _ms = new MemoryStream();
    /// <summary>
    /// The type byte goes first, and MessageReader reads it in its constructor. BinaryWriter writes
    /// numbers little-endian, unlike the envelope header.
    /// </summary>
    public MessageWriter(byte type) { _w = new BinaryWriter(_ms, Encoding.UTF8); _w.Write(type); }

    public MessageWriter Byte(byte v) { _w.Write(v); return this; }
    public MessageWriter Int(int v) { _w.Write(v); return this; }
    public MessageWriter Bool(bool v) { _w.Write(v); return this; }
    public MessageWriter Long(long v) { _w.Write(v); return this; }
    public MessageWriter Float(float v) { _w.Write(v); return this; }
    /// <summary>
    /// Null is written as an empty blob, so the reader cannot tell the two apart.
    /// </summary>
    public MessageWriter Bytes(byte[] v) { v = v ?? new byte[0]; _w.Write(v.Length); _w.Write(v); return this; }
    /// <summary>
    /// Null is sent as an empty string. Strings are UTF-8 with a length prefix.
    /// </summary>
    public MessageWriter Text(string v) { _w.Write(v ?? ""); return this; }

    public byte[] ToArray() { _w.Flush(); return _ms.ToArray(); }
}

internal sealed class MessageReader
{
    /// <summary>No reader outside this class makes its own guess — one bound, one place to change.</summary>
    public const int MaxBytes = 16384;

    private readonly BinaryReader _r;
    private readonly long _length;

    public byte Type { get; }

    public MessageReader(byte[] data)
    {
        if (data == null || data.Length < 1) throw new InvalidDataException("empty message");
        var ms = new MemoryStream(data, false);
        _length = data.Length;
        _r = new BinaryReader(ms, Encoding.UTF8);
        Type = _r.ReadByte();
    }

    public bool AtEnd => _r.BaseStream.Position >= _length;
    public byte Byte() => _r.ReadByte();
    public int Int() => _r.ReadInt32();
    public bool Bool() => _r.ReadBoolean();
    public long Long() => _r.ReadInt64();
    public float Float()
    {
        var v = _r.ReadSingle();
        // NaN and infinities are refused here, so later arithmetic only sees finite values.
        if (float.IsNaN(v) || float.IsInfinity(v)) throw new InvalidDataException("not a finite number");
        return v;
    }
    public byte[] Bytes()
    {
        var n = _r.ReadInt32();
        // The count is checked against the bytes that remain before reading, so a forged count
        // cannot force a large allocation.
        if (n < 0 || n > MaxBytes || n > _length - _r.BaseStream.Position) throw new InvalidDataException("blob length out of range");
        return _r.ReadBytes(n);
    }

    /// <summary>No reader outside this class makes its own guess — one bound, one place to change.</summary>
    public const int MaxText = 256;

    public string Text()
    {
        var s = _r.ReadString();
        // Over-long text is refused rather than passed on.
        if (s.Length > MaxText) throw new InvalidDataException("text too long");
        return s;
    }
}
