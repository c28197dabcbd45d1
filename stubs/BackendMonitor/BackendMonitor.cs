// Stand-in for the suite's BackendMonitor.exe, which is not part of this project. The installer
// starts it with /install or /uninstall; this stand-in registers no service and only appends the
// switch it was started with to BackendMonitor.log beside its own exe.
using System;
using System.IO;

namespace BackendMonitor
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            var logPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BackendMonitor.log");
            File.AppendAllText(logPath, string.Join(" ", args) + Environment.NewLine);
        }
    }
}
