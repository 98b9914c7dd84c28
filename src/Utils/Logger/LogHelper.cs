/*
 * Appends each entry to a per-day file logs/yyyyMMdd.log under the application folder. Each line
 * is prefixed with a millisecond timestamp, the level, and the context last set by
 * UpdateGlobalInfo.
 */
using System;
using System.IO;

namespace KDKTCourseLiving.Utils.Logger
{
    public static class LogHelper
    {
        private static readonly object LogLock = new object();
        private static string globalInfo = "";

        public static void UpdateGlobalInfo(string userId, long roomId, string env)
        {
            // For example, ("1", 0, "dev") gives "userId:1 roomId:0 env:dev", which appears in
            // every later line until the next call.
            globalInfo = $"userId:{userId} roomId:{roomId} env:{env}";
        }

        public static void Info(string msg) => Write("INFO", msg);
        public static void Warn(string msg) => Write("WARN", msg);
        public static void Error(string msg) => Write("ERROR", msg);

        private static void Write(string level, string msg)
        {
            var dir = Path.Combine(EnvironmentHelper.GetRootDir(), "logs");
            // The time is read once, so the file name and the line's timestamp always come from
            // the same moment.
            var now = DateTime.Now;
            // Serialises appends from threads in this process so lines don't interleave.
            lock (LogLock)
            {
                Directory.CreateDirectory(dir);
                File.AppendAllText(Path.Combine(dir, now.ToString("yyyyMMdd") + ".log"), $"{now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {globalInfo} {msg}{Environment.NewLine}");
            }
        }
    }
}
