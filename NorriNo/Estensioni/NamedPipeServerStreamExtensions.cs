/*
 * Finds the process id of the client at the other end of a server pipe stream. On Windows it asks
 * kernel32 for the pipe client's process id. Elsewhere .NET runs named pipes over Unix domain
 * sockets, so it reads the socket's peer credentials with getsockopt and SO_PEERCRED. Either
 * failure throws InvalidOperationException instead of returning a placeholder pid.
 */
using System.IO.Pipes;
using System.Runtime.InteropServices;

namespace NorriNo.Estensioni
{
    public static class NamedPipeServerStreamExtensions
    {
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetNamedPipeClientProcessId(IntPtr pipe, out uint clientProcessId);

        /// <summary>
        /// Field order and sizes follow the Linux ucred struct (pid, uid, gid), so sequential
        /// layout lets getsockopt fill it in place.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct UCred { public int pid; public uint uid; public uint gid; }

        [DllImport("libc", SetLastError = true)]
        private static extern int getsockopt(int sockfd, int level, int optname, out UCred optval, ref int optlen);

        private const int SOL_SOCKET = 1;
        private const int SO_PEERCRED = 17;

        /// <summary>
        /// Pid del processo client collegato alla pipe (su Linux dalle credenziali del socket).
        /// </summary>
        public static int GetClientPid(this NamedPipeServerStream pPipe)
        {
            var handle = pPipe.SafePipeHandle.DangerousGetHandle();
            if (OperatingSystem.IsWindows())
                return GetNamedPipeClientProcessId(handle, out uint pid) ? (int)pid : throw new InvalidOperationException("Pid del client non disponibile");

            // optlen is in/out: the struct size tells the kernel how much room optval has.
            int lunghezza = Marshal.SizeOf<UCred>();
            if (getsockopt((int)handle, SOL_SOCKET, SO_PEERCRED, out UCred credenziali, ref lunghezza) != 0)
                throw new InvalidOperationException($"Pid del client non disponibile (errno {Marshal.GetLastPInvokeError()})");
            return credenziali.pid;
        }
    }
}
