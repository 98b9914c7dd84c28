/*
 * Runs an action while holding a named system-wide mutex, so code in separate processes using the
 * same key runs one at a time.
 */
using System;
using System.Threading;

namespace KDKTCourseLiving.Utils
{
    public static class MutexLock
    {
        public static void MutexExec(string key, Action action)
        {
            using (var mutex = new Mutex(false, key))
            {
                mutex.WaitOne();
                try
                {
                    action();
                }
                finally
                {
                    // The finally block releases the mutex even when the action throws, before
                    // using disposes the handle.
                    mutex.ReleaseMutex();
                }
            }
        }

        public static string GetFilePathMutexKey(string path)
        {
            // Backslashes are replaced because a backslash in a mutex name is read as a namespace
            // separator.
            return path.Replace('\\', '_');
        }
    }
}
