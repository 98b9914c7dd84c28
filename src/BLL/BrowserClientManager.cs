/*
 * Starts the render executable from the "render" folder and talks to it over its redirected
 * standard streams. Start must run first, because browserProcess and browserInput stay null until
 * then. Every later call goes through Send, which wraps the command name and its data as Command
 * and Data. Output lines are reported asynchronously off the calling thread, so the onMessage
 * callback has to move work onto the UI thread itself.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using KDKTCourseLiving.Model;
using KDKTCourseLiving.Utils;

namespace KDKTCourseLiving.BLL
{
    //渲染进程：每条命令是写入其标准输入的一行JSON，其输出的每一行是一个BrowserOperationInfo
    public static class BrowserClientManager
    {
        private static Process browserProcess;
        private static StreamWriter browserInput;

        public static void Start(Action<string> onMessage)
        {
            browserProcess = new Process
            {
                StartInfo = new ProcessStartInfo(Path.Combine(EnvironmentHelper.GetRootDir(), "render", "智学网校渲染进程.exe"))
                {
                    // Redirecting standard streams requires UseShellExecute to be false;
                    // Process.Start refuses redirection otherwise.
                    UseShellExecute = false,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    StandardOutputEncoding = Encoding.UTF8
                }
            };
            browserProcess.OutputDataReceived += (s, e) =>
            {
                // A null Data marks the end of the output stream when the process closes it, so it
                // is not passed on as a message.
                if (e.Data != null)
                    onMessage(e.Data);
            };
            browserProcess.Start();
            // UTF8Encoding(false) keeps a byte-order mark from being written ahead of the first
            // command. AutoFlush pushes each line out at once instead of leaving it buffered.
            browserInput = new StreamWriter(browserProcess.StandardInput.BaseStream, new UTF8Encoding(false)) { AutoFlush = true };
            // Asynchronous line reading can only begin after Start, once StandardOutput exists.
            browserProcess.BeginOutputReadLine();
        }

        public static void CreateBrowserWindow(BrowserControlInfo browserControlInfo)
        {
            Send("CreateBrowserWindow", browserControlInfo);
        }

        public static void ExecJavascript(string windowName, JavascriptInfo javascriptInfo)
        {
            // Only the method name and arguments are taken from JavascriptInfo and flattened
            // beside windowName, giving Data properties windowName, MethodName and Arguments.
            Send("ExecJavascript", new { windowName, javascriptInfo.MethodName, javascriptInfo.Arguments });
        }

        public static void ShowBrowser(string windowName, bool isShow, bool isActive)
        {
            Send("ShowBrowser", new { windowName, isShow, isActive });
        }

        public static void KillProcess()
        {
            browserProcess.Kill();
        }

        private static void Send(string command, object data)
        {
            browserInput.WriteLine(JsonConverter.Serialize(new { Command = command, Data = data }, null));
        }
    }
}
