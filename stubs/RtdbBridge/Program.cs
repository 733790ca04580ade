/*
 * Stands in for the RTDB HTTP bridge server that the host's RtdbHttpSource (Selvirio.Rtdb.Ua.Host) calls at
 * UaHost.RtdbBaseAddress; the real server is not part of this project. It serves only the routes
 * RtdbHttpSource uses and does the work through the project's own RtdbDatabase (Selvirio.Rtdb.Core), opened from
 * an RtdbConfig whose data folder the RtdbBridge:DataRoot setting names. Settings come from the
 * command line or the environment (RtdbBridge__Port, RtdbBridge__DataRoot, RtdbBridge__Key).
 */
using Selvirio.Stubs.RtdbBridge;

var app = RtdbBridgeServer.Build(args);
app.Run();
