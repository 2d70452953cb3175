/*
 * Builds a throwaway home directory for one run of the diagnostic program and drives it the way a
 * person would. The constructor fills Home and Env, and Write and Reg put files and registry
 * values there. Start runs the program in a pseudo-terminal whose output a background thread
 * collects into Console; Run, WaitFor, Send and Finish answer its prompts and return the saved
 * report. Exec runs other commands with the same environment. Call and Field reach the program's
 * private static members by reflection, which runs them inside the test process and shares their
 * static state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Xml.Linq;

// A throwaway machine for one run of SketchUpDiag.exe, started the way a user starts it: in a
// pseudo-terminal (script), with its own HOME, Mono registry, Windows folder and stubs/ on PATH.
sealed class Machine : IDisposable
{
    /// <summary>
    /// Computed once for the whole test process by walking up from the test binaries to the first
    /// folder that has a stubs directory.
    /// </summary>
    public static readonly string Stubs = FindStubs();
    /// <summary>
    /// The true argument makes a missing assembly or type throw at type initialisation instead of
    /// leaving null for Call and Field.
    /// </summary>
    public static readonly Type Diag = Type.GetType("SketchUpDiag, SketchUpDiag", true);

    /// <summary>
    /// The "N" format gives 32 hex digits with no hyphens, so each Machine gets its own folder and
    /// parallel machines never share files.
    /// </summary>
    public readonly string Home = Path.Combine(Path.GetTempPath(), "sudiag-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Applied last in Info, so entries here override the inherited environment; tests may add to
    /// it any time before Start, Run or Exec.
    /// </summary>
    public readonly Dictionary<string, string> Env = new Dictionary<string, string>();
    /// <summary>
    /// When false, DISPLAY is removed, so the program runs as if there were no graphical session.
    /// </summary>
    public bool Display;
    /// <summary>
    /// Filled by the reader thread in Start and read through Console; both lock on it.
    /// </summary>
    readonly StringBuilder _console = new StringBuilder();
    Process _process;

    public Machine()
    {
        Directory.CreateDirectory(Home);
        Env["HOME"] = Home;
        Env["MONO_REGISTRY_PATH"] = Path.Combine(Home, "reg");
        Env["SystemRoot"] = Path.Combine(Home, "Windows");
        // The stubs folder comes first, so its commands shadow real ones of the same name; the
        // separator is the Unix colon.
        Env["PATH"] = Stubs + ":" + Environment.GetEnvironmentVariable("PATH");
        Env["TERM"] = "xterm";
    }

    /// <summary>
    /// Mono maps the roaming and local application-data folders to ~/.config and ~/.local/share
    /// once XDG_CONFIG_HOME and XDG_DATA_HOME are gone, which Info makes sure of.
    /// </summary>
    public string AppData { get { return Path.Combine(Home, ".config"); } }
    public string LocalAppData { get { return Path.Combine(Home, ".local", "share"); } }
    public string Console { get { lock (_console) return _console.ToString(); } }

    /// <summary>
    /// The path is relative to Home, and parent folders are created. The full path is returned so
    /// callers can overwrite the file with bytes or change its mode.
    /// </summary>
    public string Write(string path, string text)
    {
        string full = Path.Combine(Home, path);
        Directory.CreateDirectory(Path.GetDirectoryName(full));
        File.WriteAllText(full, text);
        return full;
    }

    // A string value in Mono's registry files: "HKLM\…" under MONO_REGISTRY_PATH, "HKCU\…" under HOME.
    public void Reg(string key, string name, string value)
    {
        // Splits only at the first backslash. For example, "HKLM\SOFTWARE\X Y" gives the hive
        // "HKLM" and the key "SOFTWARE\X Y".
        string[] parts = key.Split(new[] { '\\' }, 2);
        // Any hive other than HKLM is stored as the current user's.
        string root = parts[0] == "HKLM" ? Path.Combine(Home, "reg", "LocalMachine") : Path.Combine(Home, ".mono", "registry", "CurrentUser");
        // The key path is lower-cased and its parts become nested folders, so "SOFTWARE\X Y"
        // becomes software/x y under the hive folder.
        string dir = Path.Combine(root, parts[1].ToLowerInvariant().Replace('\\', '/'));
        string file = Path.Combine(dir, "values.xml");
        // An existing values.xml is appended to, so several names under one key build up in the
        // same file; writing the same name twice adds a second element.
        XElement values = File.Exists(file) ? XElement.Load(file) : new XElement("values");
        values.Add(new XElement("value", new XAttribute("name", name), new XAttribute("type", "string"), value));
        Directory.CreateDirectory(dir);
        values.Save(file);
    }

    ProcessStartInfo Info(string file, string args)
    {
        ProcessStartInfo psi = new ProcessStartInfo(file, args);
        psi.UseShellExecute = false;
        psi.RedirectStandardInput = psi.RedirectStandardOutput = psi.RedirectStandardError = true;
        // UTF-8 decoding is needed because the program prints Cyrillic text.
        psi.StandardOutputEncoding = psi.StandardErrorEncoding = Encoding.UTF8;
        psi.WorkingDirectory = Home;
        // Removes host settings that would move Mono's folders or add proxies, so the report
        // reflects only this machine.
        foreach (string v in new[] { "XDG_CONFIG_HOME", "XDG_DATA_HOME", "APPDATA", "LOCALAPPDATA", "HTTP_PROXY",
                                     "HTTPS_PROXY", "http_proxy", "https_proxy", "NO_PROXY", "no_proxy" })
            psi.EnvironmentVariables.Remove(v);
        if (!Display) psi.EnvironmentVariables.Remove("DISPLAY");
        foreach (KeyValuePair<string, string> e in Env) psi.EnvironmentVariables[e.Key] = e.Value;
        return psi;
    }

    // Runs a command on this machine to its end; its output and errors.
    public string Exec(string file, string args)
    {
        using (Process p = Process.Start(Info(file, args)))
        {
            // Closing stdin gives a command that reads input an immediate end of file instead of a
            // hang.
            p.StandardInput.Close();
            string err = null;
            // stderr is drained on its own thread so that neither pipe fills up and blocks the
            // child while the other is being read.
            Thread t = new Thread(() => err = p.StandardError.ReadToEnd());
            t.Start();
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            t.Join();
            // Errors are appended after all output, not interleaved with it.
            return output + err;
        }
    }

    public void Start()
    {
        // script -q -e -c runs mono with its typescript sent to /dev/null, so the program sees a
        // terminal. The terminal's combined output arrives on script's stdout, and keys written to
        // its stdin reach the program.
        _process = Process.Start(Info("script", "-qec \"mono '" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SketchUpDiag.exe") + "'\" /dev/null"));
        // Appends chunks until end of stream. It is a background thread, so a hung program cannot
        // keep the test process alive.
        new Thread(() =>
        {
            char[] buf = new char[4096];
            int n;
            while ((n = _process.StandardOutput.Read(buf, 0, buf.Length)) > 0)
                lock (_console) _console.Append(buf, 0, n);
        }) { IsBackground = true }.Start();
    }

    public void WaitFor(string text, int seconds = 60)
    {
        // Polls every 100 ms, so the default of 60 seconds allows 600 polls.
        for (int i = 0; i < seconds * 10 && !Console.Contains(text); i++) Thread.Sleep(100);
        if (!Console.Contains(text)) throw new TimeoutException("no \"" + text + "\" in:\n" + Console);
    }

    public void Send(string keys)
    {
        // The flush delivers the keys at once rather than when the buffer fills.
        _process.StandardInput.Write(keys);
        _process.StandardInput.Flush();
    }

    // Answers the probe's question, when it is asked, then the last prompt; returns the saved report.
    public string Run(string answer = "n")
    {
        Start();
        // Allows up to 600 polls of 100 ms, about 60 seconds, for the final prompt before Finish
        // waits its own 60 seconds.
        for (int i = 0; i < 600 && !Console.Contains("Натисніть будь-яку клавішу"); i++)
        {
            // The answer goes out once, at the first sight of the yes/no prompt, and is then
            // cleared. A null answer sends nothing.
            if (answer != null && Console.Contains("[Н]і: ")) { Send(answer); answer = null; }
            Thread.Sleep(100);
        }
        return Finish();
    }

    public string Finish()
    {
        WaitFor("Натисніть будь-яку клавішу");
        Send("x");
        // Allows 20 seconds for the program and script to exit after the key; on timeout the
        // console text is thrown.
        if (!_process.WaitForExit(20000)) throw new TimeoutException(Console);
        return File.ReadAllText(ReportPath);
    }

    public string ReportPath
    {
        get
        {
            // The saved file's path is printed on the line after the marker line and is trimmed of
            // the terminal's carriage return.
            string[] lines = Console.Split('\n');
            int i = Array.FindIndex(lines, l => l.Contains("надішліть файл:"));
            return lines[i + 1].Trim();
        }
    }

    // What the console printed after a marker.
    public string After(string marker)
    {
        // The result starts at the marker itself and runs to the end of the console; it is empty
        // if the marker never appeared.
        string c = Console;
        int i = c.IndexOf(marker, StringComparison.Ordinal);
        return i < 0 ? "" : c.Substring(i);
    }

    // A private static method of the program, called by reflection.
    public static object Call(string method, params object[] args)
    {
        // The method runs in this process against the program's static state, which is why tests
        // that use it share the "in-process" collection and do not run in parallel.
        return Diag.GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);
    }

    public static T Field<T>(string name)
    {
        return (T)Diag.GetField(name, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
    }

    public void Dispose()
    {
        // Failures are ignored so that cleanup never hides the test's own error.
        try { if (_process != null && !_process.HasExited) _process.Kill(); } catch {}
        try { Directory.Delete(Home, true); } catch {}
    }

    static string FindStubs()
    {
        // BaseDirectory ends with a slash, and GetDirectoryName of such a path returns the same
        // folder, so the slash is trimmed before each step up.
        string dir = AppDomain.CurrentDomain.BaseDirectory;
        while (!Directory.Exists(Path.Combine(dir, "stubs"))) dir = Path.GetDirectoryName(dir.TrimEnd('/'));
        return Path.Combine(dir, "stubs");
    }
}
