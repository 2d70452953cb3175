/*
 * Runs the whole program on a fresh Machine prepared with registry values, files under Home, or
 * environment variables, and checks the saved report. Several tests then run it on an empty
 * Machine to check the message for the missing case. Windows-only sources are read from files
 * under the machine's Windows folder.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

// The sections about the computer, each through a run of the program on a machine made for it.
public class SectionTests
{
    [Fact]
    public void SystemShowsWindowsFromTheRegistryAndFlagsNoSync()
    {
        using (Machine m = new Machine())
        {
            // Reg writes these values into the LocalMachine files under MONO_REGISTRY_PATH, where
            // the program reads them.
            m.Reg(@"HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "ProductName", "Windows 11 Pro");
            m.Reg(@"HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "DisplayVersion", "23H2");
            m.Reg(@"HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "CurrentBuild", "22631");
            // Setting the NoSync type must raise the time-sync problem.
            m.Reg(@"HKLM\SYSTEM\CurrentControlSet\Services\W32Time\Parameters", "Type", "NoSync");
            // Run answers "n" by default, so no probe is installed.
            string report = m.Run();
            Assert.Contains("Windows:   Windows 11 Pro 23H2 (build 22631)", report);
            Assert.Contains("! Автоматична синхронізація часу ВИМКНЕНА (W32Time Type=NoSync)", report);
        }
    }

    [Fact]
    public void InstallsListProfilesAndFindSketchUpInTheRegistryButNotInAnInstallerCache()
    {
        using (Machine m = new Machine())
        {
            // Two profiles: 2023 with one item in Plugins and 2025 with two.
            m.Write(".config/SketchUp/SketchUp 2023/SketchUp/Plugins/a.rb", "");
            m.Write(".config/SketchUp/SketchUp 2025/SketchUp/Plugins/a.rb", "");
            m.Write(".config/SketchUp/SketchUp 2025/SketchUp/Plugins/b.rb", "");
            string exe = m.Write("Programs/SketchUp 2025/SketchUp.exe", "");
            // Only 2025 gets a real executable, found through its InstallLocation value.
            m.Reg(@"HKLM\SOFTWARE\SketchUp\SketchUp 2025", "InstallLocation", Path.GetDirectoryName(exe));
            // The uninstall entry for 2023 points at an installer cache folder that holds a file
            // named SketchUp.exe. The report must still show no executable for 2023.
            string cache = Path.GetDirectoryName(m.Write("InstallShield Installation Information/{1}/SketchUp.exe", ""));
            m.Reg(@"HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{1}", "DisplayName", "SketchUp 2023");
            m.Reg(@"HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{1}", "InstallLocation", cache);
            string report = m.Run("n");
            Assert.Matches(@"SketchUp 2023:\s+exe:     не знайдено[^\n]*\n[^\n]*\n\s+елементів у Plugins: 1", report);
            Assert.Matches(@"SketchUp 2025:\s+exe:     " + Regex.Escape(exe) + @"\s+Plugins:[^\n]*\n\s+елементів у Plugins: 2", report);
            // The program offers the probe only for the version whose executable it found.
            Assert.Contains("перевірку зсередини SketchUp 2025", m.Console);
        }
        // A home with no profiles at all.
        using (Machine m = new Machine())
            Assert.Contains("! Не знайдено жодного профілю SketchUp.", m.Run());
    }

    [Fact]
    public void ProxyRaisesPoliciesAndVariablesAndShowsWinHttp()
    {
        using (Machine m = new Machine())
        {
            m.Reg(@"HKLM\Software\Policies\Microsoft\Windows\CurrentVersion\Internet Settings", "ProxyServer", "proxy.corp.example:8080");
            m.Reg(@"HKCU\Software\Microsoft\Windows\CurrentVersion\Internet Settings", "ProxyServer", "user.proxy.example:3128");
            // Added to Env, so the variable survives the proxy variables that Info strips.
            m.Env["HTTPS_PROXY"] = "http://env.proxy.example:3128";
            // The WinHTTP settings text. The asserts expect its lines in the report, indented by
            // four more spaces.
            m.Write("Windows/System32/netsh/winhttp.txt", "Current WinHTTP proxy settings:\r\n\r\n    Proxy Server(s) :  proxy.corp.example:8080\r\n");
            string report = m.Run();
            Assert.Contains("! Політика проксі (HKLM) задає проксі/обмеження", report);
            Assert.Contains("IE/WinINET (HKCU): ProxyServer=user.proxy.example:3128", report);
            // The per-user proxy is shown but must not be raised as a problem.
            Assert.DoesNotContain("! IE/WinINET", report);
            Assert.Contains("! Змінна середовища HTTPS_PROXY задана", report);
            Assert.Contains("\n    Current WinHTTP proxy settings:", report);
            Assert.Contains("\n        Proxy Server(s) :  proxy.corp.example:8080", report);
        }
    }

    [Fact]
    public void FirewallReportsOnlyRulesThatBlockSketchUp()
    {
        using (Machine m = new Machine())
        {
            // Four rules in two languages: a block and an allow for the 2024 executable, a block
            // for another program, and a block for the 2025 executable. Only the two blocks of the
            // program's executables may be reported.
            m.Write("Windows/System32/netsh/advfirewall.txt",
                "\r\nRule Name:                            Block SU\r\n" +
                "----------------------------------------------------------------------\r\n" +
                "Enabled:                              Yes\r\nDirection:                            Out\r\n" +
                "Program:                              C:\\Program Files\\SketchUp\\SketchUp 2024\\SketchUp.exe\r\n" +
                "Action:                               Block\r\n\r\n" +
                "Rule Name:                            Allow SU\r\n" +
                "Program:                              C:\\Program Files\\SketchUp\\SketchUp 2024\\SketchUp.exe\r\n" +
                "Action:                               Allow\r\n\r\n" +
                "Rule Name:                            Block other\r\n" +
                "Program:                              C:\\Tools\\other.exe\r\nAction:                               Block\r\n\r\n" +
                "Имя правила:                          Блок СУ\r\n" +
                "Программа:                            C:\\Program Files\\SketchUp\\SketchUp 2025\\SketchUp.exe\r\n" +
                "Действие:                             Блокировать\r\nOk.\r\n");
            string report = m.Run();
            Assert.Equal(2, Regex.Matches(report, "БЛОКУЄ:").Count);
            Assert.Contains("    БЛОКУЄ: Block SU\n", report);
            Assert.Contains("    БЛОКУЄ: Блок СУ\n", report);
            Assert.Contains("! Брандмауер має вихідні правила, що блокують SketchUp: Block SU; Блок СУ\n", report);
        }
        // Without the file, no blocking rule may be reported.
        using (Machine m = new Machine())
            Assert.Contains("Вихідних правил, що БЛОКУЮТЬ SketchUp, не знайдено.", m.Run());
    }

    [Fact]
    public void PrivatePreferencesReadOnlyAndMissingFolder()
    {
        using (Machine m = new Machine())
        {
            string prefs = m.Write(".local/share/SketchUp/SketchUp 2024/SketchUp/PrivatePreferences.json", "{}");
            // Mode 444 makes the file read-only, which must give the read-only problem and the
            // no-write-access problem.
            m.Exec("chmod", "444 '" + prefs + "'");
            // Root may write to any file that is not immutable.
            bool root = Environment.UserName == "root";
            // chattr +i makes the file immutable, so root also cannot write to it.
            if (root) m.Exec("chattr", "+i '" + prefs + "'");
            try
            {
                string report = m.Run();
                Assert.Contains("! " + prefs + " має атрибут «тільки читання»", report);
                Assert.Contains("! Нема прав на запис у " + prefs, report);
            }
            finally { if (root) m.Exec("chattr", "-i '" + prefs + "'"); }
        }
        // An empty home has no profile under the local application-data folder.
        using (Machine m = new Machine())
            Assert.Contains("! Не знайдено профіль SketchUp у " + m.LocalAppData + "/SketchUp", m.Run());
    }

    [Fact]
    public void DefenderListsPluginsDetectionsNewestFirst()
    {
        using (Machine m = new Machine())
        {
            // A Windows-style plugins path; only detections under it may be reported.
            const string plugins = @"C:\Users\u\AppData\Roaming\SketchUp\SketchUp 2024\SketchUp\Plugins\";
            // The file name is the channel with "/" written "%4", under SystemRoot, where the
            // EventLog stub reads it. The events are listed oldest first: one plugin detection,
            // one detection outside Plugins, a 5007 event on a plugins path, and a newer plugin
            // detection.
            m.Write("Windows/System32/winevt/Logs/Microsoft-Windows-Windows Defender%4Operational.xml",
                "<Events>" + Event(1116, "2026-12-01T10:00:00Z", plugins + "old_plug\\core.so") +
                Event(1116, "2026-12-02T10:00:00Z", @"C:\Users\u\Downloads\tool.exe") +
                Event(5007, "2026-12-03T10:00:00Z", plugins + "settings") +
                Event(1117, "2026-12-04T10:00:00Z", plugins + "new_plug\\main.rb") + "</Events>");
            string report = m.Run();
            int newer = report.IndexOf("#1117  " + plugins + "new_plug\\main.rb", StringComparison.Ordinal);
            int older = report.IndexOf("#1116  " + plugins + "old_plug\\core.so", StringComparison.Ordinal);
            // Newest first: the 1117 detection must appear before the earlier 1116 one.
            Assert.True(newer > 0 && older > newer, report);
            Assert.DoesNotContain("tool.exe", report);
            Assert.DoesNotContain("#5007", report);
            Assert.Contains("! Windows Defender спрацьовував на файли плагінів (2)", report);
        }
        // With no log file the EventLog stub throws, and the program must report that the log
        // could not be read, without a Defender problem line.
        using (Machine m = new Machine())
        {
            string report = m.Run();
            Assert.Contains("Журнал Windows Defender прочитати не вдалося", report);
            Assert.DoesNotContain("! Windows Defender", report);
        }
    }

    /// <summary>
    /// Builds one event in the shape the EventLog stub parses. The Path data carries a "file:_"
    /// prefix that the report must strip, since the asserts look for the bare path.
    /// </summary>
    static string Event(int id, string time, string path)
    {
        return "<Event><System><EventID>" + id + "</EventID><TimeCreated SystemTime=\"" + time + "\"/></System>" +
               "<EventData><Data Name=\"Threat Name\">Trojan:Win32/Test</Data><Data Name=\"Path\">file:_" + path +
               "</Data></EventData></Event>";
    }

    [Fact]
    public void DateGemFolderIsReported()
    {
        using (Machine m = new Machine())
        {
            // A date gem folder under the user's gem directory, which the report must show by its
            // full path.
            Directory.CreateDirectory(Path.Combine(m.Home, ".gem/ruby/3.2.0/gems/date-3.3.4"));
            string report = m.Run();
            Assert.Contains("    знайдено: " + m.Home + "/.gem/ruby/3.2.0/gems/date-3.3.4", report);
            Assert.Contains("! Користувацький гем date-3.3.4", report);
        }
        using (Machine m = new Machine())
            Assert.Contains("    сторонніх гемів date не знайдено", m.Run());
    }

    [Fact]
    public void CrashDumpsOfTheLastThirtyDaysAreListed()
    {
        using (Machine m = new Machine())
        {
            string fresh = m.Write(".local/share/CrashDumps/SketchUp_crash.dmp", "dump");
            string old = m.Write(".local/share/CrashDumps/SketchUp_old.dmp", "dump");
            // Forty days old, outside the 30-day window, so only the fresh dump may be listed.
            File.SetLastWriteTime(old, DateTime.Now.AddDays(-40));
            string report = m.Run();
            Assert.Contains(fresh, report);
            Assert.DoesNotContain(old, report);
            Assert.Contains("! Є свіжі крешдампи SketchUp", report);
        }
    }
}
