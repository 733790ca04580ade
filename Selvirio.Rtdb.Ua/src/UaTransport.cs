/*
 * Carries one decoded message out of UaChannel.Receive, and reads the negotiation fields of a HEL
 * from its body.
 */
using System.Buffers.Binary;
using System.Net.Sockets;

namespace Selvirio.Rtdb.Ua;

/// <summary>解码后的一条 UA 消息（含拼接好的服务体）</summary>
public sealed class UaReceived
{
    public UaMsgType Type { get; init; }
    public uint ChannelId { get; init; }
    public uint TokenId { get; init; }
    public string PolicyUri { get; init; }
    public uint RequestId { get; init; }
    public uint SequenceNumber { get; init; }
    public byte[] SenderCertificate { get; init; }
    public byte[] Body { get; init; } = Array.Empty<byte>();
    /// <summary>
    /// Set only for ERR messages; the other fields then keep their defaults.
    /// </summary>
    public uint ErrorCode { get; init; }
    public string ErrorReason { get; init; }
}

/// <summary>Hello 消息里的协商参数</summary>
public static class UaHello
{
    public static (uint protoVer, uint recvBuf, uint sendBuf, uint maxMsg, uint maxChunk, string endpoint) Parse(UaReceived hello)
    {
        // Reads in the order SendHello writes; a null endpoint string comes back as empty.
        var r = new UaReader(hello.Body);
        return (r.UInt32(), r.UInt32(), r.UInt32(), r.UInt32(), r.UInt32(), r.String() ?? string.Empty);
    }
}
