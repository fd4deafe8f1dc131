// Stand-in for the shim service's remote engine (ShimLibrary), which cannot be had here.
// RemoteConnector only registers this type for activation over IPC; it has no members.
namespace ShimLibrary
{
    using System;

    /// <summary>
    /// The Exchange database engine that the shim service hosts.
    /// </summary>
    public class Remote_EdbEngine : MarshalByRefObject
    {
    }
}
