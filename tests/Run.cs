using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Text;

// The built program, started as its parent starts it: JSON lines on stdin, lines read back from
// stdout. UIA_DESKTOP names the stand-in desktop it reads.
internal sealed class Run : IDisposable
{
    private readonly Process process;
    private readonly StreamWriter input;
    private readonly BlockingCollection<string> lines = new BlockingCollection<string>();
    private readonly StringBuilder errors = new StringBuilder();

    public Run(string desktop, string args = "")
    {
        string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MicMuteReader.exe");
        var info = Environment.OSVersion.Platform == PlatformID.Win32NT
            ? new ProcessStartInfo(exe, args)
            : new ProcessStartInfo("mono", "\"" + exe + "\" " + args);
        info.UseShellExecute = false;
        info.RedirectStandardInput = info.RedirectStandardOutput = info.RedirectStandardError = true;
        info.StandardOutputEncoding = info.StandardErrorEncoding = Encoding.UTF8;
        info.EnvironmentVariables["UIA_DESKTOP"] = desktop ?? "";
        process = Process.Start(info);
        process.OutputDataReceived += (sender, e) => { if (e.Data != null) lines.Add(e.Data); };
        process.ErrorDataReceived += (sender, e) => { lock (errors) errors.AppendLine(e.Data); };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        input = new StreamWriter(process.StandardInput.BaseStream, new UTF8Encoding(false)) {AutoFlush = true, NewLine = "\n"};
    }

    public void Send(string line)
    {
        input.WriteLine(line);
    }

    // The next stdout line, or null when none comes within the time given.
    public string Next(int milliseconds = 15000)
    {
        string line;
        return lines.TryTake(out line, milliseconds) ? line : null;
    }

    // Closes stdin and waits for the exit code.
    public int Close()
    {
        input.Close();
        if (!process.WaitForExit(15000)) return -1;
        process.WaitForExit();
        return process.ExitCode;
    }

    public string Errors
    {
        get { lock (errors) return errors.ToString(); }
    }

    public void Dispose()
    {
        if (!process.HasExited) process.Kill();
        process.Dispose();
    }
}

// A running process named like the rules' exe, as the stand-in desktop needs it: a copy of
// /bin/sleep under a name of its own, and a desktop file whose windows belong to it.
internal sealed class App : IDisposable
{
    public readonly string Name = "app" + Guid.NewGuid().ToString("N").Substring(0, 8);
    public readonly string Desktop;
    private readonly string binary;
    private readonly Process process;

    public App(string windows)
    {
        binary = Path.Combine(Path.GetTempPath(), Name);
        File.Copy("/bin/sleep", binary);
        process = Process.Start(new ProcessStartInfo(binary, "600") {UseShellExecute = false});
        Desktop = binary + ".xml";
        Show(windows);
    }

    public string Exe
    {
        get { return Name + ".exe"; }
    }

    // Replaces the desktop in one step, so a reader never sees half a file. "{app}" stands for
    // the process name.
    public void Show(string windows)
    {
        File.WriteAllText(Desktop + ".new", "<Desktop>" + windows.Replace("{app}", Name) + "</Desktop>");
        if (File.Exists(Desktop)) File.Replace(Desktop + ".new", Desktop, null);
        else File.Move(Desktop + ".new", Desktop);
    }

    public void Dispose()
    {
        process.Kill();
        process.WaitForExit();
        process.Dispose();
        File.Delete(binary);
        File.Delete(Desktop);
    }
}
