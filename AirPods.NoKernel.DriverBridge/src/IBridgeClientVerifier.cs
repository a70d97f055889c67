/*
 * Contract that inspects a connected named-pipe server stream and returns a verdict on its client.
 */
using System.IO.Pipes;

namespace AirPods.NoKernel.DriverBridge;

public interface IBridgeClientVerifier
{
    BridgeClientVerdict Verify(NamedPipeServerStream connection);
}
