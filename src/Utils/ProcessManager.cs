using System.Diagnostics;
using System.IO;

namespace KDKTCourseLiving.Utils
{
    /// <summary>
    /// Starts executables from the application folder and kills processes by name. The two static
    /// fields hold the live-room client processes for other code.
    /// </summary>
    public static class ProcessManager
    {
        public static Process TeacherLiveRoomProcess;
        public static Process AssistantLiveRoomProcess;

        public static Process LaunchProcess(string exeName, string arguments)
        {
            // EnableRaisingEvents makes Exited fire for any handler a caller attaches.
            var process = new Process { StartInfo = new ProcessStartInfo(Path.Combine(EnvironmentHelper.GetRootDir(), exeName), arguments), EnableRaisingEvents = true };
            process.Start();
            return process;
        }

        public static void StartProcess(string exeName, string arguments)
        {
            LaunchProcess(exeName, arguments);
        }

        public static void KillProcess(string processName)
        {
            // Matches the name without ".exe" and kills every instance with that name, including
            // ones this program didn't start.
            foreach (var process in Process.GetProcessesByName(processName))
                process.Kill();
        }
    }
}
