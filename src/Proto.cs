/*
 * Writes and reads the protobuf wire format used by Mumble control messages. ProtoWriter appends
 * tags followed by varint or length-prefixed values to a byte list. ProtoReader parses a whole
 * message in its constructor into a map from field number to the field's first value. Varint,
 * Bytes and Str then look fields up and return 0, null or "" when a field is absent or of the
 * other kind.
 */
using System.Text;

namespace Rentatra.Client.Shared;

/// <summary>
/// Mumble 控制面用的最小 protobuf 编解码（不依赖第三方库）。
/// 只支持 varint 与 length-delimited 字段。
/// </summary>
public class ProtoWriter
{
    private readonly List<byte> _b = new();

    public void Varint(int field, ulong v)
    {
        Tag(field, 0);
        RawVarint(v);
    }

    public void Str(int field, string? s)
    {
        // A null string writes nothing, while an empty one still writes a tag and a zero length.
        if (s == null) return;
        Tag(field, 2);
        var d = Encoding.UTF8.GetBytes(s);
        RawVarint((ulong)d.Length);
        _b.AddRange(d);
    }

    /// <summary>
    /// Packs the field number and wire type as field&lt;&lt;3|wire, so field 2 with wire type 2
    /// becomes 0x12.
    /// </summary>
    private void Tag(int field, int wire) => RawVarint((ulong)((field << 3) | wire));
    private void RawVarint(ulong v)
    {
        // Writes seven bits per byte, low group first, with the high bit set on every byte but the
        // last, so 300 becomes 0xAC 0x02.
        while (v >= 0x80) { _b.Add((byte)((v & 0x7f) | 0x80)); v >>= 7; }
        _b.Add((byte)v);
    }
    public byte[] ToArray() => _b.ToArray();
}

public class ProtoReader
{
    private readonly byte[] _d;
    private readonly Dictionary<int, object> _f = new();   // 只保留每个字段首次出现的值

    public ProtoReader(byte[] data)
    {
        _d = data;
        int i = 0;
        while (i < _d.Length)
        {
            ulong tag = ReadVarint(ref i);
            int field = (int)(tag >> 3);
            int wire = (int)(tag & 7);
            switch (wire)
            {
                case 0:       // varint
                {
                    ulong v = ReadVarint(ref i);
                    if (!_f.ContainsKey(field)) _f[field] = v;
                    break;
                }
                case 1:       // 64-bit
                    // Fixed-size fields are skipped without a bounds check; an offset past the end
                    // simply ends the loop.
                    i += 8; break;
                case 2:       // length-delimited
                {
                    ulong len = ReadVarint(ref i);
                    // A length that reaches past the message throws, and MumbleClient's ReadLoop
                    // treats that as a broken connection.
                    if (len > (ulong)(_d.Length - i))
                        throw new InvalidDataException("protobuf 字段长度超出消息范围");
                    var bytes = new byte[len];
                    Array.Copy(_d, i, bytes, 0, (int)len);
                    i += (int)len;
                    if (!_f.ContainsKey(field)) _f[field] = bytes;     // 首次出现优先
                    break;
                }
                case 5:       // 32-bit
                    i += 4; break;
                default:
                    return;   // 遇到未知 wire 类型则放弃解析剩余部分
            }
        }
    }

    public ulong Varint(int field) => _f.TryGetValue(field, out var v) && v is ulong u ? u : 0UL;
    /// <summary>
    /// Returns null when the field is absent or came as a varint, and an empty array when it is
    /// present but empty.
    /// </summary>
    public byte[]? Bytes(int field) => _f.TryGetValue(field, out var v) ? v as byte[] : null;
    public string Str(int field) => _f.TryGetValue(field, out var v) && v is byte[] b ? Encoding.UTF8.GetString(b) : "";

    /// <summary>
    /// Stops at the end of the buffer and returns the bits read so far.
    /// </summary>
    private ulong ReadVarint(ref int i)
    {
        ulong v = 0;
        int shift = 0;
        while (i < _d.Length)
        {
            byte b = _d[i++];
            v |= (ulong)(b & 0x7f) << shift;
            if ((b & 0x80) == 0) break;
            shift += 7;
        }
        return v;
    }
}
