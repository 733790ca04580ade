/*
 * One publish cycle's data changes, each tagged with its item's server id and client handle.
 */
namespace Selvirio.Rtdb.Ua;

internal sealed record UaNotificationBatch(List<(uint ClientHandle, uint ServerId, UaDataValue Value)> Changes);
