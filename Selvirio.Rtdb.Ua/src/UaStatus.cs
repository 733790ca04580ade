/*
 * Wraps a 32-bit status code and classifies it by its top bits, with named codes for the services
 * to return. Equality, the operators, hashing and ToString depend only on Code, so a named
 * constant and a code read off the wire compare equal whenever the numbers match.
 */
namespace Selvirio.Rtdb.Ua;

/// <summary>
/// UA 4 字节状态码。最高 2 位：<c>00</c> Good，<c>01</c> Uncertain，<c>10</c> Bad。
/// 这里只列常用的——其余的代码走裸 uint 即可。
/// </summary>
public readonly struct UaStatus : IEquatable<UaStatus>
{
    /// <summary>
    /// Any uint is accepted as is; no bits are checked or cleared.
    /// </summary>
    public UaStatus(uint code) => Code = code;
    /// <summary>
    /// default(UaStatus) has Code 0 and therefore equals Good.
    /// </summary>
    public uint Code { get; }

    /// <summary>
    /// IsGood needs both top bits clear, but IsBad tests only the top bit, so an Uncertain code
    /// such as 0x40000000 is neither good nor bad.
    /// </summary>
    public bool IsGood => (Code & 0xC0000000u) == 0;
    public bool IsBad => (Code & 0x80000000u) != 0;

    public bool Equals(UaStatus other) => Code == other.Code;
    public static bool operator ==(UaStatus a, UaStatus b) => a.Code == b.Code;
    public static bool operator !=(UaStatus a, UaStatus b) => a.Code != b.Code;
    public override bool Equals(object obj) => obj is UaStatus o && Equals(o);
    /// <summary>
    /// The hash is the code cast to int, so codes with the top bit set give negative hashes, which
    /// is harmless for hashing.
    /// </summary>
    public override int GetHashCode() => (int)Code;
    /// <summary>
    /// Always eight hex digits, e.g. Good prints 0x00000000.
    /// </summary>
    public override string ToString() => "0x" + Code.ToString("X8");

    // 成功与"小问题"
    public static readonly UaStatus Good = new(0);
    /// <summary>
    /// Top two bits are 00, so this code reports IsGood true.
    /// </summary>
    public static readonly UaStatus GoodSubscriptionTransferred = new(0x002D0000);

    // Bad 与 Serv 系
    public static readonly UaStatus BadInternalError = new(0x80020000);
    /// <summary>
    /// Every Bad constant has the top bit set, so IsBad is true for each, and its low 16 bits are
    /// zero.
    /// </summary>
    public static readonly UaStatus BadCommunicationError = new(0x80050000);
    public static readonly UaStatus BadEncodingLimitsExceeded = new(0x80080000);
    public static readonly UaStatus BadServiceUnsupported = new(0x800B0000);
    public static readonly UaStatus BadCertificateInvalid = new(0x80120000);
    public static readonly UaStatus BadUserAccessDenied = new(0x801F0000);
    public static readonly UaStatus BadSecurityModeRejected = new(0x80540000);
    public static readonly UaStatus BadSecurityPolicyRejected = new(0x80550000);
    public static readonly UaStatus BadNonceInsufficient = new(0x801A0000);

    public static readonly UaStatus BadSecurityTokenInvalid = new(0x80190000);
    public static readonly UaStatus BadIdentityTokenInvalid = new(0x80200000);
    public static readonly UaStatus BadIdentityTokenRejected = new(0x80210000);
    public static readonly UaStatus BadSecureChannelIdInvalid = new(0x80220000);
    public static readonly UaStatus BadSessionIdInvalid = new(0x80250000);
    public static readonly UaStatus BadSessionClosed = new(0x80260000);
    public static readonly UaStatus BadSessionNotActivated = new(0x80270000);
    public static readonly UaStatus BadSubscriptionIdInvalid = new(0x80280000);
    public static readonly UaStatus BadTimestampsToReturnInvalid = new(0x802B0000);
    public static readonly UaStatus BadNoCommunication = new(0x80310000);

    public static readonly UaStatus BadNodeIdInvalid = new(0x80330000);
    public static readonly UaStatus BadNodeIdUnknown = new(0x80340000);
    public static readonly UaStatus BadCertificateTimeInvalid = new(0x80140000);
    public static readonly UaStatus BadSecurityChecksFailed = new(0x80130000);
    public static readonly UaStatus BadHistoryOperationUnsupported = new(0x80720000);
    public static readonly UaStatus BadHistoryOperationInvalid = new(0x80710000);
    public static readonly UaStatus BadContinuationPointInvalid = new(0x804A0000);
    public static readonly UaStatus BadAttributeIdInvalid = new(0x80350000);
    public static readonly UaStatus BadNotWritable = new(0x803B0000);
    public static readonly UaStatus BadNotSupported = new(0x803D0000);
    public static readonly UaStatus BadFilterNotAllowed = new(0x80450000);
    public static readonly UaStatus BadTooManySessions = new(0x80560000);
    public static readonly UaStatus BadTooManyMonitoredItems = new(0x80DB0000);
    public static readonly UaStatus BadNodeIdRejected = new(0x805D0000);
    public static readonly UaStatus BadBrowseNameInvalid = new(0x80600000);
    public static readonly UaStatus BadMaxAgeInvalid = new(0x80700000);
    public static readonly UaStatus BadSecureChannelClosed = new(0x80860000);
    public static readonly UaStatus BadNothingToDo = new(0x806F0000);
}
