/*
 * Runs as a hidden, always-on-top launcher window that connects an embedded browser page with
 * separately launched live-room client processes. Browser pages send JSON commands through
 * WM_COPYDATA; DefWndProc hands the text to OnCopyData, which either creates the course-list page
 * or calls a public method of this class by name through reflection. A named-pipe server receives
 * messages from the live client, handles them one at a time under a mutex, and marshals UI work
 * onto the window thread. Static Const fields carry the teacher id and token from jsInitRoomInfo
 * to later calls such as DetectDevice and UploadLog.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Data;
using System.Text;
using System.Web;
using System.Windows.Forms;
using System.Media;
using System.Threading;
using Microsoft.Win32;
using System.Diagnostics;
using System.Linq;
using KDKTCourseLiving.Model;
using KDKTCourseLiving.Utils;
using KDKTCourseLiving.Utils.Logger;
using System.Reflection;
using Sentry;
using KDKTCourseLiving.BLL;

namespace ZxLauncher
{
    public class MainWindow : Form
    {
        /// <summary>
        /// Set to true by KeepClientAlive pipe messages and reset to false by each heartbeat tick,
        /// so it records whether a keep-alive arrived since the previous tick.
        /// </summary>
        public bool IsClientAlive = false;
        private System.ComponentModel.IContainer components = null;
        /// <summary>
        /// The pipe server starts before InitializeComponent, so client messages can be received
        /// while the form is still being set up; the window starts minimized and is hidden straight
        /// away.
        /// </summary>
        public MainWindow(string name)
        {
            WindowState = FormWindowState.Minimized;
            Text = name;
            InitPipeServer();
            InitializeComponent();
            this.Hide();
        }

        private void MainWindow_Shown(object sender, EventArgs e)
        {
            this.Hide();

        }

        private void MainWindow_Load(object sender, EventArgs e)
        {
            this.Hide();
        }

        /// <summary>
        /// Creates a zero-size browser window parented to this form's handle, loading the local
        /// login page with isProduction=1 or 0; the splash screen is closed only after the creation
        /// request has been made.
        /// </summary>
        private void CreateLauncherH5Page()
        {
            BrowserClientManager.CreateBrowserWindow(new BrowserControlInfo()
            {
                ParentHandle=this.Handle,
                Height=0,
                Width=0,
                Name="智学网校-课程列表",
                Url=$"{EnvironmentHelper.GetRootDir()}render\\H5Resources\\login\\index.html?isProduction={(Const.IsProduction?1:0)}"
            });
            SplashScreen.Close();
        }

        #region Win32消息传递
        /// <summary>
        /// Only WM_COPYDATA is intercepted: its lParam is marshalled into COPYDATASTRUCT and lpData
        /// is treated as the JSON text. Every other message must reach base.DefWndProc, or default
        /// window processing would stop.
        /// </summary>
        protected override void DefWndProc(ref Message m)
        {
            if (m.Msg == NativeConst.WM_COPYDATA)
            {
                COPYDATASTRUCT copyData = (COPYDATASTRUCT)m.GetLParam(typeof(COPYDATASTRUCT));//获取参数结构体
                var receiveMsg = copyData.lpData;
                OnCopyData(receiveMsg);
            }
            else
            {
                base.DefWndProc(ref m);
            }
        }
        #endregion

        public void OnCopyData(string msg)
        {
            BrowserOperationInfo operationInfo = JsonConverter.Deserialize<BrowserOperationInfo>(msg);
            // CreatePage is handled before any method lookup, so its NativeMethodInfo is never
            // read.
            if(operationInfo.BrowserOperation== BrowserOperation.CreatePage)
            {
                CreateLauncherH5Page();
                return;
            }
            var methodName = operationInfo.NativeMethodInfo.MethodName;
            // GetMethod(name) finds only public methods and matches the name case-sensitively, so
            // the page must send names such as jsInitRoomInfo exactly; an overloaded name would
            // make GetMethod throw.
            var method = typeof(MainWindow).GetMethod(methodName);
            var args = new List<object>();
            if (operationInfo.NativeMethodInfo.Arguments!=null)
            {
                args = operationInfo.NativeMethodInfo.Arguments.ToList();
            }
            // The operation info is always appended as the last argument, so every method
            // reachable from the page ends with a BrowserOperationInfo parameter. For example,
            // Arguments ["t1","Ann","tok"] become four values for jsInitRoomInfo. A count or type
            // mismatch makes Invoke throw, and that is logged below.
            args.Add(operationInfo);
            if (method == null)
            {
                LogHelper.Warn("执行反射 无对应方法 信息：" + msg);
                return;
            }
            try
            {
                method.Invoke(this, args.ToArray());
            }
            catch (Exception ex)
            {
                LogHelper.Warn("执行反射 异常 信息：" + msg + "异常信息：" + ex.ToString());
            }
        }

        /// <summary>
        /// Stores the teacher id and token in Const for later calls, starts the live client's
        /// update check, saves the user name and id to the ini file, and tags the Sentry scope.
        /// </summary>
        public void jsInitRoomInfo(string teacherId, string userName, string token, BrowserOperationInfo operationInfo)
        {
            Const.TeacherId = teacherId;
            Const.Token = token;
            // With token "abc" this builds "kdktcourseliving:checkUpdate?token=abc&role=TEACHER".
            string arguments = "kdktcourseliving:checkUpdate?token=" + token + "&role=TEACHER";
            ProcessManager.LaunchProcess("kdktcourseliving.exe", arguments);
            IniHelper.Ini_Write("userInfo", "userName", userName);
            IniHelper.Ini_Write("userInfo", "userId", teacherId);
            //设置用户
            SentrySdk.ConfigureScope((scope) => {               
                scope.User.Id = RoomInfo.UserId;
                LogHelper.UpdateGlobalInfo(teacherId, 0, Const.IsProduction ? "prod" : "dev");
                if (Argument.Args.ContainsKey("userName"))
                {
                    scope.User.Username = Argument.Args["userName"];
                }
            });
        }
        /// <summary>
        /// Reads Const.Token, so it carries a real token only after jsInitRoomInfo has run.
        /// </summary>
        public void DetectDevice(BrowserOperationInfo operationInfo)
        {
            string arguments = "kdktcourseliving:detectDevice?token=" + Const.Token;
            ProcessManager.LaunchProcess("kdktcourseliving.exe", arguments);
        }
        public void jsExitLauncher(BrowserOperationInfo operationInfo)
        {
            ProcessManager.KillProcess("ZxLauncher");
        }
        public void browserLoadUrl(string url, BrowserOperationInfo operationInfo)
        {
            // Reads the default command for opening http links from HKEY_CLASSES_ROOT to find the
            // system browser.
            var regSubKey = Registry.ClassesRoot.OpenSubKey(@"http\shell\open\command\");
            string regValue = regSubKey.GetValue("").ToString();
            regSubKey.Close();
            string browserPath = null;
            // A quoted value such as "\"C:\\B\\b.exe\" -- \"%1\"" yields C:\B\b.exe, the text
            // between the first two quotes. An unquoted value such as "C:\b.exe %1" yields
            // everything before the first space.
            if (regValue.StartsWith("\""))
                browserPath = regValue.Substring(1, regValue.IndexOf('"', 1) - 1);
            else
                browserPath = regValue.Substring(0, regValue.IndexOf(" "));
            Process.Start(browserPath, url);
        }

        /// <summary>
        /// Shows the page's cover first, then builds the client login URL from the JSON address. If
        /// anything fails, the catch hides the cover again and logs the error.
        /// </summary>
        public void OpenLiveClient(string adress, BrowserOperationInfo operationInfo)
        {
            //显示暗幕
            String windowName = "智学网校-课程列表";
            var js = new JavascriptInfo();
            js.Arguments = new object[] { true };
            js.MethodName = "showOutsidePannel";
            BrowserClientManager.ExecJavascript(windowName, js);
            var url = string.Empty;
            try
            {
                //解析引擎传来的地址信息
                //解析的参数
                var adressInfo = JsonConverter.ToDictionary(adress);
                // The lesson id is read from the "lessionId" key. Begin and end times are divided
                // by 1000 to go from milliseconds to seconds, e.g. 90000 becomes 90, and a
                // non-numeric time throws into the catch. The sign comes from
                // GetSelfAuthentication over the same input.
                url = string.Format(@"kdktcourseliving:login?userId={0}&roomId={1}&lessonId={2}&courseId={3}&zbptAppId={4}&t={5}&sign={6}&role={7}&userName={8}&beginTime={9}&endTime={10}&teacherName={11}&key={12}",
                    adressInfo["userId"],
                    adressInfo["roomId"],
                    adressInfo["lessionId"],
                    adressInfo["courseId"],
                    Const.ZbptAppId,
                    adressInfo["t"], GetSelfAuthentication(adressInfo),
                    adressInfo["role"],//老师，助教
                    HttpUtility.UrlEncode(adressInfo["userName"], Encoding.GetEncoding("UTF-8")),//老师姓名
                    Convert.ToInt64(adressInfo["beginTime"]) / 1000,
                    Convert.ToInt64(adressInfo["endTime"]) / 1000,
                    HttpUtility.UrlEncode(adressInfo["userName"], Encoding.GetEncoding("UTF-8")),
                    adressInfo["key"]//需要登录的js转入的，进入房间接口验证用的
                    );
                // " Launcher" follows a space, so the child receives it as a separate command-line
                // token after the URL.
                LaunchLiveRoom(adressInfo["role"], url + " Launcher");
            }
            catch (Exception ex)
            {
                //出异常，则页面不要显示暗幕
                String windowName1 = "智学网校-课程列表";
                var js1 = new JavascriptInfo();
                js1.Arguments = new object[] { false };
                js1.MethodName = "showOutsidePannel";
                BrowserClientManager.ExecJavascript(windowName1, js1);
                //错误日志
                LogHelper.Error("进入直播间失败 错误信息：" + ex.ToString());
            }
        }

        public void UploadLog(BrowserOperationInfo operationInfo)
        {
            var exeName = "UploadLogNew.exe";
            // Builds a space-separated list of key:value pairs; the teacher id is passed both as
            // tearcherId and as userId.
            var path = string.Format("tearcherId:{0} userId:{1} token:{2} isProduction:{3} sdkAppId:{4} isFromLauncher:1", Const.TeacherId, Const.TeacherId, Const.Token, Const.IsProduction, Const.SdkAppId);
            ProcessManager.StartProcess(exeName, path);
        }

        /// <summary>
        /// Kills the browser client processes, then any process with the renderer name, and only
        /// then exits the WinForms message loop.
        /// </summary>
        public void CloseWindow(BrowserOperationInfo operationInfo)
        {           
            BrowserClientManager.KillProcess();
            foreach (Process process in Process.GetProcessesByName("智学网校渲染进程"))
            {
                process.Kill();
            }            
            Application.Exit();
        }

        /// <summary>
        /// Signs six fields (role, roomId, t, userId, userName, zbptAppId) with MD5Encrypt. These
        /// must be the same values placed in the URL, or the receiver's check would not match.
        /// userInfo is dynamic, so the indexer lookups are resolved at run time.
        /// </summary>
        public string GetSelfAuthentication(dynamic userInfo)
        {
            string userId = userInfo["userId"];
            string userName = userInfo["userName"];
            string role = userInfo["role"];
            var dict = new Dictionary<object,object>();
            dict.Add("role", role);
            dict.Add("roomId", userInfo["roomId"]);
            dict.Add("t", userInfo["t"]);
            dict.Add("userId", userId);
            dict.Add("userName", userName);
            dict.Add("zbptAppId", Const.ZbptAppId);
            return MD5Encrypt.Encrypt(dict);
        }

        #region 子进程处理
        /// <summary>
        /// TEACHER and ASSISTANT start different executables, and each process is stored in its own
        /// ProcessManager field; any other role launches nothing and gives no error.
        /// </summary>
        public void LaunchLiveRoom(string role, string url)
        {
            switch (role)
            {
                case "TEACHER":
                    ProcessManager.TeacherLiveRoomProcess = ProcessManager.LaunchProcess("kdktcourseliving.exe", url);
                    ProcessManager.TeacherLiveRoomProcess.Exited += (s, e) =>
                      {
                          Process process = s as Process;
                          OnProcessExit(process, "TEACHER");
                      };
                    break;
                case "ASSISTANT":
                    ProcessManager.AssistantLiveRoomProcess = ProcessManager.LaunchProcess("kdktassistant.exe", url);
                    ProcessManager.AssistantLiveRoomProcess.Exited += (s, e) =>
                    {
                        Process process = s as Process;
                        OnProcessExit(process, "ASSISTANT");
                    };
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Reads the IsManual flag from the ini file and resets it to 0 at once, so a later exit is
        /// not mistaken for a manual one. Exit code 0 or the flag value 1 counts as a manual exit,
        /// code 1 as a killed process, and any other code as a crash. Each case is only logged.
        /// </summary>
        public void OnProcessExit(Process process,string role)
        {
            var isManual = IniHelper.Ini_Read("Exit", "IsManual").ToInt32();
            IniHelper.Ini_Write("Exit", "IsManual", "0");
            Argument.SetParameter(process.StartInfo.Arguments);
            if ((process.ExitCode == 0) || isManual == 1)
            {
                //主动退出
                LogHelper.Info("教师端手动退出");
                return;
            }
            else if (process.ExitCode == 1)
            {
                //渲染进程被杀
                LogHelper.Info("任务管理器杀进程");
            }
            else
            {
                //教师端闪退
                LogHelper.Info("教师端闪退");
            }
        }
        #endregion

        #region Pipe通信 接受教师直播端的信息
        private void InitPipeServer()
        {
            // Each pipe message is handled inside a named mutex, so messages are processed one at
            // a time; the connect callback only logs.
            PipeInfo.PipeServer = new PipeServer("LauncherServerPipe", (msg) =>
            {
                MutexLock.MutexExec(MutexLock.GetFilePathMutexKey(Guid.Empty.ToString()), () =>
                {
                    OnPipeClientMessage(msg);
                });
            }, (clientInfo) =>
            {
                LogHelper.Info("直播客户端已连接 " + clientInfo);
            });
        }
        private System.Timers.Timer heartTimer;
        public void LiveHeart()
        {
            // Disposing the previous timer stops a repeated EnterRoom from leaving two heartbeats
            // running.
            heartTimer?.Dispose();
            System.Timers.Timer timer = heartTimer = new System.Timers.Timer(3000);
            timer.Elapsed += (object sender, System.Timers.ElapsedEventArgs e) =>
            {
                // Each 3-second tick uses up the alive flag. If no KeepClientAlive arrived since
                // the last tick, the cover is hidden on the UI thread and the timer stops. If the
                // last keep-alive came 1 s after a tick, the next tick clears the flag and the one
                // after that stops the timer, so a silent client is detected within 3 to 6
                // seconds.
                if (IsClientAlive)
                {
                    IsClientAlive = false;
                }
                else
                {
                    RunInMainThread(() =>
                    {
                        ShowCover(false);
                    });
                    timer.Enabled = false;
                }

            };
            timer.Enabled = true;
        }
        /// <summary>
        /// Unknown actions are ignored. KeepClientAlive and EnterRoom do not touch controls, so
        /// they run on the pipe thread; the window actions are marshalled to the UI thread.
        /// </summary>
        private void OnPipeClientMessage(string msg)
        {
            try
            {
                var pipeMessage = JsonConverter.Deserialize<PipeMessage>(msg);
                switch (pipeMessage.Action)
                {
                    case "ShowWindow":
                        RunInMainThread(() =>
                        {
                            BrowserClientManager.ShowBrowser("智学网校-课程列表",true,true);
                        });
                        break;
                    case "HideWindow":
                        RunInMainThread(() =>
                        {
                            BrowserClientManager.ShowBrowser("智学网校-课程列表", false, false);
                        });
                        break;
                    case "HideCover":
                        RunInMainThread(() =>
                        {
                            ShowCover(false);
                        });
                        break;
                    case "KeepClientAlive":
                        IsClientAlive = true;
                        break;
                    case "EnterRoom":
                        LiveHeart();
                        break;
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error("处理Pipe消息异常 信息：" + JsonConverter.Serialize<string>(msg, null) + "异常信息：" + ex.ToString());
            }
        }
        /// <summary>
        /// Calls the page's showOutsidePannel function with the flag to show or hide the cover
        /// overlay.
        /// </summary>
        public void ShowCover(bool isShow)
        {
            String windowName = "智学网校-课程列表";
            var js = new JavascriptInfo();
            js.Arguments = new object[] { isShow };
            js.MethodName = "showOutsidePannel";
            BrowserClientManager.ExecJavascript(windowName, js);
        }
        #endregion

        /// <summary>
        /// BeginInvoke queues the action without waiting for it, so the caller continues at once;
        /// it needs the window handle to exist.
        /// </summary>
        private void RunInMainThread(Action action)
        {
            if (InvokeRequired)
            {
                BeginInvoke(action);
            }
            else
            {
                action();
            }
        }

        #region 窗体相关操作
        /// <summary>
        /// Load, Shown and Activated all call Hide, so the form stays invisible whenever WinForms
        /// would show or activate it.
        /// </summary>
        private void MainWindow_Activated(object sender, EventArgs e)
        {
            this.Hide();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Runs after the constructor assigns Text, so the caption ends up as ZxLauncherMain rather
        /// than the name argument.
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();
            // 
            // MainWindow
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 17F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(800, 450);
            this.Name = "MainWindow";
            this.Text = "ZxLauncherMain";
            this.TopMost = true;
            this.Activated += new System.EventHandler(this.MainWindow_Activated);
            this.Load += new System.EventHandler(this.MainWindow_Load);
            this.Shown += new System.EventHandler(this.MainWindow_Shown);
            this.ResumeLayout(false);

        }
        #endregion
    }
}
