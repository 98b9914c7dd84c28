/*
 * Data shapes passed between the launcher, the render process and pipe clients, plus RoomInfo,
 * which reads the user id from the parsed launch arguments.
 */
using System;
using KDKTCourseLiving.Utils;

namespace KDKTCourseLiving.Model
{
    public enum BrowserOperation { None, CreatePage }

    /// <summary>
    /// A line with no BrowserOperation field deserialises with the enum default None.
    /// </summary>
    public class BrowserOperationInfo
    {
        public BrowserOperation BrowserOperation { get; set; }
        public NativeMethodInfo NativeMethodInfo { get; set; }
    }

    public class NativeMethodInfo
    {
        public string MethodName { get; set; }
        public object[] Arguments { get; set; }
    }

    public class JavascriptInfo
    {
        public string MethodName { get; set; }
        public object[] Arguments { get; set; }
    }

    public class BrowserControlInfo
    {
        public IntPtr ParentHandle { get; set; }
        public int Height { get; set; }
        public int Width { get; set; }
        public string Name { get; set; }
        public string Url { get; set; }
    }

    public class PipeMessage
    {
        public string Action { get; set; }
    }

    /// <summary>
    /// Mirrors the Win32 COPYDATASTRUCT carried by a WM_COPYDATA message, with lpData marshalled as
    /// a string pointer.
    /// </summary>
    public struct COPYDATASTRUCT
    {
        public IntPtr dwData;
        public int cbData;
        public string lpData;
    }

    public static class RoomInfo
    {
        /// <summary>
        /// Null when the launch address had no userId, for example when it carried no query string
        /// at all.
        /// </summary>
        public static string UserId => Argument.Args.TryGetValue("userId", out var userId) ? userId : null;
    }
}
