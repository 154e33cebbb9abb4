// Stand-in for the H.Pipes.AccessControl package (not served by the registry): the ACL is applied where
// the pipe instances are created (Windows only).
using System.IO.Pipes;

namespace H.Pipes.AccessControl;

public static class PipeServerExtensions
{
    public static void SetPipeSecurity<T>(this PipeServer<T> server, PipeSecurity pipeSecurity)
        => server.PipeSecurity = pipeSecurity;
}
