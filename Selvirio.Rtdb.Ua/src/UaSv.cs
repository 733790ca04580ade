/*
 * Holds the fixed numeric identifiers and URI strings that the client writes into, and matches
 * against, OPC UA binary messages: service request and response type ids, encoding ids for
 * extension objects, security and transport URIs, and attribute ids. Every member is a
 * compile-time constant, so its value is copied into each calling assembly at build time, and
 * changing a value here requires those callers to be rebuilt.
 */
using System;
namespace Selvirio.Rtdb.Ua;
/// <summary>OPC UA service request/response NodeIds
/// and other wire-level constants.</summary>
public static class UaSv
{
    /// <summary>
    /// In every pair below, the response id is the request id plus 3, for example 422 and 425.
    /// </summary>
    public const uint FindServersReq = 422, FindServersResp = 425;
    public const uint GetEndpointsReq = 428, GetEndpointsResp = 431;
    public const uint OpenSecureChannelReq = 446, OpenSecureChannelResp = 449;
    public const uint CloseSecureChannelReq = 452, CloseSecureChannelResp = 455;
    public const uint CreateSessionReq = 461, CreateSessionResp = 464;
    public const uint ActivateSessionReq = 467, ActivateSessionResp = 470;
    public const uint CloseSessionReq = 473, CloseSessionResp = 476;
    public const uint BrowseReq = 527, BrowseResp = 530;
    public const uint BrowseNextReq = 533, BrowseNextResp = 536;
    public const uint RegisterNodesReq = 560, RegisterNodesResp = 563;
    /// <summary>
    /// Pairs are not sorted by number: this pair is lower than the one above it, and
    /// CreateMonitoredItems at 751 follows ids in the 790s.
    /// </summary>
    public const uint TranslateBrowsePathsReq = 554, TranslateBrowsePathsResp = 557;
    public const uint ReadReq = 631, ReadResp = 634;
    public const uint WriteReq = 673, WriteResp = 676;
    public const uint CreateSubscriptionReq = 787, CreateSubscriptionResp = 790;
    public const uint ModifySubscriptionReq = 793, ModifySubscriptionResp = 796;
    public const uint SetPublishingModeReq = 799, SetPublishingModeResp = 802;
    public const uint CreateMonitoredItemsReq = 751, CreateMonitoredItemsResp = 754;
    public const uint ModifyMonitoredItemsReq = 763, ModifyMonitoredItemsResp = 766;
    public const uint DeleteMonitoredItemsReq = 781, DeleteMonitoredItemsResp = 784;
    public const uint PublishReq = 826, PublishResp = 829;
    public const uint RepublishReq = 832, RepublishResp = 835;
    public const uint TransferSubscriptionsReq = 841, TransferSubscriptionsResp = 844;
    public const uint DeleteSubscriptionsReq = 847, DeleteSubscriptionsResp = 850;
    public const uint SendKeepAliveReq = 929, SendKeepAliveResp = 932;
    public const uint HistoryReadReq = 664, HistoryReadResp = 667;
    public const uint HistoryUpdateReq = 700, HistoryUpdateResp = 703;
    // Binary-encoding NodeIds
    public const uint UpdateDataDetailsEnc = 682;
    /// <summary>
    /// A server may answer any request with a fault carrying this encoding instead of the expected
    /// response id.
    /// </summary>
    public const uint ServiceFaultEnc = 397;
    /// <summary>
    /// These three ids tag which kind of user identity token is sent when a session is activated.
    /// </summary>
    public const uint AnonymousTokenEnc = 321, UserNameTokenEnc = 324, X509TokenEnc = 327;
    public const uint ReadRawModifiedDetailsEnc = 649, HistoryDataEnc = 658;

    public const string TypeNs = "http://opcfoundation.org/UA/";
    public const string PolicyNoneUri = "http://opcfoundation.org/UA/SecurityPolicy#None";
    public const string RsaSha256Alg = "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256";
    public const string TransportBinary = "http://opcfoundation.org/UA-Profile/Transport/uatcp-uasc-uabinary";

    // Attribute IDs
    public const uint AttrNodeId = 1, AttrNodeClass = 2, AttrBrowseName = 3, AttrDisplayName = 4;
    public const uint AttrDescription = 5, AttrWriteMask = 6, AttrUserWriteMask = 7;
    public const uint AttrEventNotifier = 12, AttrValue = 13, AttrDataType = 14, AttrValueRank = 15;
    public const uint AttrAccessLevel = 17, AttrUserAccessLevel = 18;
}
