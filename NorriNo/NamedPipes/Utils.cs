/*
 * Gives the current process id and an enum naming one client kind.
 */
namespace DalriNixLauncher.NamedPipes
{
    public static class Utils
    {
        public enum TipoSoftwareClient
        {
            Gestionale
        }

        public static int GetProcessId() => Environment.ProcessId;
    }
}
