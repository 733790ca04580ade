/*
 * Builds the composite UA binary types on top of UaWriter and UaReader. Each type has a WriteTo
 * that appends its fields and a static ReadFrom that consumes them in the same order, and larger
 * types nest smaller ones. A DataValue holds a Variant, a Variant can hold NodeIds, QualifiedNames
 * and LocalizedTexts, ExpandedNodeId wraps a NodeId, and ExtensionObject starts with a NodeId type
 * id. Optional fields are governed by a leading mask byte whose bits the writer sets and the
 * reader tests, so a field is on the wire exactly when its bit is set.
 */
using System;
using System.Linq;

namespace Selvirio.Rtdb.Ua;

/// <summary>
/// OPC UA NodeId 二进制编码：
/// 掩码字节 <c>0x3F</c> = Id 类型（0=TwoByte / 1=FourByte / 2=Numeric(UInt16 ns+UInt32) / 3=String / 4=Guid / 5=Opaque）。
/// </summary>
public readonly struct NodeId : IEquatable<NodeId>
{
    /// <summary>
    /// These form codes are written as the first byte. WriteTo emits FourByte only under the
    /// asyncua dialect (UaNodeIdDialect.AsyncuaFourByte); ReadFrom accepts every form.
    /// </summary>
    const byte EncTwo = 0x00, EncFour = 0x01, EncNumeric = 0x02, EncString = 0x03, EncGuid = 0x04, EncOpaque = 0x05;

    public byte Namespace { get; }
    public uint Numeric { get; }
    public string? Text { get; }
    public System.Guid Guid { get; }
    public byte[]? Opaque { get; }

    /// <summary>
    /// Every factory and decoder here passes one kind of identifier and leaves the others at null,
    /// Guid.Empty or 0; WriteTo relies on this to pick the form.
    /// </summary>
    NodeId(ushort ns, uint num, string? text, System.Guid guid, byte[]? opaque)
    {
        Namespace = (byte)ns;
        Numeric = num;
        Text = text;
        Guid = guid;
        Opaque = opaque;
    }

    public static NodeId Num(int ns, uint value) => new((byte)ns, value, null, System.Guid.Empty, null);
    public static NodeId Str(int ns, string value) => new((byte)ns, 0, value ?? throw new ArgumentNullException(nameof(value)), System.Guid.Empty, null);

    /// <summary>
    /// Namespace 0 with numeric 0, which encodes as the two bytes 00 00.
    /// </summary>
    public static readonly NodeId Null = new(0, 0, null, System.Guid.Empty, null);

    public static bool operator ==(NodeId a, NodeId b) => a.Equals(b);
    public static bool operator !=(NodeId a, NodeId b) => !a.Equals(b);
    /// <summary>
    /// Opaque ids compare by byte content rather than by reference, and all other fields compare by
    /// value.
    /// </summary>
    public bool Equals(NodeId other) => Namespace == other.Namespace && Numeric == other.Numeric
        && Text == other.Text && Guid == other.Guid
        && (Opaque is null ? other.Opaque is null : other.Opaque is not null && Opaque.AsEnumerable().SequenceEqual(other.Opaque));
    public override bool Equals(object? obj) => obj is NodeId n && Equals(n);
    /// <summary>
    /// Opaque is left out of the hash, and equal ids still hash equal because Equals checks it
    /// separately.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Namespace, Numeric, Text, Guid);

    public override string ToString()
    {
        if (Text is not null) return $"ns={Namespace};s={Text}";
        if (Opaque is not null) return $"ns={Namespace};b={Convert.ToBase64String(Opaque)}";
        return Namespace == 0 ? $"i={Numeric}" : $"ns={Namespace};i={Numeric}";
    }

    /// <summary>解析 "ns=N;i=N" / "ns=N;s=..." / "i=N" / "s=..." / "g=..." / 裸数字；其余按 ns=1 字符串。</summary>
    public static NodeId Parse(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) throw new FormatException("NodeId 地址为空");
        var t = text.Trim();
        // Examples: "ns=2;s=Pump.Speed" gives a string id in namespace 2, "i=85" and a bare "85"
        // both give Num(0, 85), and an unprefixed name such as "Line1.Temp" falls through to a
        // string id in namespace 1.
        if (t.StartsWith("ns=", StringComparison.Ordinal))
        {
            var semi = t.IndexOf(';');
            if (semi < 0) throw new FormatException($"NodeId 地址缺少 ';'：{text}");
            // The text between "ns=" and the first ';' must parse as a byte (Namespace is one
            // byte), or byte.Parse throws rather than wrapping 256 and above.
            var ns = byte.Parse(t[3..semi]);
            return ParseTail(ns, t[(semi + 1)..], text);
        }
        if (t.StartsWith("s=", StringComparison.Ordinal)) return Str(0, t[2..]);
        if (t.StartsWith("i=", StringComparison.Ordinal)) return Num(0, uint.Parse(t[2..]));
        if (t.StartsWith("g=", StringComparison.Ordinal)) return new NodeId(0, 0, null, System.Guid.Parse(t[2..]), null);
        if (long.TryParse(t, out var num)) return Num(0, (uint)num);
        return Str(1, t);
    }

    /// <summary>
    /// Only s=, i= and g= may follow the namespace; anything else raises a FormatException that
    /// quotes the original input.
    /// </summary>
    static NodeId ParseTail(ushort ns, string tail, string raw) => tail switch
    {
        _ when tail.StartsWith("s=", StringComparison.Ordinal) => new NodeId(ns, 0, tail[2..], System.Guid.Empty, null),
        _ when tail.StartsWith("i=", StringComparison.Ordinal) => new NodeId(ns, uint.Parse(tail[2..]), null, System.Guid.Empty, null),
        _ when tail.StartsWith("g=", StringComparison.Ordinal) => new NodeId(ns, 0, null, System.Guid.Parse(tail[2..]), null),
        _ => throw new FormatException($"NodeId 地址格式不支持（期望 ns=N;s=|ns=N;i=|s=|i=|g=）：{raw}"),
    };
    /// <summary>二进制编码：ns=0 且 ≤255 的数值用 TwoByte；asyncua 方言下 ≤65535 的数值用 FourByte；其余数值用 Numeric。</summary>
    public void WriteTo(UaWriter w)
    {
        // Forms are chosen in a fixed priority: Text, then Opaque, then a non-empty Guid, then
        // numeric, so an id holding Guid.Empty is encoded as numeric.
        if (Text is not null) { w.Byte(EncString); w.UInt16(Namespace); w.String(Text); return; }
        if (Opaque is not null) { w.Byte(EncOpaque); w.UInt16(Namespace); w.ByteString(Opaque); return; }
        if (Guid != System.Guid.Empty) { w.Byte(EncGuid); w.UInt16(Namespace); w.Guid(Guid); return; }
        // Example: Num(0, 85) writes 00 55, and Num(2, 85) writes 02, 02 00, 55 00 00 00.
        if (Namespace == 0 && Numeric <= 0xFF) { w.Byte(EncTwo); w.Byte((byte)Numeric); return; }
        if (UaNodeIdDialect.AsyncuaFourByte && Numeric <= 0xFFFF) { w.Byte(EncFour); w.Byte(Namespace); w.UInt16((ushort)Numeric); return; }
        w.Byte(EncNumeric); w.UInt16(Namespace); w.UInt32(Numeric);
    }

    public static NodeId ReadFrom(UaReader r)
    {
        var mask = r.Byte();
        // Only the low five bits select the form; ExpandedNodeId.ReadFrom reads the top three bits
        // (namespace index, server index and namespace URI) itself.
        switch (mask & 0x1F)
        {
            case EncTwo:
                return new NodeId(0, r.Byte(), null, System.Guid.Empty, null);
            case EncFour:
                return new NodeId(r.Byte(), r.UInt16(), null, System.Guid.Empty, null);
            case EncNumeric: { var ns = r.UInt16Checked(); var num = r.UInt32(); return new NodeId(ns, num, null, System.Guid.Empty, null); }
            // A null string on the wire becomes empty text, so the result still counts as a string
            // id in WriteTo and Equals.
            case EncString: { var ns = r.UInt16Checked(); var s = r.String() ?? string.Empty; return new NodeId(ns, 0, s, System.Guid.Empty, null); }
            case EncGuid: { var ns = r.UInt16Checked(); var g = r.Guid(); return new NodeId(ns, 0, null, g, null); }
            case EncOpaque: { var ns = r.UInt16Checked(); var bs = r.ByteString() ?? Array.Empty<byte>(); return new NodeId(ns, 0, null, System.Guid.Empty, bs); }
            default: throw new UaCodecException($"未知 NodeId 编码字节 0x{mask:X2}");
        }
    }
}

/// <summary>
/// ExpandedNodeId：NodeId + 可选命名空间索引 / ServerIndex / NamespaceUri。
/// </summary>
public readonly struct ExpandedNodeId
{
    public NodeId Node { get; }
    public ushort NsIndex { get; }
    /// <summary>
    /// Set from the index flag on decode, so it records whether NsIndex came from an explicit index
    /// on the wire rather than from the NodeId.
    /// </summary>
    public bool NsValid { get; }
    public uint ServerIndex { get; }
    public string? NsUri { get; }

    public ExpandedNodeId(NodeId node, ushort nsIndex, bool nsValid, uint serverIndex = 0, string? nsUri = null)
    {
        Node = node;
        NsIndex = nsIndex;
        NsValid = nsValid;
        ServerIndex = serverIndex;
        NsUri = nsUri;
    }

    /// <summary>编码：NsValid 的数值 NodeId 若 ns 不同则按 NsIndex 重建；其后按需追加 ServerIndex / NamespaceUri。</summary>
    public void WriteTo(UaWriter w)
    {
        // Only plain numeric ids are moved to another namespace. For example, node i=5 in
        // namespace 0 with NsValid and NsIndex 3 is written in Numeric form as namespace 3,
        // identifier 5.
        var node = NsValid && Node.Text is null && Node.Opaque is null && Node.Guid == System.Guid.Empty && Node.Namespace != NsIndex
            ? NodeId.Num(NsIndex, Node.Numeric)
            : Node;
        var nb = new UaWriter();
        node.WriteTo(nb);
        var bytes = nb.ToArray();
        // The server index is appended only when nonzero and the URI only when non-null, in that
        // order after the NodeId bytes; each sets its flag bit in the encoding byte for ReadFrom.
        if (ServerIndex != 0) bytes[0] |= 0x40;
        if (NsUri is not null) bytes[0] |= 0x80;
        w.Bytes(bytes);
        if (ServerIndex != 0) w.UInt32(ServerIndex);
        if (NsUri is not null) w.String(NsUri);
    }

    public static ExpandedNodeId ReadFrom(UaReader r)
    {
        // The first byte is peeked and the cursor stepped back, so NodeId.ReadFrom still reads it
        // as its own encoding byte.
        var peek = r.Byte();
        r.Back(1);
        var hasNsUri = (peek & 0x80) != 0;
        var hasServer = (peek & 0x40) != 0;
        var hasIndex = (peek & 0x20) != 0;

        var node = NodeId.ReadFrom(r);
        ushort nsIdx = node.Namespace;
        // The extra fields follow the NodeId in the order namespace index, server index, URI, and
        // each one is read only when its flag bit is set.
        if (hasIndex) nsIdx = r.UInt16();
        uint serverIdx = hasServer ? r.UInt32() : 0;
        string? nsUri = hasNsUri ? r.String() : null;
        return new ExpandedNodeId(node, nsIdx, hasIndex, serverIdx, nsUri);
    }

    public override string ToString() => Node.ToString();
}

/// <summary>QualifiedName：NamespaceIndex(UInt16) + Name(String)。</summary>
public readonly struct QualifiedName
{
    public ushort NamespaceIndex { get; }
    public string? Name { get; }

    public QualifiedName(ushort ns, string? name)
    {
        NamespaceIndex = ns;
        Name = name;
    }

    /// <summary>
    /// A null name is written with length -1 and reads back as null, which keeps it distinct from
    /// an empty name.
    /// </summary>
    public void WriteTo(UaWriter w)
    {
        w.UInt16(NamespaceIndex);
        w.String(Name);
    }

    public static QualifiedName ReadFrom(UaReader r)
    {
        var ns = r.UInt16();
        var name = r.String();
        return new QualifiedName(ns, name);
    }

    public override string ToString() => $"{NamespaceIndex}:{Name}";
}

/// <summary>LocalizedText：1 字节掩码（0=无，1=Locale，2=Text，3=两者）后跟可选 String。</summary>
public readonly struct LocalizedText
{
    public string? Locale { get; }
    public string? Text { get; }

    public LocalizedText(string? text)
    {
        Locale = null;
        Text = text;
    }

    public LocalizedText(string? locale, string? text)
    {
        Locale = locale;
        Text = text;
    }

    public void WriteTo(UaWriter w)
    {
        // Bit 1 marks a locale and bit 2 a text, and an empty string still sets its bit. Example:
        // text "OK" alone gives 02, then 02 00 00 00 4F 4B.
        byte mask = 0;
        if (Locale is not null) mask |= 1;
        if (Text is not null) mask |= 2;
        w.Byte(mask);
        if (Locale is not null) w.String(Locale);
        if (Text is not null) w.String(Text);
    }

    public static LocalizedText ReadFrom(UaReader r)
    {
        var mask = r.Byte();
        string? locale = (mask & 1) != 0 ? r.String() : null;
        string? text = (mask & 2) != 0 ? r.String() : null;
        return new LocalizedText(locale, text);
    }

    public override string ToString() => Text ?? string.Empty;
}

/// <summary>
/// Variant 编解码。
/// 单字节类型信息：<c>0x80</c>=数组。
/// 仅一维数组（含空数组）；元素类型取首元素，空数组兜底 Double。
/// </summary>
public sealed class UaVariant
{
    /// <summary>
    /// These built-in type codes fill the low seven bits of the encoding byte. Codes with no branch
    /// in TypeIdOf, WriteScalar and ReadScalar, such as ExtensionObject or DataValue, are rejected
    /// with UaCodecException.
    /// </summary>
    public const byte TypeBoolean = 1, TypeSByte = 2, TypeByte = 3, TypeInt16 = 4, TypeUInt16 = 5,
        TypeInt32 = 6, TypeUInt32 = 7, TypeInt64 = 8, TypeUInt64 = 9, TypeFloat = 10, TypeDouble = 11,
        TypeString = 12, TypeDateTime = 13, TypeGuid = 14, TypeByteString = 15, TypeXmlElement = 16,
        TypeNodeId = 17, TypeExpandedNodeId = 18, TypeStatusCode = 19, TypeQualifiedName = 20,
        TypeLocalizedText = 21, TypeExtensionObject = 22, TypeDataValue = 23, TypeVariant = 24,
        TypeDiagnosticInfo = 25;

    public static readonly UaVariant Null = new(null);

    public UaVariant(object? value, bool isArray = false)
    {
        Value = value;
        IsArray = isArray;
    }

    public object? Value { get; }
    public bool IsArray { get; }

    /// <summary>标量 CLR 值→UA 类型码；不支持返回 0。</summary>
    public static byte TypeIdOf(object? v) => v switch
    {
        bool => TypeBoolean,
        sbyte => TypeSByte,
        byte => TypeByte,
        short => TypeInt16,
        ushort => TypeUInt16,
        int => TypeInt32,
        uint => TypeUInt32,
        long => TypeInt64,
        ulong => TypeUInt64,
        float => TypeFloat,
        double => TypeDouble,
        string => TypeString,
        DateTime => TypeDateTime,
        System.Guid => TypeGuid,
        byte[] => TypeByteString,
        NodeId => TypeNodeId,
        UaStatus => TypeStatusCode,
        QualifiedName => TypeQualifiedName,
        LocalizedText => TypeLocalizedText,
        UaNodeIdBox => TypeNodeId,
        UaStatusCodeBox => TypeStatusCode,
        _ => 0,
    };

    public void WriteTo(UaWriter w)
    {
        if (Value is null) { w.Byte(0); return; } // 空 Variant：编码字节 0
        if (!IsArray)
        {
            var tid = TypeIdOf(Value);
            if (tid == 0) throw new UaCodecException($"Variant 不支持的值类型：{Value.GetType().Name}");
            w.Byte(tid);
            WriteScalar(w, tid, Value);
            return;
        }
        var arr = (Array)Value;
        if (arr.Rank != 1) throw new UaCodecException("Variant 一维数组约束（多维=M1 不支持）");
        int count = arr.Length;
        // The element code comes from the first element alone, so every element must have that CLR
        // type for the casts in WriteScalar to succeed. An empty array is labelled Double, which
        // gives encoding byte 0x8B and count 0.
        byte elem = count > 0 ? TypeIdOf(arr.GetValue(0)) : TypeDouble;
        if (elem == 0) throw new UaCodecException("Variant 数组元素类型不支持。");
        w.Byte((byte)(elem | 0x80));
        w.Int32(count);
        for (int i = 0; i < count; i++) WriteScalar(w, elem, arr.GetValue(i)!);
    }

    public static UaVariant ReadFrom(UaReader r)
    {
        var encoding = r.Byte();
        if (encoding == 0) return Null;
        var isArray = (encoding & 0x80) != 0;
        var elemId = (byte)(encoding & 0x7F);
        // Scalars go straight to ReadScalar, which throws UaCodecException for any code it does
        // not handle.
        if (!isArray) return new UaVariant(ReadScalar(r, elemId));
        int count = r.Int32();
        if (count < 0) return new UaVariant(null, isArray: true); // Int32 -1 = null 数组
        // 每个元素至少占 1 字节：元素数不可能超过剩余字节数。
        if (count > r.Remaining) throw new UaCodecException($"Variant 数组长度越界（声明 {count}，余 {r.Remaining}）");
        // Example: a declared count of 1000 with 10 bytes left is rejected before ArrayFor
        // allocates, so a bogus length cannot force a large allocation.
        var arr = ArrayFor(elemId, count);
        for (int i = 0; i < count; i++) arr.SetValue(ReadScalar(r, elemId), i);
        return new UaVariant(arr, true);
    }

    /// <summary>
    /// Allocates a typed CLR array for each element code, so a decoded Int32 array is an int[] and
    /// can be cast directly.
    /// </summary>
    static Array ArrayFor(byte elem, int count) => elem switch
    {
        TypeBoolean => new bool[count],
        TypeSByte => new sbyte[count],
        TypeByte => new byte[count],
        TypeInt16 => new short[count],
        TypeUInt16 => new ushort[count],
        TypeInt32 => new int[count],
        TypeUInt32 => new uint[count],
        TypeInt64 => new long[count],
        TypeUInt64 => new ulong[count],
        TypeFloat => new float[count],
        TypeDouble => new double[count],
        TypeString => new string[count],
        TypeDateTime => new DateTime[count],
        TypeGuid => new System.Guid[count],
        TypeByteString => new byte[count][],
        TypeNodeId => new NodeId[count],
        TypeStatusCode => new UaStatus[count],
        TypeQualifiedName => new QualifiedName[count],
        TypeLocalizedText => new LocalizedText[count],
        _ => throw new UaCodecException($"Variant 未知元素类型码 {elem}"),
    };

    static void WriteScalar(UaWriter w, byte id, object v)
    {
        switch (id)
        {
            case TypeBoolean: w.Byte((bool)v ? (byte)1 : (byte)0); break;
            // Signed bytes and shorts are reinterpreted bit for bit: sbyte -1 is written as FF and
            // read back as -1 by the unchecked cast in ReadScalar.
            case TypeSByte: w.Byte((byte)(sbyte)v); break;
            case TypeByte: w.Byte((byte)v); break;
            case TypeInt16: w.UInt16(unchecked((ushort)(short)v)); break;
            case TypeUInt16: w.UInt16((ushort)v); break;
            case TypeInt32: w.Int32((int)v); break;
            case TypeUInt32: w.UInt32((uint)v); break;
            case TypeInt64: w.Int64((long)v); break;
            case TypeUInt64: w.UInt64((ulong)v); break;
            case TypeFloat: w.Float((float)v); break;
            case TypeDouble: w.Double((double)v); break;
            case TypeString: w.String((string?)v); break;
            case TypeDateTime: w.DateTime((DateTime)v); break;
            case TypeGuid: w.Guid((System.Guid)v); break;
            case TypeByteString: w.ByteString((byte[]?)v); break;
            case TypeNodeId: (v is UaNodeIdBox nodeBox ? nodeBox.Value : (NodeId)v).WriteTo(w); break;
            // A status is written as its raw 32-bit Code, and ReadScalar rebuilds it with new
            // UaStatus(uint).
            case TypeStatusCode: w.UInt32((v is UaStatusCodeBox statusBox ? statusBox.Value : (UaStatus)v).Code); break;
            case TypeQualifiedName: ((QualifiedName)v).WriteTo(w); break;
            case TypeLocalizedText: ((LocalizedText)v).WriteTo(w); break;
            default: throw new UaCodecException($"Variant 未知标量类型码 {id}");
        }
    }

    static object? ReadScalar(UaReader r, byte id) => id switch
    {
        TypeBoolean => r.Byte() != 0,
        TypeSByte => unchecked((sbyte)r.Byte()),
        TypeByte => r.Byte(),
        TypeInt16 => unchecked((short)r.UInt16()),
        TypeUInt16 => r.UInt16(),
        TypeInt32 => r.Int32(),
        TypeUInt32 => r.UInt32(),
        TypeInt64 => r.Int64(),
        TypeUInt64 => r.UInt64(),
        TypeFloat => r.Float(),
        TypeDouble => r.Double(),
        TypeString => r.String(),
        TypeDateTime => r.DateTime(),
        TypeGuid => r.Guid(),
        TypeByteString => r.ByteString(),
        TypeNodeId => NodeId.ReadFrom(r),
        TypeStatusCode => new UaStatus(r.UInt32()),
        TypeQualifiedName => QualifiedName.ReadFrom(r),
        TypeLocalizedText => LocalizedText.ReadFrom(r),
        _ => throw new UaCodecException($"Variant 未知标量类型码（读）{id}"),
    };
}

/// <summary>可变 NodeId 装箱（Variant 中按 NodeId 编码）。</summary>
public sealed class UaNodeIdBox
{
    /// <summary>
    /// Unlike NodeId's read-only properties, this field can be reassigned after the box is placed
    /// in a Variant, and WriteScalar encodes whatever it holds at write time.
    /// </summary>
    public NodeId Value;

    public UaNodeIdBox(NodeId v) => Value = v;
}

/// <summary>可变 StatusCode 装箱（Variant 中按 StatusCode 编码）。</summary>
public sealed class UaStatusCodeBox
{
    public UaStatus Value;

    public UaStatusCodeBox(UaStatus v) => Value = v;
}

/// <summary>DataValue：Value + StatusCode + SourceTimestamp + ServerTimestamp；掩码位定 <c>0x01/0x02/0x04/0x08</c>。</summary>
public readonly struct UaDataValue
{
    public UaVariant Value { get; }
    public UaStatus Status { get; }
    public System.DateTime? SourceTimestamp { get; }
    public System.DateTime? ServerTimestamp { get; }

    public UaDataValue(UaVariant value, UaStatus status, System.DateTime? sourceTs = null, System.DateTime? serverTs = null)
    {
        Value = value;
        Status = status;
        SourceTimestamp = sourceTs;
        ServerTimestamp = serverTs;
    }

    /// <summary>
    /// Carries only a status: the Variant is null, so WriteTo leaves the value bit clear.
    /// </summary>
    public static UaDataValue Bad(UaStatus status) => new(UaVariant.Null, status);

    public void WriteTo(UaWriter w)
    {
        byte mask = 0;
        // The value bit depends on the Variant's Value rather than on the Variant reference, so
        // UaVariant.Null is omitted from the wire.
        var hasValue = Value.Value is not null;
        if (hasValue) mask |= 0x01;
        // A zero status code is left out, and on read an absent status becomes UaStatus.Good.
        if (Status.Code != 0) mask |= 0x02;
        if (SourceTimestamp.HasValue) mask |= 0x04;
        if (ServerTimestamp.HasValue) mask |= 0x08;
        // Example: a value with status code 0 and only a source timestamp gives mask 0x05,
        // followed by the Variant and then the 8 tick bytes.
        w.Byte(mask);
        if (hasValue) Value.WriteTo(w);
        if ((mask & 0x02) != 0) w.UInt32(Status.Code);
        if ((mask & 0x04) != 0) w.DateTime(SourceTimestamp!.Value);
        if ((mask & 0x08) != 0) w.DateTime(ServerTimestamp!.Value);
    }

    public static UaDataValue ReadFrom(UaReader r)
    {
        var mask = r.Byte();
        var value = (mask & 0x01) != 0 ? UaVariant.ReadFrom(r) : UaVariant.Null;
        var status = (mask & 0x02) != 0 ? new UaStatus(r.UInt32()) : UaStatus.Good;
        var sourceTs = (mask & 0x04) != 0 ? r.DateTime() : (System.DateTime?)null;
        var serverTs = (mask & 0x08) != 0 ? r.DateTime() : (System.DateTime?)null;
        return new UaDataValue(value, status, sourceTs, serverTs);
    }
}

/// <summary>ExtensionObject：<c>TypeId（NodeId）</c> + 编码掩码（0/1/2）+ 可选编码体。</summary>
public readonly struct UaExtensionObject
{
    public NodeId TypeId { get; }
    public byte[]? Encoded { get; }

    public UaExtensionObject(NodeId typeId, byte[]? body)
    {
        TypeId = typeId;
        Encoded = body;
    }

    /// <summary>
    /// Has NodeId.Null as its type id and no body, and encodes as three zero bytes.
    /// </summary>
    public static readonly UaExtensionObject Null = new(NodeId.Null, null);

    public void WriteTo(UaWriter w)
    {
        TypeId.WriteTo(w);
        // A null body writes mask 0 after the TypeId, and any body is written with mask 1 as a
        // length-prefixed byte string.
        if (Encoded is null) { w.Byte(0); return; }
        w.Byte(1);
        w.ByteString(Encoded);
    }

    public static UaExtensionObject ReadFrom(UaReader r)
    {
        var typeId = NodeId.ReadFrom(r);
        var mask = r.Byte();
        // Masks 1 and 2 are both read as a length-prefixed byte string, so a mask-2 body is kept
        // as raw bytes; any other mask throws.
        byte[]? body = mask switch
        {
            0 => null,
            1 => r.ByteString(),
            2 => r.ByteString(),
            _ => throw new UaCodecException($"未知 ExtensionObject 掩码 {mask}"),
        };
        return new UaExtensionObject(typeId, body);
    }
}

/// <summary>NodeId 编码方言开关（全局）。</summary>
public static class UaNodeIdDialect
{
    /// <summary>
    /// Volatile, so a value set on one thread is seen by reads on other threads without a lock.
    /// </summary>
    public static volatile bool AsyncuaFourByte;
}
