/*
 * Fixed codes for the secure-channel message modes and the transport message kinds; each kind's
 * value holds its three ASCII letters and a space.
 */
namespace Selvirio.Rtdb.Ua;

/// <summary>安全通道消息模式。</summary>
public enum UaMessageMode : uint
{
    Invalid = 0,
    None = 1,
    Sign = 2,
    SignAndEncrypt = 3,
}

/// <summary>传输层消息类型（三字母标识 + 空格，按大端读出的 UInt32）。</summary>
public enum UaMsgType : uint
{
    Hello = 0x48454C20, // "HEL "
    Ack = 0x41434B20, // "ACK "
    Error = 0x45525220, // "ERR "
    Open = 0x4F504E20, // "OPN "
    Close = 0x434C4F20, // "CLO "
    Msg = 0x4D534720, // "MSG "
}
