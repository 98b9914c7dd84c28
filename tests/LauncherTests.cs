/*
 * Runs the launcher once inside the test process and drives it from outside. Call appends method
 * calls to page.txt, which the render process prints as output lines for the launcher, and Pipe
 * sends actions over the launcher's named pipe. Assertions wait for text in browser.log (commands
 * sent to the render process), stubs.log (programs started) and the day's log. Tests run one at a
 * time because they share one launcher and these files.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using KDKTCourseLiving.Model;
using KDKTCourseLiving.Utils;
using Newtonsoft.Json;
using Xunit;
using ZxLauncher;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Starts the launcher once, as Program does; the browser and the clients are the stand-ins of stubs/, in the working folder.
public class LauncherTests
{
    /// <summary>
    /// Fragments of the showOutsidePannel command: true shows the cover, false hides it.
    /// </summary>
    const string CoverShown = "\"showOutsidePannel\",\"Arguments\":[true]";
    const string CoverHidden = "\"showOutsidePannel\",\"Arguments\":[false]";
    static readonly string Root = EnvironmentHelper.GetRootDir();
    static readonly string BrowserLog = Path.GetFullPath("browser.log");
    static readonly string StubsLog = Path.GetFullPath("stubs.log");
    /// <summary>
    /// Uses the same per-day file name that LogHelper writes.
    /// </summary>
    static readonly string Log = Path.Combine(Root, "logs", DateTime.Now.ToString("yyyyMMdd") + ".log");
    static readonly string StartCommand;
    static MainWindow window;
    /// <summary>
    /// xUnit creates a new class instance for each test, so every test records fresh starting
    /// offsets and only looks at text written after it began.
    /// </summary>
    readonly Dictionary<string, int> marks = new[] { BrowserLog, StubsLog, Log }.ToDictionary(f => f, f => Read(f).Length);

    /// <summary>
    /// Runs once before the first test: it sets the environment the launcher reads, starts it the
    /// way Main does, and blocks until its first window command is logged.
    /// </summary>
    static LauncherTests()
    {
        Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Root, "registry"));
        // SentrySdk.Init with no options reads SENTRY_DSN, which here points at a local address.
        Environment.SetEnvironmentVariable("SENTRY_DSN", "http://key@localhost:9/1");
        // Keeps browser.log content from earlier runs out of the checks.
        int from = Read(BrowserLog).Length;
        MainWindow started = null;
        var thread = new Thread(() =>
        {
            started = Program.Start();
            Application.Run(started);
        }) { IsBackground = true };
        // Windows Forms needs a single-threaded apartment.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        Until(() => Read(BrowserLog).Substring(from).Contains("CreateBrowserWindow"));
        StartCommand = Read(BrowserLog).Substring(from);
        // By now started is set, because CreateBrowserWindow is only sent after the window loads.
        window = started;
    }

    static string Read(string path) => File.Exists(path) ? File.ReadAllText(path) : "";

    /// <summary>
    /// Polls every 100 ms and fails the test after 30 seconds.
    /// </summary>
    static void Until(Func<bool> condition)
    {
        var watch = Stopwatch.StartNew();
        while (!condition())
        {
            Assert.True(watch.Elapsed.TotalSeconds < 30, "timed out");
            Thread.Sleep(100);
        }
    }

    void Wait(string file, params string[] texts)
    {
        // Passes once all texts appear after the mark, in any order.
        Until(() => texts.All(Read(file).Substring(marks[file]).Contains));
    }

    static void Call(string method, params object[] arguments)
    {
        // One JSON line per call, shaped like BrowserOperationInfo with only NativeMethodInfo set.
        File.AppendAllText("page.txt", JsonConvert.SerializeObject(new { NativeMethodInfo = new { MethodName = method, Arguments = arguments } }) + "\n");
    }

    static void Pipe(params string[] actions)
    {
        // Each action goes out as a line such as {"Action":"HideWindow"}. Disposing the pipe ends
        // the server's reader loop.
        using (var pipe = new NamedPipeClientStream(".", "LauncherServerPipe", PipeDirection.Out))
        {
            pipe.Connect(10000);
            var writer = new StreamWriter(pipe) { AutoFlush = true };
            foreach (var action in actions)
                writer.WriteLine(JsonConvert.SerializeObject(new PipeMessage { Action = action }));
        }
    }

    static string Address(string role, string without = "")
    {
        // Holds ten fields. The default without matches none of them, so all are kept.
        var address = new Dictionary<string, object> { ["userId"] = "1", ["roomId"] = 2, ["lessionId"] = 3, ["courseId"] = 4, ["t"] = 5, ["role"] = role, ["userName"] = "张三", ["beginTime"] = 1000, ["endTime"] = 2000, ["key"] = "k" };
        address.Remove(without);
        return JsonConvert.SerializeObject(address);
    }

    [Fact]
    public void Start_OpensTheCourseListAndClosesTheSplash()
    {
        // JSON escaping doubles the path's backslashes.
        Assert.Contains(@"render\\H5Resources\\login\\index.html?isProduction=0", StartCommand);
        Until(() => !Application.OpenForms.OfType<SplashScreen>().Any());
    }

    [Fact]
    public void JsInitRoomInfo_ChecksForUpdatesAndKeepsTheUser()
    {
        // Ticks give an id no earlier run could have stored in the ini file.
        var teacherId = DateTime.Now.Ticks.ToString();
        Call("jsInitRoomInfo", teacherId, "张老师", "token1");
        Wait(StubsLog, "kdktcourseliving kdktcourseliving:checkUpdate?token=token1&role=TEACHER");
        Until(() => IniHelper.Ini_Read("userInfo", "userId") == teacherId);
        Assert.Equal("张老师", IniHelper.Ini_Read("userInfo", "userName"));
        // An unknown call forces a log line carrying the newly set global info.
        Call("NoSuchMethod");
        Wait(Log, $"userId:{teacherId} roomId:0 env:dev");
    }

    [Fact]
    public void DetectDevice_StartsTheDeviceCheck()
    {
        Call("DetectDevice");
        // Uses whatever token the launcher holds when this test runs.
        Wait(StubsLog, "kdktcourseliving kdktcourseliving:detectDevice?token=" + Const.Token);
    }

    [Theory]
    [InlineData("TEACHER", "kdktcourseliving", "d1390f4c25bc96faefe39333c5c8ed96")]
    [InlineData("ASSISTANT", "kdktassistant", "273a12a49130766425944a5b424edbc4")]
    public void OpenLiveClient_ShowsTheCoverAndStartsTheClient(string role, string exe, string sign)
    {
        Call("OpenLiveClient", Address(role));
        Wait(BrowserLog, CoverShown);
        // The expected sign is fixed per role, and zbptAppId comes from the ini setting.
        Wait(StubsLog, $"{exe} kdktcourseliving:login?userId=1&roomId=2&lessonId=3&courseId=4&zbptAppId=100&t=5&sign={sign}&role={role}&userName=%e5%bc%a0%e4%b8%89&beginTime=1&endTime=2");
        // Both log messages must appear: one when the client connects over the pipe and one when
        // it exits.
        Wait(Log, "直播客户端已连接", "教师端手动退出");
    }

    [Fact]
    public void OpenLiveClient_WithAKeyMissing_HidesTheCoverAgain()
    {
        // Without key, the cover must be shown, then hidden again, and the failure logged.
        Call("OpenLiveClient", Address("TEACHER", "key"));
        Wait(BrowserLog, CoverShown, CoverHidden);
        Wait(Log, "进入直播间失败");
    }

    [Fact]
    public void Pipe_ShowsAndHidesTheCourseListAndTheCover()
    {
        // Three actions on one connection should produce a hide, a show and a hide-cover command.
        Pipe("HideWindow", "ShowWindow", "HideCover");
        Wait(BrowserLog, "\"isShow\":false", "\"isShow\":true", CoverHidden);
    }

    [Fact]
    public void LiveHeart_HidesTheCoverOnceTheClientStopsBeating()
    {
        // Set true first so the test can see EnterRoom clear it once no heartbeat arrives.
        window.IsClientAlive = true;
        Pipe("EnterRoom");
        Until(() => !window.IsClientAlive);
        Wait(BrowserLog, CoverHidden);
    }

    [Fact]
    public void BrowserLoadUrl_OpensTheSystemBrowser()
    {
        Call("browserLoadUrl", "http://localhost/course");
        Wait(StubsLog, "webbrowser http://localhost/course");
    }

    [Fact]
    public void UploadLog_StartsTheUploader()
    {
        Call("UploadLog");
        Wait(StubsLog, $"UploadLogNew tearcherId:{Const.TeacherId} userId:{Const.TeacherId} token:{Const.Token} isProduction:False sdkAppId:200");
    }

    [Fact]
    public void UnknownMethodOrWrongArguments_AreLoggedAndTheLauncherGoesOn()
    {
        Call("NoSuchMethod");
        Call("DetectDevice", "extra");
        Wait(Log, "执行反射 无对应方法 信息：{\"NativeMethodInfo\":{\"MethodName\":\"NoSuchMethod\"", "执行反射 异常 信息：");
    }

    [Theory]
    [InlineData("CloseWindow", true)]
    [InlineData("jsExitLauncher", false)]
    public void EndsTheLauncher(string method, bool exitsNormally)
    {
        // A separate launcher in its own temp folder keeps its files apart, and its exit can't end
        // the shared launcher.
        var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
        var start = new ProcessStartInfo(Path.Combine(Root, "ZxLauncher.exe")) { UseShellExecute = false, WorkingDirectory = dir };
        start.EnvironmentVariables["TMPDIR"] = dir;
        using (var launcher = Process.Start(start))
        {
            Until(() => Read(Path.Combine(dir, "browser.log")).Contains("CreateBrowserWindow"));
            File.AppendAllText(Path.Combine(dir, "page.txt"), "{\"NativeMethodInfo\":{\"MethodName\":\"" + method + "\"}}\n");
            Assert.True(launcher.WaitForExit(30000));
            // CloseWindow must exit with code 0, and jsExitLauncher with any other code.
            Assert.Equal(exitsNormally, launcher.ExitCode == 0);
        }
    }

    [Fact]
    public void MD5Encrypt_SignsTheFieldsInTheirOrder()
    {
        // The fixed hash is for "b=2&a=张", so insertion order must be kept, not sorted.
        Assert.Equal("41473f7d3094b25c4a3a49376f52c8a4", MD5Encrypt.Encrypt(new Dictionary<object, object> { ["b"] = 2, ["a"] = "张" }));
    }

    [Fact]
    public void SetParameter_ReadsALoginUrlWithItsLauncherTail()
    {
        // This replaces the shared Args for any test that runs afterwards.
        Argument.SetParameter("kdktcourseliving:login?userId=7&userName=%e5%bc%a0+%e4%b8%89&key=k Launcher");
        Assert.Equal("张 三", Argument.Args["userName"]);
        Assert.Equal("k", Argument.Args["key"]);
        Assert.Equal("7", RoomInfo.UserId);
    }

    [Fact]
    public void IniHelper_ReadsWhatItWroteInItsSection()
    {
        IniHelper.Ini_Write("TestA", "Key", "1");
        IniHelper.Ini_Write("TestB", "Key", "2");
        // Rewriting TestA must change only its own line, leaving TestB's value alone.
        IniHelper.Ini_Write("TestA", "Key", "3");
        Assert.Equal("3", IniHelper.Ini_Read("TestA", "Key"));
        Assert.Equal("2", IniHelper.Ini_Read("TestB", "Key"));
        Assert.Equal(0, IniHelper.Ini_Read("TestA", "Unset").ToInt32());
    }

    [Theory]
    [InlineData(0, "0", "教师端手动退出")]
    [InlineData(2, "1", "教师端手动退出")]
    [InlineData(1, "0", "任务管理器杀进程")]
    [InlineData(2, "0", "教师端闪退")]
    public void OnProcessExit_TellsHowTheClientEnded(int exitCode, string isManual, string expected)
    {
        IniHelper.Ini_Write("Exit", "IsManual", isManual);
        // sh produces a real exited process with the chosen exit code.
        var process = Process.Start(new ProcessStartInfo("sh", $"-c \"exit {exitCode}\"") { UseShellExecute = false });
        process.WaitForExit();
        window.OnProcessExit(process, "TEACHER");
        Wait(Log, expected);
        // After any outcome, the IsManual flag must be reset to "0".
        Assert.Equal("0", IniHelper.Ini_Read("Exit", "IsManual"));
    }

    [Fact]
    public void DefWndProc_HandsACopyDataMessageToOnCopyData()
    {
        var data = new COPYDATASTRUCT { lpData = "{\"NativeMethodInfo\":{\"MethodName\":\"CopyDataProbe\"}}" };
        // The struct is marshalled into unmanaged memory so the message's LParam can point at it.
        var pointer = Marshal.AllocHGlobal(Marshal.SizeOf(data));
        Marshal.StructureToPtr(data, pointer, false);
        window.Invoke(new Action(() =>
        {
            var message = Message.Create(window.Handle, NativeConst.WM_COPYDATA, IntPtr.Zero, pointer);
            // Delivers the message through the window's own message target on the UI thread.
            window.WindowTarget.OnMessage(ref message);
        }));
        Wait(Log, "CopyDataProbe");
    }
}
