// Stand-ins for the programs that ZxLauncher starts and that can't be had here (see README.md): install.sh installs
// this one program under each of their names. It keeps its files in the working folder.
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;

static class Stubs
{
    static void Main(string[] args)
    {
        var name = Path.GetFileNameWithoutExtension(typeof(Stubs).Assembly.Location);
        var line = string.Join(" ", args);
        if (name == "智学网校渲染进程")
        {
            Browser();
            return;
        }
        File.AppendAllText("stubs.log", name + " " + line + "\n");
        if (!line.Contains(":login?"))
            return;
        using (var pipe = new NamedPipeClientStream(".", "LauncherServerPipe", PipeDirection.Out))
        {
            pipe.Connect(10000);
            var writer = new StreamWriter(pipe) { AutoFlush = true };
            foreach (var action in new[] { "HideWindow", "EnterRoom", "KeepClientAlive", "KeepClientAlive", "KeepClientAlive", "HideCover", "ShowWindow" })
            {
                writer.WriteLine("{\"Action\":\"" + action + "\"}");
                if (action == "KeepClientAlive")
                    Thread.Sleep(1000);
            }
        }
        Environment.Exit(int.Parse(Environment.GetEnvironmentVariable("STUB_EXIT_CODE") ?? "0"));
    }

    // The browser process: writes CreatePage, logs each command to browser.log, hands on each line appended to page.txt.
    static void Browser()
    {
        var output = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true };
        output.WriteLine("{\"BrowserOperation\":\"CreatePage\"}");
        new Thread(() =>
        {
            var input = new StreamReader(Console.OpenStandardInput(), Encoding.UTF8);
            string command;
            while ((command = input.ReadLine()) != null)
                File.AppendAllText("browser.log", command + "\n");
            Environment.Exit(0);
        }).Start();
        int read = File.Exists("page.txt") ? File.ReadAllBytes("page.txt").Length : 0;
        while (true)
        {
            Thread.Sleep(200);
            var bytes = File.Exists("page.txt") ? File.ReadAllBytes("page.txt") : new byte[0];
            if (bytes.Length <= read)
                continue;
            foreach (var call in Encoding.UTF8.GetString(bytes, read, bytes.Length - read).Split('\n'))
                if (call.Trim() != "")
                    output.WriteLine(call.Trim());
            read = bytes.Length;
        }
    }
}
