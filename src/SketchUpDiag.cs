/*
 * Runs a one-shot console diagnostic of a Windows machine for conditions that break SketchUp
 * plugins and their licence checks. It writes each line both to the console and to one shared
 * report buffer, and collects short problem strings as it goes. Main runs each check through Safe
 * in a fixed order, and SketchUpInstalls fills the Installs list that the last check,
 * InSketchUpProbe, picks from. That probe writes two embedded Ruby scripts into Plugins, starts
 * SketchUp, polls for the log they write and keeps its marked compact block. Main then saves the
 * report, copies a compact summary to the clipboard and opens the file's folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

/// <summary>
/// All state lives in static fields that the checks fill as they run. Report, Installs and Problems
/// are only ever appended to and never cleared, so the sequence in Main is written to run once per
/// process.
/// </summary>
class SketchUpDiag
{
    /// <summary>
    /// Holds the full report text. L appends every line here, and SaveReport writes the whole
    /// buffer out at the end. Prompts written straight to the console with Console.Write or
    /// Console.WriteLine, such as the probe's yes/no question, never reach this buffer.
    /// </summary>
    static readonly StringBuilder Report = new StringBuilder();

    // Віддалений хост, до якого ходять ліцензійні перевірки.
    const string PrimaryHost = "support-shop.example";
    /// <summary>
    /// Base URL for the system-proxy test in ProxyCheck. PrimaryHost above names the same host in
    /// the problem text that test produces.
    /// </summary>
    const string PrimaryBase = "https://support-shop.example";
    // Поріг відхилення годинника від серверного часу, після якого плагіни відхиляють доступ.
    const int MaxDriftSeconds = 300;

    static DateTime? _serverUtc;
    /// <summary>
    /// Trimmed text found between the COMPACT markers of the probe log, set by InSketchUpProbe. It
    /// stays null when the probe is skipped, the log is never written or the markers are missing,
    /// and BuildClipboardCompact then prints a fallback note instead.
    /// </summary>
    static string _compactFromProbe;

    // Хости, до яких перевіряємо DNS і пряме TLS-зʼєднання.
    static readonly string[] LicenceHosts = new string[]
    {
        "support-shop.example",
        "partner-plugin.example",
    };

    // Встановлені версії SketchUp по роках.
    static readonly List<SuInstall> Installs = new List<SuInstall>();
    /// <summary>
    /// Describes one detected SketchUp version. SketchUpInstalls builds it from a roaming profile
    /// folder, so an entry can exist with no executable found (Exe is null) and with a Plugins path
    /// that does not exist yet.
    /// </summary>
    class SuInstall
    {
        /// <summary>
        /// Four-digit year taken from the profile folder name. PickInstall compares it to choose
        /// the newest entry, and InSketchUpProbe uses it in the prompt and in the expected log file
        /// name.
        /// </summary>
        public int Year;
        /// <summary>
        /// Null when FindSketchUpExe finds nothing; InSketchUpProbe then asks the user to start
        /// SketchUp by hand.
        /// </summary>
        public string Exe;          // C:\...\SketchUp.exe
        public string Plugins;      // %APPDATA%\SketchUp\SketchUp 20XX\SketchUp\Plugins
        public string Profile;      // %APPDATA%\SketchUp\SketchUp 20XX\SketchUp
    }

    /// <summary>
    /// Short problem lines, kept in the order the checks add them and never de-duplicated. Main
    /// prints them in the summary, and BuildClipboardCompact puts them at the top of the clipboard
    /// text. An empty list means no check flagged anything.
    /// </summary>
    static readonly List<string> Problems = new List<string>();

    /// <summary>
    /// Runs the main thread in a single-threaded apartment, which the Windows Forms clipboard call
    /// in TrySetClipboard requires. On a multithreaded apartment thread SetText throws, and Main
    /// would then print the compact text instead of copying it.
    /// </summary>
    [STAThread]
    static int Main(string[] args)
    {
        // Setting the console encoding can throw when no console is attached. The empty catch
        // keeps the run going, and the Ukrainian text may then show as wrong characters while
        // still being saved correctly in the report file.
        try { Console.OutputEncoding = Encoding.UTF8; } catch {}
        // Enables TLS 1.0, 1.1 and 1.2 for the HttpWebRequest calls that ServerDate makes to read
        // a server's Date header.
        System.Net.ServicePointManager.SecurityProtocol =
            SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

        H("SketchUp Diag — діагностика SketchUp (by support-shop.example)");
        // Both the local and the UTC start time go into the report, so they can be compared with
        // the drift that ClockCheck measures later.
        L("Дата запуску (локальний час): " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss zzz"));
        L("Дата запуску (UTC):           " + DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss") + " UTC");
        L("");

        // Sections run in this order, each under its own heading. SketchUpInstalls must fill
        // Installs before InSketchUpProbe reads it. The probe comes last: it blocks on key presses
        // and can wait up to five minutes, so every other section is already in the report by
        // then.
        Safe("Система", SystemInfo);
        Safe("Встановлені версії SketchUp", SketchUpInstalls);
        Safe("Годинник", ClockCheck);
        Safe("Мережа до ліцензійних серверів", NetworkCheck);
        Safe("Проксі та політики", ProxyCheck);
        Safe("Брандмауер: правила для SketchUp", FirewallCheck);
        Safe("SketchUp: PrivatePreferences.json", PrefsCheck);
        Safe("Антивірус: Windows Defender", DefenderCheck);
        Safe("Ruby: конфлікт гема date", DateGemCheck);
        Safe("Звіти про аварійне завершення SketchUp", CrashDumps);
        Safe("Перевірка ЗСЕРЕДИНИ SketchUp (ловить старт)", InSketchUpProbe);

        H("ПІДСУМОК");
        // When no check added a problem, a single reassurance line replaces the list.
        if (Problems.Count == 0)
            L("Нічого підозрілого на боці компʼютера не знайдено. Перешліть звіт у підтримку.");
        else
        {
            foreach (string p in Problems) L("  ! " + p);
        }

        // The report is saved before the clipboard text is built, because BuildClipboardCompact
        // puts the saved file's name in its last line.
        string path = SaveReport();
        string compact = BuildClipboardCompact(path);

        // Кладемо компактну вижимку в буфер обміну — щоб її просто вставити в чат
        // (Telegram-підтримка), а не читати простирадло з консолі.
        bool copied = TrySetClipboard(compact);

        Console.WriteLine();
        Console.WriteLine("====================================================");
        // The clipboard result picks the banner line. On failure, the compact text itself is
        // printed after the banner so it can be copied by hand.
        Console.WriteLine(copied
            ? "✓ Коротку вижимку СКОПІЙОВАНО в буфер обміну."
            : "! Скопіювати в буфер не вдалося — скопіюйте текст нижче вручну.");
        Console.WriteLine("  → Вставте її (Ctrl+V) у Telegram-підтримку support-shop.example.");
        Console.WriteLine("  → Якщо попросять повний звіт — надішліть файл:");
        Console.WriteLine("    " + path);
        Console.WriteLine("====================================================");
        if (!copied)
        {
            Console.WriteLine();
            Console.WriteLine(compact);
        }

        // Opening Explorer is only a convenience. Any failure to start it is swallowed so the
        // final key prompt still appears.
        try
        {
            RevealInExplorer(path);
        }
        catch {}

        Console.WriteLine();
        Console.WriteLine("Натисніть будь-яку клавішу, щоб закрити...");
        // Waits for a key so a console window opened by double-click stays open. ReadKey throws
        // when input is redirected; the catch then lets the program end.
        try { Console.ReadKey(true); } catch {}
        // The exit code is 0 whatever the checks found; findings are reported only as text.
        return 0;
    }

    // Коротка вижимка для Telegram: проблеми компʼютера + вижимка зонда зсередини
    // SketchUp (якщо перевірка запускалася) або вказівка подивитися повний звіт.
    static string BuildClipboardCompact(string reportPath)
    {
        // Builds the clipboard text in this order: a header, the Problems list if it has entries,
        // either the probe's compact block or a note that the in-SketchUp check did not run, and
        // last the report file name.
        var sb = new StringBuilder();
        sb.AppendLine("SketchUp Diag — коротко (для Telegram)");
        if (Problems.Count > 0)
        {
            sb.AppendLine("ПРОБЛЕМИ КОМПʼЮТЕРА:");
            foreach (string p in Problems) sb.AppendLine("  ! " + p);
            sb.AppendLine();
        }
        // A null or empty probe block means the probe was skipped or its log had no COMPACT
        // markers. A fixed note then points to the full report. The probe block is appended
        // without a line end because it was trimmed, and the AppendLine below closes that line.
        if (!string.IsNullOrEmpty(_compactFromProbe))
        {
            sb.Append(_compactFromProbe.Trim());
        }
        else
        {
            sb.AppendLine("(перевірку зсередини SketchUp не запускали — стан плагінів/ліцензій у повному звіті)");
        }
        sb.AppendLine();
        // Only the file name goes into the clipboard text, without its folder path.
        sb.AppendLine("Повний звіт (файлом, якщо попросять): " + Path.GetFileName(reportPath));

        string s = sb.ToString();
        // Caps the text at 3900 characters and appends a truncation note. For example, a
        // 4200-character text keeps its first 3900 characters: the problem list at the top
        // survives, while the end of the probe block or the file name line may be cut.
        if (s.Length > 3900) s = s.Substring(0, 3900) + "\n…(обрізано; повний звіт — у файлі)";
        return s;
    }

    /// <summary>
    /// Returns false instead of throwing when the clipboard is busy or unavailable, or the thread
    /// is not STA. Main then falls back to printing the text.
    /// </summary>
    static bool TrySetClipboard(string text)
    {
        try
        {
            System.Windows.Forms.Clipboard.SetText(text);
            return true;
        }
        catch { return false; }
    }

    // ===================================================================

    static void SystemInfo()
    {
        // Reads the Windows product name, build and display version from the registry, with a
        // default when a value is missing. DisplayVersion defaults to an empty string so a missing
        // value leaves no placeholder in the line.
        string osName = RegValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "ProductName", "?");
        string build = RegValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "CurrentBuild", "?");
        string disp = RegValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "DisplayVersion", "");
        L("Windows:   " + osName + " " + disp + " (build " + build + ")");
        L("Архітектура ОС: " + (Environment.Is64BitOperatingSystem ? "64-біт" : "32-біт"));
        // IsAdmin checks the role of the current process token. Under UAC, a non-elevated run
        // therefore shows false even for an administrator account.
        L("Користувач: " + Environment.UserName + "  (адмін: " + IsAdmin() + ")");
        // The daylight-saving flag is evaluated for the current local time. Together with the zone
        // name, it helps interpret the drift that ClockCheck reports.
        L("Часовий пояс: " + TimeZoneInfo.Local.DisplayName + "  (DST зараз: " + TimeZoneInfo.Local.IsDaylightSavingTime(DateTime.Now) + ")");

        // W32Time-служба зупинена/вимкнена → годинник може дрейфувати мовчки.
        object w32 = Microsoft.Win32.Registry.GetValue(
            @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\W32Time\Parameters", "Type", "?");
        // Registry.GetValue gives null when the key is missing and the '?' default when only the
        // value is missing; both are printed as they are. Only an exact case-insensitive 'NoSync'
        // becomes a problem. Convert.ToString turns null into an empty string, which does not
        // match.
        L("Синхронізація часу (W32Time): Type=" + w32);
        if (string.Equals(Convert.ToString(w32), "NoSync", StringComparison.OrdinalIgnoreCase))
            Problems.Add("Автоматична синхронізація часу ВИМКНЕНА (W32Time Type=NoSync) — годинник може дрейфувати й ламати вхід.");

        L(".NET: " + Environment.Version + "   комп'ютер: " + Environment.MachineName);
    }

    /// <summary>
    /// Checks the built-in Administrators role for the current Windows identity. Any failure while
    /// reading the identity counts as not an administrator.
    /// </summary>
    static bool IsAdmin()
    {
        try
        {
            System.Security.Principal.WindowsIdentity id = System.Security.Principal.WindowsIdentity.GetCurrent();
            System.Security.Principal.WindowsPrincipal pr = new System.Security.Principal.WindowsPrincipal(id);
            return pr.IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
        }
        catch { return false; }
    }

    // ===================================================================

    static void SketchUpInstalls()
    {
        // Профілі %APPDATA%\SketchUp\SketchUp 20XX
        string app = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        string suRoot = Path.Combine(app, "SketchUp");
        var years = new SortedSet<int>();

        if (Directory.Exists(suRoot))
        {
            // The folder pattern needs '20' right after 'SketchUp '. The regex then takes the
            // first '20' followed by two digits, so 'SketchUp 2024 old' still gives 2024, and a
            // name without four such digits is skipped. Two folders that yield the same year
            // produce two entries.
            foreach (string d in Directory.GetDirectories(suRoot, "SketchUp 20*"))
            {
                Match m = Regex.Match(Path.GetFileName(d), @"20\d{2}");
                if (m.Success)
                {
                    int y = int.Parse(m.Value);
                    years.Add(y);
                    // The Plugins and Profile paths are derived from the folder name and are not
                    // checked for existence here. FindSketchUpExe runs once per profile and may
                    // return null.
                    var inst = new SuInstall
                    {
                        Year = y,
                        Profile = Path.Combine(d, "SketchUp"),
                        Plugins = Path.Combine(d, "SketchUp", "Plugins"),
                        Exe = FindSketchUpExe(y),
                    };
                    // Installs keeps the order in which directories were enumerated, not year
                    // order. PickInstall later searches it for the newest year.
                    Installs.Add(inst);
                }
            }
        }

        // With no profile, the section records a problem and stops. InSketchUpProbe later finds
        // Installs empty and skips itself.
        if (Installs.Count == 0)
        {
            L("Профілів SketchUp у " + suRoot + " не знайдено.");
            Problems.Add("Не знайдено жодного профілю SketchUp.");
            return;
        }

        foreach (var inst in Installs)
        {
            L("SketchUp " + inst.Year + ":");
            L("    exe:     " + (inst.Exe ?? "не знайдено (запуск доведеться робити вручну)"));
            // A missing Plugins folder is only marked in the text here; InSketchUpProbe creates it
            // before installing the probe files.
            L("    Plugins: " + inst.Plugins + (Directory.Exists(inst.Plugins) ? "" : "  (ВІДСУТНЯ)"));
            if (Directory.Exists(inst.Plugins))
            {
                int cnt = 0;
                // Counts files and folders at the top level only. An access error leaves the count
                // at 0, which then reads the same as an empty folder.
                try { cnt = Directory.GetFileSystemEntries(inst.Plugins).Length; } catch {}
                L("    елементів у Plugins: " + cnt);
            }
        }
    }

    /// <summary>
    /// Tries five sources in order and returns the first existing SketchUp.exe that fits the year,
    /// or null. For 2024 the order is: a running SketchUp process whose path contains 'SketchUp
    /// 2024'; the App Paths default value if it contains '2024'; '&lt;program
    /// files&gt;\SketchUp\SketchUp 2024\SketchUp.exe' in both program-files folders; the
    /// per-version install keys; and finally the uninstall entries.
    /// </summary>
    static string FindSketchUpExe(int year)
    {
        // 1) процес, що вже працює — найнадійніше
        try
        {
            foreach (Process p in Process.GetProcessesByName("SketchUp"))
            {
                string path = null;
                // Reading MainModule can throw for processes this process may not inspect, such as
                // ones with different bitness or higher rights. The inner catch leaves path null,
                // and that process is skipped.
                try { path = p.MainModule != null ? p.MainModule.FileName : null; } catch {}
                // The path must contain 'SketchUp <year>', so a running 2023 copy is not returned
                // for a 2024 profile.
                if (path != null && File.Exists(path) &&
                    path.IndexOf("SketchUp " + year, StringComparison.OrdinalIgnoreCase) >= 0)
                    return path;
            }
        }
        catch {}

        // 2) App Paths
        object ap = Microsoft.Win32.Registry.GetValue(
            @"HKEY_LOCAL_MACHINE\Software\Microsoft\Windows\CurrentVersion\App Paths\SketchUp.exe", "", null);
        // An empty value name reads the key's default value. The year check is a plain substring
        // test, so any existing path that contains those four digits passes.
        if (ap is string && File.Exists((string)ap) && ((string)ap).Contains(year.ToString())) return (string)ap;

        // 3) типові шляхи інсталяції
        string[] bases = new string[] {
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
        };
        // An empty folder path is skipped so Path.Combine never builds a relative candidate path.
        foreach (string b in bases)
        {
            if (string.IsNullOrEmpty(b)) continue;
            string cand = Path.Combine(b, "SketchUp", "SketchUp " + year, "SketchUp.exe");
            if (File.Exists(cand)) return cand;
        }

        // 4) реєстр SketchUp Make/Pro
        string[] hives = {
            @"HKEY_LOCAL_MACHINE\SOFTWARE\SketchUp\SketchUp " + year,
            @"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\SketchUp\SketchUp " + year,
        };
        foreach (string h in hives)
        {
            // InstallLocation is read first, and InstallDirectory only when that value is absent.
            // A missing key gives null, and any non-string value is ignored by the type test
            // below.
            object loc = Microsoft.Win32.Registry.GetValue(h, "InstallLocation", null)
                      ?? Microsoft.Win32.Registry.GetValue(h, "InstallDirectory", null);
            if (loc is string)
            {
                string cand = Path.Combine((string)loc, "SketchUp.exe");
                if (File.Exists(cand)) return cand;
            }
        }

        // 5) Uninstall — будь-яка назва (яка завгодно папка SketchUp); беремо
        // InstallLocation / DisplayIcon, але НЕ кеш інсталятора (InstallShield).
        string[] uninstHives = {
            @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
            @"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall",
        };
        // Scans the uninstall list in the main branch and then in the WOW6432Node branch,
        // returning the first hit.
        foreach (string hive in uninstHives)
        {
            string cand = ScanUninstall(hive, year);
            if (cand != null) return cand;
        }

        return null;
    }

    // Перебирає підключі Uninstall, шукає запис, що стосується SketchUp <year>, і
    // дістає шлях до SketchUp.exe — не кеш інсталятора (InstallShield…).
    static string ScanUninstall(string hivePath, int year)
    {
        try
        {
            // Splits only at the first backslash, giving the hive name and the rest of the path.
            // Any hive name other than HKEY_LOCAL_MACHINE is opened under the current user.
            string[] parts = hivePath.Split(new char[] { '\\' }, 2);
            Microsoft.Win32.RegistryKey root = parts[0] == "HKEY_LOCAL_MACHINE"
                ? Microsoft.Win32.Registry.LocalMachine : Microsoft.Win32.Registry.CurrentUser;
            // OpenSubKey gives null for a missing key, which ends the scan with null. Each subkey
            // is opened and disposed in turn.
            using (Microsoft.Win32.RegistryKey k = root.OpenSubKey(parts[1]))
            {
                if (k == null) return null;
                foreach (string sub in k.GetSubKeyNames())
                {
                    using (Microsoft.Win32.RegistryKey sk = k.OpenSubKey(sub))
                    {
                        if (sk == null) continue;
                        // Convert.ToString turns a missing DisplayName into an empty string, and
                        // that entry is skipped.
                        string name = Convert.ToString(sk.GetValue("DisplayName"));
                        if (string.IsNullOrEmpty(name)) continue;
                        // The display name must contain 'SketchUp <year>' in any letter case;
                        // entries for other years or other software are skipped.
                        if (name.IndexOf("SketchUp " + year, StringComparison.OrdinalIgnoreCase) < 0) continue;

                        // InstallLocation
                        string loc = Convert.ToString(sk.GetValue("InstallLocation"));
                        // An install folder that looks like an installer cache is ignored even
                        // when a SketchUp.exe exists in it.
                        if (!string.IsNullOrEmpty(loc) && !LooksLikeInstallerCache(loc))
                        {
                            string cand = Path.Combine(loc, "SketchUp.exe");
                            if (File.Exists(cand)) return cand;
                        }
                        // DisplayIcon
                        string icon = Convert.ToString(sk.GetValue("DisplayIcon"));
                        if (!string.IsNullOrEmpty(icon))
                        {
                            // DisplayIcon usually has the form 'path,index' and may be quoted.
                            // Splitting at the first comma and trimming quotes turns
                            // '"C:\Apps\SU\SketchUp.exe",0' into 'C:\Apps\SU\SketchUp.exe'.
                            string p = icon.Split(new char[] { ',' })[0].Trim(new char[] { '"' });
                            // The icon path must end in SketchUp.exe, so an entry whose icon is
                            // some other file falls through to the next entry.
                            if (p.EndsWith("SketchUp.exe", StringComparison.OrdinalIgnoreCase)
                                && !LooksLikeInstallerCache(p) && File.Exists(p))
                                return p;
                        }
                    }
                }
            }
        }
        catch {}
        // Any registry or I/O error ends the scan of this branch with null, and FindSketchUpExe
        // moves on to the next branch.
        return null;
    }

    /// <summary>
    /// Because &amp;&amp; binds tighter than ||, this is true when the path contains either of the
    /// first two markers, or when it contains both 'Installer' and a '$' sign. So
    /// 'C:\Installer\SketchUp.exe' alone does not match, while a path with both 'Installer' and
    /// '$PROGRAM_FILES$' does.
    /// </summary>
    static bool LooksLikeInstallerCache(string p)
    {
        return p.IndexOf("InstallShield", StringComparison.OrdinalIgnoreCase) >= 0
            || p.IndexOf("Installation Information", StringComparison.OrdinalIgnoreCase) >= 0
            || p.IndexOf("Installer", StringComparison.OrdinalIgnoreCase) >= 0
               && p.IndexOf("$", StringComparison.Ordinal) >= 0; // InstallShield $PROGRAM_FILES$-kеш
    }

    // ===================================================================

    static void ClockCheck()
    {
        L("Плагіни відхиляють доступ, якщо годинник розходиться із сервером більш ніж на " + MaxDriftSeconds + " с.");

        // Серверний час беремо з Date-хедера відповіді: один HTTP HEAD, без залежності
        // від зовнішнього NTP. HEAD до головної — щоб не качати сторінки.
        DateTime? server = ServerDate("https://support-shop.example/");
        // When the primary host gives no usable Date header, a second public site is asked. Each
        // request has an 8-second timeout, so a blocked network can add about 16 seconds here.
        if (server == null) server = ServerDate("https://www.google.com/");

        if (server == null)
        {
            L("Час сервера отримати не вдалося (мережа?) — дрейф не заміряно.");
            return;
        }
        _serverUtc = server; // Date: хедер — UTC (GMT)

        // Positive drift means the local clock is ahead. Example: local 12:07:00 against server
        // 12:00:00 gives +420 s. Since 420 exceeds the 300-second limit, a problem is added that
        // names Math.Round(420 / 60.0) = 7 minutes. The header has whole-second resolution and
        // includes request latency, so a second or two of drift is normal.
        TimeSpan drift = DateTime.UtcNow - server.Value;
        double drSec = drift.TotalSeconds;
        L("Час сервера (UTC):    " + server.Value.ToString("yyyy-MM-dd HH:mm:ss"));
        L("Час комп'ютера (UTC): " + DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss"));
        // The '+0;-0' format rounds to whole seconds and prints a leading sign. Zero drift takes
        // the 'behind' wording because the test is drSec > 0.
        L("ДРЕЙФ: " + drSec.ToString("+0;-0") + " с  (" + (drSec > 0 ? "комп'ютер спішить" : "комп'ютер відстає") + ")");

        if (Math.Abs(drSec) > MaxDriftSeconds)
            Problems.Add("ГОДИННИК розходиться із сервером на " + Math.Round(Math.Abs(drSec) / 60.0) +
                         " хв — часта причина «увійдіть знову». Увімкніть автоматичний час у Windows.");
    }

    /// <summary>
    /// Sends a HEAD request without following redirects and returns the parsed Date header, or null
    /// on any failure. The 8-second timeout and the fixed user agent apply to this one request
    /// only.
    /// </summary>
    static DateTime? ServerDate(string url)
    {
        try
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = "HEAD";
            req.Timeout = 8000;
            req.AllowAutoRedirect = false;
            req.UserAgent = "SketchUpDiag";
            using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                return ParseDate(resp.Headers["Date"]);
        }
        catch (WebException wex)
        {
            // 3xx/4xx все одно повертають Date
            HttpWebResponse r = wex.Response as HttpWebResponse;
            // Error statuses raise WebException with the response attached, so Date is still read
            // from it and the response is disposed. A timeout or DNS error has no response; using
            // with a null reference disposes nothing, and null is returned.
            using (r) return r == null ? null : ParseDate(r.Headers["Date"]);
        }
        catch { return null; }
    }

    /// <summary>
    /// Parses with the invariant culture, treating a value without a zone as UTC and then
    /// converting to UTC. A header ending in '12:00:00 GMT' yields 12:00:00 with Kind Utc. Null,
    /// empty or unparsable text gives null.
    /// </summary>
    static DateTime? ParseDate(string s)
    {
        DateTime dt;
        if (!string.IsNullOrEmpty(s) && DateTime.TryParse(s,
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal,
            out dt))
            return dt;
        return null;
    }

    // ===================================================================

    static void NetworkCheck()
    {
        // Checks every host in LicenceHosts in turn; a failure for one host does not stop the
        // checks on the next.
        foreach (string host in LicenceHosts)
        {
            NetworkCheckHost(host);
        }
    }

    /// <summary>
    /// Checks one host in two steps: DNS resolution, then a direct TCP connection to port 443 with
    /// a TLS handshake. A DNS failure records a problem and returns before any connection attempt.
    /// Any later failure is caught once and recorded as a connection problem.
    /// </summary>
    static void NetworkCheckHost(string host)
    {
        L("— " + host + " —");

        // DNS
        try
        {
            // Any resolved address counts as success; the addresses are printed in the order DNS
            // returned them.
            System.Net.IPAddress[] addrs = System.Net.Dns.GetHostAddresses(host);
            L("    DNS → " + string.Join(", ", Array.ConvertAll(addrs, a => a.ToString())));
        }
        catch (Exception ex)
        {
            L("    DNS → ПОМИЛКА: " + ex.Message);
            Problems.Add("DNS не резолвить " + host + " — інтернет/політики блокують.");
            return;
        }

        // TCP + TLS: просто відкриваємо сокет і встановлюємо TLS, читаючи сертифікат.
        try
        {
            using (System.Net.Sockets.TcpClient tcp = new System.Net.Sockets.TcpClient())
            {
                // BeginConnect plus a wait on its handle gives the connect a 5-second limit. On
                // timeout the thrown exception is reported like any other connection error, and
                // the using block disposes the client.
                var ar = tcp.BeginConnect(host, 443, null, null);
                if (!ar.AsyncWaitHandle.WaitOne(5000)) throw new Exception("таймаут 5 с");
                tcp.EndConnect(ar);
                System.Net.Sockets.NetworkStream ns = tcp.GetStream();

                // Сертифікат не відкидаємо: лише записуємо, хто його видав і які помилки.
                System.Net.Security.RemoteCertificateValidationCallback cb =
                    delegate(object s, X509Certificate cert, X509Chain chain,
                             System.Net.Security.SslPolicyErrors errors)
                    {
                        // The callback runs inside AuthenticateAsClient and logs the issuer,
                        // expiry date and policy errors. Because it returns true, the handshake
                        // continues whatever it finds, so these findings become report lines and
                        // problems rather than a failed connection.
                        X509Certificate2 c = new X509Certificate2(cert);
                        L("    TLS issuer: " + c.Issuer + "   до " + c.NotAfter.ToString("yyyy-MM-dd") +
                          "   помилки: " + errors);
                        string issuer = c.Issuer.ToLowerInvariant();
                        // A lower-cased substring match against a short list of public
                        // certificate-authority names, plus a regex for short word-bounded tokens
                        // such as 'r3' or 'e5'. Any other issuer is flagged as a possible
                        // certificate-replacing proxy or antivirus.
                        bool trusted = issuer.Contains("let's encrypt") || issuer.Contains("digicert") ||
                                       issuer.Contains("google")      || issuer.Contains("cloudflare") ||
                                       issuer.Contains("sectigo")     || issuer.Contains("globalsign") ||
                                       issuer.Contains("amazon")      || Regex.IsMatch(issuer, @"\b(r1[0-9]|r[0-9]|e[0-9]|we1|wr1)\b");
                        if (!trusted)
                            Problems.Add("TLS-сертифікат " + host + " видано незвичним центром (" + c.Issuer + ") — " +
                                         "схоже на проксі/антивірус із підміною сертифіката. Ruby у SketchUp такому не довіряє.");
                        // Chain and name errors are flagged separately from the issuer test, so a
                        // listed issuer with a broken chain still adds a problem.
                        if (errors != System.Net.Security.SslPolicyErrors.None)
                            Problems.Add("Ланцюжок сертифіката " + host + " не проходить перевірку: " + errors);
                        return true;
                    };

                // With leaveOpen false, disposing the SslStream also closes the NetworkStream it
                // wraps; the outer using then disposes the TcpClient.
                bool leaveOpen = false;
                using (System.Net.Security.SslStream ssl = new System.Net.Security.SslStream(ns, leaveOpen, cb))
                {
                    // Passing the host name makes TLS send it for server-name selection and check
                    // the certificate against it. A mismatch appears among the callback's errors
                    // instead of failing here.
                    ssl.AuthenticateAsClient(host);
                    L("    TLS: " + ssl.SslProtocol + " — зʼєднання встановлено");
                }
            }
        }
        catch (Exception ex)
        {
            // Timeouts, refused connections and handshake failures all end up here, with the
            // exception message as the only detail.
            L("    TCP/TLS → ПОМИЛКА: " + ex.Message);
            Problems.Add("Пряме HTTPS-зʼєднання з " + host + " не вдалося: " + ex.Message);
        }
    }
    // ===================================================================

    static void ProxyCheck()
    {
        // Системний проксі, який би бачив .NET. Ruby у SketchUp його НЕ читає.
        try
        {
            // Asks for the system proxy that .NET would use for PrimaryBase. When the target is
            // not bypassed, GetProxy returns the proxy's URI. A result that differs from the
            // target URI means traffic goes through a proxy, and a problem is added. GetProxy is
            // called again just to build the message text.
            System.Net.IWebProxy sys = System.Net.WebRequest.GetSystemWebProxy();
            Uri target = new Uri(PrimaryBase);
            bool bypass = sys.IsBypassed(target);
            L("Системний проксі для " + PrimaryBase + ": " + (bypass ? "не використовується" : sys.GetProxy(target).ToString()));
            if (!bypass && sys.GetProxy(target) != target)
                Problems.Add("Трафік до " + PrimaryHost + " іде через проксі " + sys.GetProxy(target) +
                             " — Ruby у SketchUp системний проксі НЕ читає автоматично.");
        }
        catch (Exception ex) { L("Системний проксі: помилка " + ex.Message); }

        // Групові політики, які задають проксі, PAC або блокують мережу
        Reg("Політика проксі (HKLM)", @"HKEY_LOCAL_MACHINE\Software\Policies\Microsoft\Windows\CurrentVersion\Internet Settings",
            "ProxyEnable", "ProxyServer", "AutoConfigURL");
        // Only the policy line above can raise a problem, because Reg flags labels that start with
        // the policy word; this per-user settings line is report-only.
        Reg("IE/WinINET (HKCU)",   @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Internet Settings",
            "ProxyEnable", "ProxyServer", "AutoConfigURL");

        // netsh winhttp
        L("netsh winhttp show proxy:");
        // netsh output is read through Run with the encoding set there. If netsh cannot be
        // started, its error text is printed as one line.
        string ws = Run("netsh", "winhttp show proxy");
        // Splitting on '\n' leaves the '\r' of Windows line endings at the end of each line. Trim
        // for the blank test and TrimEnd for output remove it.
        foreach (string ln in ws.Split(new char[] { '\n' }))
            if (ln.Trim().Length > 0) L("    " + ln.TrimEnd());

        // Змінні середовища проксі — Ruby у SketchUp їх читає.
        string[] envs = { "HTTP_PROXY", "HTTPS_PROXY", "http_proxy", "https_proxy", "NO_PROXY" };
        // Environment variable names are case-insensitive on Windows, so a set HTTP_PROXY is also
        // found as http_proxy. That variable then produces two report lines and two problems.
        // NO_PROXY alone also counts as a problem.
        foreach (string e in envs)
        {
            string v = Environment.GetEnvironmentVariable(e);
            if (!string.IsNullOrEmpty(v))
            {
                L("ENV " + e + "=" + v);
                Problems.Add("Змінна середовища " + e + " задана — Ruby у SketchUp її ЧИТАЄ і піде через цей проксі.");
            }
        }
    }

    /// <summary>
    /// Reads each named value under one key and prints the ones that exist as name=value pairs
    /// separated by two spaces, or a 'nothing set' text. Under a label starting with the policy
    /// word, any found value adds one problem, even ProxyEnable=0.
    /// </summary>
    static void Reg(string label, string key, params string[] names)
    {
        List<string> vals = new List<string>();
        foreach (string n in names)
        {
            object v = Microsoft.Win32.Registry.GetValue(key, n, null);
            if (v != null) vals.Add(n + "=" + v);
        }
        L(label + ": " + (vals.Count == 0 ? "нічого не задано" : string.Join("  ", vals.ToArray())));
        if (label.StartsWith("Політика") && vals.Count > 0)
            Problems.Add(label + " задає проксі/обмеження — діють корпоративні політики мережі.");
    }

    /// <summary>
    /// Returns the value as text, or dflt when the key or the value is missing.
    /// </summary>
    static string RegValue(string key, string name, string dflt)
    {
        object v = Microsoft.Win32.Registry.GetValue(key, name, null);
        return v == null ? dflt : v.ToString();
    }

    // ===================================================================

    static void FirewallCheck()
    {
        // Dumps every outbound rule in verbose form. Run's 'помилка' prefix means netsh itself
        // could not be started, and that line is reported alone.
        string r = Run("netsh", @"advfirewall firewall show rule name=all dir=out verbose");
        if (r.StartsWith("помилка")) { L(r); return; }

        List<string> blocks = new List<string>();
        // Parser state for the rule being read: its name, whether its action line says block, and
        // whether any other line mentions sketchup.
        string name = null; bool action = false, match = false;

        foreach (string raw in r.Split(new char[] { '\n' }))
        {
            string line = raw.Trim();
            // Rule-name lines are recognised by English, Russian or Ukrainian prefixes. netsh
            // output in another language yields no rules, so the section reports no blocking rule.
            if (line.StartsWith("Rule Name:") || line.StartsWith("Имя правила:") || line.StartsWith("Ім'я правила:"))
            {
                // A new name line closes the previous rule, which is recorded only if it both
                // blocks and mentions sketchup. Example: 'Rule Name: X', 'Program:
                // C:\...\SketchUp.exe' and 'Action: Block' record X once the next name line or the
                // end of output arrives. The state then resets for the new rule.
                if (name != null && action && match) blocks.Add(name);
                // The rule name is everything after the first colon, trimmed.
                name = line.Substring(line.IndexOf(':') + 1).Trim();
                action = false; match = false;
            }
            else if (line.IndexOf("Action:", StringComparison.OrdinalIgnoreCase) == 0 ||
                     line.IndexOf("Действие:", StringComparison.OrdinalIgnoreCase) == 0 ||
                     line.IndexOf("Дія:",     StringComparison.OrdinalIgnoreCase) == 0)
            {
                // The action counts as blocking when the line contains 'Block' or the Cyrillic
                // block stem. 'Action: Block' sets the flag and 'Action: Allow' clears it.
                action = line.IndexOf("Block", StringComparison.OrdinalIgnoreCase) >= 0 ||
                         line.IndexOf("Блок", StringComparison.OrdinalIgnoreCase) >= 0;
            }
            else
            {
                // Any other line that mentions sketchup marks the rule, for example a program path
                // ending in SketchUp.exe. Name lines are handled above and never set this flag, so
                // a rule merely named after SketchUp with no such line is not counted.
                if (line.IndexOf("sketchup", StringComparison.OrdinalIgnoreCase) >= 0) match = true;
            }
        }
        // The last rule has no following name line to close it, so it is checked once more after
        // the loop.
        if (name != null && action && match) blocks.Add(name);

        if (blocks.Count == 0)
        {
            L("Вихідних правил, що БЛОКУЮТЬ SketchUp, не знайдено.");
            return;
        }
        foreach (string b in blocks) L("    БЛОКУЄ: " + b);
        Problems.Add("Брандмауер має вихідні правила, що блокують SketchUp: " + string.Join("; ", blocks.ToArray()));
    }

    // ===================================================================

    static void PrefsCheck()
    {
        // Looks in the local, non-roaming application data folder, which differs from the roaming
        // folder used by SketchUpInstalls. A missing root adds a problem and ends the section.
        string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        string root = Path.Combine(local, "SketchUp");
        if (!Directory.Exists(root))
        {
            L("Папки " + root + " нема.");
            Problems.Add("Не знайдено профіль SketchUp у " + root);
            return;
        }
        // Each 'SketchUp 20*' folder is checked for SketchUp\PrivatePreferences.json. A missing
        // file is only noted, not flagged as a problem.
        foreach (string d in Directory.GetDirectories(root, "SketchUp 20*"))
        {
            string pp = Path.Combine(d, "SketchUp", "PrivatePreferences.json");
            L(Path.GetFileName(d) + ":");
            if (!File.Exists(pp))
            {
                L("    PrivatePreferences.json відсутній");
                continue;
            }
            // Size, modification time and the read-only flag come from FileInfo without opening
            // the file.
            FileInfo fi = new FileInfo(pp);
            L("    " + pp);
            L("    розмір: " + fi.Length + " б   змінено: " + fi.LastWriteTime.ToString("yyyy-MM-dd HH:mm") +
              "   read-only: " + fi.IsReadOnly);
            // The attribute test and the write test below are separate, so a read-only file
            // normally adds two problems.
            if (fi.IsReadOnly)
                Problems.Add(pp + " має атрибут «тільки читання» — SketchUp не збереже вхід.");

            // Спроба відкрити на запис
            try
            {
                // Opens the existing file for reading and writing and closes it at once without
                // writing anything. FileMode.Open makes a missing file fail instead of creating
                // it, and FileShare.ReadWrite allows other readers and writers while it is open.
                using (FileStream fs = new FileStream(pp, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite)) { }
                L("    запис: доступний");
            }
            catch (Exception ex)
            {
                L("    запис: НЕДОСТУПНИЙ — " + ex.Message);
                Problems.Add("Нема прав на запис у " + pp + " — вхід не збережеться між сесіями.");
            }
        }
    }

    // ===================================================================

    static void DefenderCheck()
    {
        // Windows Defender пише події «Microsoft-Windows-Windows Defender/Operational» 1116/1117,
        // коли знайшов/вилікував загрозу. Там є шлях файлу — видно, ЩО саме Defender зʼїдає.
        List<string> hits = new List<string>();
        try
        {
            string query = "*[System[(EventID=1116 or EventID=1117)]]";
            System.Diagnostics.Eventing.Reader.EventLogQuery q =
                new System.Diagnostics.Eventing.Reader.EventLogQuery(
                    "Microsoft-Windows-Windows Defender/Operational",
                    System.Diagnostics.Eventing.Reader.PathType.LogName, query);
            // The reader returns the newest events first, so the 40-hit cap below keeps the most
            // recent matches.
            q.ReverseDirection = true;
            using (System.Diagnostics.Eventing.Reader.EventLogReader rdr =
                new System.Diagnostics.Eventing.Reader.EventLogReader(q))
            {
                System.Diagnostics.Eventing.Reader.EventRecord rec;
                while ((rec = rdr.ReadEvent()) != null)
                {
                    using (rec)
                    {
                        // Joins all event properties with ' | ', so the path regex below can stop
                        // at the boundary between two properties.
                        List<string> parts = new List<string>();
                        foreach (System.Diagnostics.Eventing.Reader.EventProperty p in rec.Properties)
                            parts.Add(Convert.ToString(p.Value));
                        string all = string.Join(" | ", parts.ToArray());

                        // Events with no backslash or forward-slash Plugins segment are skipped;
                        // the test ignores letter case.
                        if (all.IndexOf(@"\Plugins\", StringComparison.OrdinalIgnoreCase) < 0 &&
                            all.IndexOf(@"/Plugins/", StringComparison.OrdinalIgnoreCase) < 0)
                            continue;

                        // Takes the first drive-letter path that runs through a Plugins folder, up
                        // to the next '|' or ';'. For 'C:\Data\Plugins\x\y.rb | 2' the match is
                        // 'C:\Data\Plugins\x\y.rb ', and Trim below removes the trailing space.
                        Match m = Regex.Match(all, @"[A-Za-z]:[\\/][^|]*Plugins[\\/][^|;]*", RegexOptions.IgnoreCase);
                        hits.Add((rec.TimeCreated.HasValue ? rec.TimeCreated.Value.ToString("yyyy-MM-dd HH:mm") : "?") +
                                 "  #" + rec.Id + "  " + (m.Success ? m.Value.Trim() : "(шлях не розібрано)"));
                        // Once 40 hits are kept, the break leaves the read loop, and the using
                        // blocks dispose the record and the reader.
                        if (hits.Count >= 40) break;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Any failure while opening or reading the log ends the section with one line and no
            // problem entry.
            L("Журнал Windows Defender прочитати не вдалося: " + ex.Message +
              " (інший антивірус або нема прав).");
            return;
        }

        if (hits.Count == 0)
        {
            L("Windows Defender не спрацьовував на файли в Plugins.");
            return;
        }
        foreach (string h in hits) L("    " + h);
        // One problem sums up all hits with their count; the lines above give each hit's time,
        // event id and path.
        Problems.Add("Windows Defender спрацьовував на файли плагінів (" + hits.Count +
                     ") — додайте теку Plugins у винятки, інакше файли знову зникнуть.");
    }

    // ===================================================================

    static void DateGemCheck()
    {
        // Сторонній гем "date" для Ruby 3.x ламає require 'time' у SketchUp.
        L("Сторонній гем `date` для Ruby 3.x ламає завантаження часу в SketchUp (LoadError).");
        // Кандидати — користувацькі теки гемів для Ruby 3.x
        string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // Only per-user gem folders for Ruby 3.2.0 and 3.4.0 are checked, in both the .local/share
        // layout and the .gem layout. Every 'date-*' folder found adds its own report line and its
        // own problem.
        string[] candidates = new string[]
        {
            Path.Combine(home, ".local", "share", "gem", "ruby", "3.2.0", "gems"),
            Path.Combine(home, ".gem", "ruby", "3.2.0", "gems"),
            Path.Combine(home, ".local", "share", "gem", "ruby", "3.4.0", "gems"),
            Path.Combine(home, ".gem", "ruby", "3.4.0", "gems"),
        };
        bool found = false;
        foreach (string c in candidates)
        {
            if (!Directory.Exists(c)) continue;
            foreach (string d in Directory.GetDirectories(c, "date-*"))
            {
                found = true;
                L("    знайдено: " + d);
                Problems.Add("Користувацький гем " + Path.GetFileName(d) + " — може ламати require 'time' у плагінах. Видалити папку.");
            }
        }
        if (!found) L("    сторонніх гемів date не знайдено");
    }

    // ===================================================================

    static void CrashDumps()
    {
        // Searches the top level of the local CrashDumps folder, the local Temp folder and each
        // roaming 'SketchUp 20*' profile folder.
        string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var roots = new List<string>();
        roots.Add(Path.Combine(local, "CrashDumps"));
        roots.Add(Path.Combine(local, "Temp"));

        string app = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        string suRoot = Path.Combine(app, "SketchUp");
        // Each profile folder itself is searched, not the SketchUp subfolder inside it.
        if (Directory.Exists(suRoot))
            roots.AddRange(Directory.GetDirectories(suRoot, "SketchUp 20*"));

        int shown = 0;
        foreach (string root in roots)
        {
            if (!Directory.Exists(root)) continue;
            try
            {
                // Only files directly inside each folder are read. An access error stops the rest
                // of that folder, and the scan moves on to the next one.
                foreach (string f in Directory.GetFiles(root, "*", SearchOption.TopDirectoryOnly))
                {
                    string n = Path.GetFileName(f).ToLowerInvariant();
                    if (!n.Contains("sketchup")) continue;
                    // The lower-cased name must contain 'sketchup' and either end in .dmp or .mdmp
                    // or contain one of the two crash markers. For example,
                    // 'sketchup_crash_01.txt' counts through its 'crash' part, while
                    // 'sketchup.log' is skipped.
                    if (!(n.EndsWith(".dmp") || n.EndsWith(".mdmp") || n.Contains("crash") || n.Contains("bugsplat")))
                        continue;
                    FileInfo fi = new FileInfo(f);
                    // Age is measured from the last write time in local time, so a file written 31
                    // days ago is skipped.
                    if (fi.LastWriteTime < DateTime.Now.AddDays(-30)) continue;
                    L("    " + fi.LastWriteTime.ToString("yyyy-MM-dd HH:mm") + "  " + f + "  (" + (fi.Length / 1024) + " КБ)");
                    // The counter is incremented before the test, so listing the 20th file stops
                    // the inner loop, and the check after the try then stops the outer loop too.
                    if (++shown >= 20) break;
                }
            }
            catch {}
            if (shown >= 20) break;
        }
        // A single listed dump is enough to add the crash-dump problem.
        if (shown == 0)
            L("    свіжих крешдампів SketchUp (за 30 днів) не знайдено");
        else
            Problems.Add("Є свіжі крешдампи SketchUp — додайте їх до звернення (шляхи вище).");
    }

    // ===================================================================
    // Промацування ЗСЕРЕДИНИ SketchUp: зонд з ПЕРШОЇ миті звантаження.
    // ===================================================================

    // Імена файлів зонда в Plugins.
    const string ShimName = "!su_diag_shim.rb";   // префікс «!» -> тягнеться головним серед плагінів
    /// <summary>
    /// File name of the full report module that is written next to the shim. Its path contains a
    /// Plugins folder, so the module's load-time code only adds a menu item and does not open its
    /// window. When the shim's timer fires, it checks whether the module is defined: if so, it
    /// calls build_report and build_compact; if not, it logs a note.
    /// </summary>
    const string CoreName = "sketchup_diag.rb";   // справжній збирач звіту
    // Скільки секунд чекати на завершення зонда.
    const int ProbeTimeoutSeconds = 300;

    // Стартовий зонд: пише лог із першої миті завантаження SketchUp.
    const string ShimSource =
        "# encoding: UTF-8\n" +
        "# frozen_string_literal: true\n" +
        "#\n" +
        "# SketchUp Diag — LOAD-FIRST стартовий зонд (shim).\n" +
        "#\n" +
        "# Встановлюється дирижером (SketchUpDiag.exe) у Plugins під імʼям «!su_diag_shim.rb»\n" +
        "# — символ «!» (0x21) у відсортованому переліку NTFS стоїть ПЕРШИМ, тож SketchUp\n" +
        "# виконує цей файл РАНІШЕ за всі інші плагіни. Саме тому зонд ловить те, що\n" +
        "# звичайний одноразовий звіт пропускає:\n" +
        "#   • помилки завантаження (LoadError / NameError / синтаксис) БУДЬ-ЯКОГО плагіна,\n" +
        "#     що вантажиться після нас;\n" +
        "#   • краш SketchUp ПОСЕРЕД завантаження — бо ми пишемо на диск НЕПЕРЕРВНО (flush\n" +
        "#     після кожного рядка), і файл лишається навіть якщо процес помер.\n" +
        "#\n" +
        "# Нічого не змінює в плагінах. Дирижер видаляє цей файл після збору звіту; якщо\n" +
        "# він раптом лишився — його можна просто видалити, на роботу SketchUp не впливає.\n" +
        "#\n" +
        "# Формат логу читає SketchUpDiag.exe. Маркери: «READY» (зонд став), рядки подій,\n" +
        "# «=== FULL REPORT ===» (повний звіт модуля, якщо є), «DONE» (завершено штатно).\n" +
        "\n" +
        "module SuDiagShim\n" +
        "  # Куди писати. LOCALAPPDATA стабільний і доступний на запис; у крайньому разі — Temp.\n" +
        "  def self.log_path\n" +
        "    base = ENV[\"LOCALAPPDATA\"] || ENV[\"TMP\"] || ENV[\"TEMP\"] || Dir.home\n" +
        "    dir = File.join(base, \"SketchUpDiag\")\n" +
        "    (Dir.mkdir(dir) rescue nil) unless File.directory?(dir)\n" +
        "    year = (Sketchup.version.to_s.split(\".\").first.to_i rescue 0)\n" +
        "    File.join(dir, \"startup_#{year >= 1 ? 2000 + year : 'x'}.log\")\n" +
        "  rescue StandardError\n" +
        "    File.join(Dir.home, \"su_diag_startup.log\")\n" +
        "  end\n" +
        "\n" +
        "  # ── безпечний запис із негайним flush ───────────────────────────────────────\n" +
        "  def self.w(line)\n" +
        "    @log.write(\"#{line}\\n\")\n" +
        "    @log.flush\n" +
        "  rescue Exception\n" +
        "    nil\n" +
        "  end\n" +
        "\n" +
        "  # Теє (дублює) потік у лог, нічого не ламаючи в оригінальному виводі.\n" +
        "  class Tee\n" +
        "    def initialize(io, shim, tag)\n" +
        "      @io = io\n" +
        "      @shim = shim\n" +
        "      @tag = tag\n" +
        "    end\n" +
        "\n" +
        "    def write(*a)\n" +
        "      begin\n" +
        "        s = a.join\n" +
        "        @shim.tee(@tag, s) unless s.to_s.strip.empty?\n" +
        "      rescue Exception\n" +
        "      end\n" +
        "      @io.write(*a)\n" +
        "    end\n" +
        "\n" +
        "    # puts/print на самому потоці ($stderr.puts) теж ідуть через write, тобто в лог\n" +
        "    def puts(*a); write(a.empty? ? \"\\n\" : a.flatten.map { |x| x.to_s.end_with?(\"\\n\") ? x.to_s : \"#{x}\\n\" }.join); nil; end\n" +
        "    def print(*a); write(a.join); nil; end\n" +
        "    def method_missing(n, *a, &b); @io.send(n, *a, &b); end\n" +
        "    def respond_to_missing?(n, inc = false); @io.respond_to?(n, inc); end\n" +
        "  end\n" +
        "\n" +
        "  def self.tee(tag, s)\n" +
        "    s.to_s.each_line do |ln|\n" +
        "      c = ln.chomp\n" +
        "      w(\"  #{tag}| #{c}\")\n" +
        "      # утримуємо для компактної вижимки (обмежений буфер)\n" +
        "      (@errbuf ||= []) << \"#{tag}| #{c}\" unless c.strip.empty?\n" +
        "      @errbuf.shift while @errbuf.size > 120\n" +
        "    end\n" +
        "  rescue Exception\n" +
        "    nil\n" +
        "  end\n" +
        "\n" +
        "  def self.captured_errors\n" +
        "    @errbuf || []\n" +
        "  end\n" +
        "\n" +
        "  def self.start\n" +
        "    @log = File.open(log_path, \"w:utf-8\")\n" +
        "    @log.sync = true\n" +
        "    @started = Time.now\n" +
        "    w \"==== SketchUp Diag STARTUP SHIM ====\"\n" +
        "    w \"READY #{Time.now.utc.strftime('%Y-%m-%d %H:%M:%S')} UTC\"\n" +
        "    w \"sketchup=#{(Sketchup.version rescue '?')} ruby=#{RUBY_VERSION} platform=#{RUBY_PLATFORM}\"\n" +
        "    w \"plugins=#{(Sketchup.find_support_file('Plugins') rescue '?')}\"\n" +
        "    w \"features at shim start: #{$LOADED_FEATURES.size}\"  # ~мало = ми справді перші\n" +
        "\n" +
        "    # Перехоплюємо stderr І stdout з ПЕРШОЇ миті: SketchUp друкує помилки\n" +
        "    # завантаження плагінів саме туди (червоний текст у консолі), з бектрейсом —\n" +
        "    # по ньому видно, на якому файлі впало. Пишемо з негайним flush, тож навіть\n" +
        "    # краш посеред завантаження лишає лог на диску.\n" +
        "    @orig_err = $stderr\n" +
        "    @orig_out = $stdout\n" +
        "    $stderr = Tee.new($stderr, self, \"stderr\")\n" +
        "    $stdout = Tee.new($stdout, self, \"stdout\")\n" +
        "\n" +
        "    # Наприкінці завантаження — зводимо підсумок і, якщо поряд є повний модуль\n" +
        "    # SketchUpDiag, додаємо його звіт. Таймер працює на головному потоці.\n" +
        "    UI.start_timer(30, false) { finish }\n" +
        "    w \"stream capture armed; waiting for load to settle (30s)\"\n" +
        "  rescue Exception => e\n" +
        "    emergency(\"start failed: #{e.class}: #{e.message}\")\n" +
        "  end\n" +
        "\n" +
        "  def self.finish\n" +
        "    return if @finished\n" +
        "    @finished = true\n" +
        "    w \"=== load settled after #{(Time.now - @started).round(1)}s ===\"\n" +
        "    $stderr = @orig_err if @orig_err\n" +
        "    $stdout = @orig_out if @orig_out\n" +
        "\n" +
        "    # повний звіт модуля (живий стан), якщо він поряд і завантажився\n" +
        "    if defined?(SketchUpDiag) && SketchUpDiag.respond_to?(:build_report)\n" +
        "      w \"\"\n" +
        "      w \"=== FULL REPORT ===\"\n" +
        "      begin\n" +
        "        SketchUpDiag.build_report.each_line { |ln| @log.write(ln) }\n" +
        "        @log.write(\"\\n\")\n" +
        "        @log.flush\n" +
        "      rescue Exception => e\n" +
        "        w \"full report failed: #{e.class}: #{e.message}\"\n" +
        "      end\n" +
        "      # компактна вижимка для Telegram — у розмічений блок, щоб дирижер\n" +
        "      # (SketchUpDiag.exe) поклав саме її в буфер обміну.\n" +
        "      if SketchUpDiag.respond_to?(:build_compact)\n" +
        "        begin\n" +
        "          w \"\"\n" +
        "          w \"=== COMPACT ===\"\n" +
        "          SketchUpDiag.build_compact(extra_errors: captured_errors).each_line { |ln| @log.write(ln) }\n" +
        "          @log.write(\"\\n\")\n" +
        "          w \"=== END COMPACT ===\"\n" +
        "          @log.flush\n" +
        "        rescue Exception => e\n" +
        "          w \"compact failed: #{e.class}: #{e.message}\"\n" +
        "        end\n" +
        "      end\n" +
        "    else\n" +
        "      w \"(модуль SketchUpDiag недоступний — лише стартовий лог)\"\n" +
        "    end\n" +
        "\n" +
        "    w \"\"\n" +
        "    w \"DONE #{Time.now.utc.strftime('%Y-%m-%d %H:%M:%S')} UTC\"\n" +
        "    @log.flush\n" +
        "    @log.close rescue nil\n" +
        "  rescue Exception => e\n" +
        "    emergency(\"finish failed: #{e.class}: #{e.message}\")\n" +
        "  end\n" +
        "\n" +
        "  def self.emergency(msg)\n" +
        "    File.open(File.join(Dir.home, \"su_diag_shim_error.log\"), \"a\") { |f| f.puts msg }\n" +
        "  rescue Exception\n" +
        "    nil\n" +
        "  end\n" +
        "end\n" +
        "\n" +
        "begin\n" +
        "  SuDiagShim.start\n" +
        "rescue Exception => e\n" +
        "  begin\n" +
        "    File.open(File.join(Dir.home, \"su_diag_shim_error.log\"), \"a\") { |f| f.puts \"shim top-level: #{e.class}: #{e.message}\" }\n" +
        "  rescue Exception\n" +
        "  end\n" +
        "end\n" +
        "nil\n";

    // Повний модуль звіту, який зонд викликає після завантаження.
    const string CoreSource =
        "# encoding: UTF-8\n" +
        "# frozen_string_literal: true\n" +
        "#\n" +
        "# SketchUp Diag — діагностика плагінів / ліцензій / пакування для підтримки.\n" +
        "#\n" +
        "# Навіщо: замість того, щоб по тікету витягувати з користувача помилки консолі,\n" +
        "# стан завантаження плагінів, вік токена/оренди й типи пакування — користувач\n" +
        "# запускає цей інструмент, і він збирає все в один звіт, який треба переслати.\n" +
        "#\n" +
        "# Два режими запуску одним файлом:\n" +
        "#   1) ВСТАВКА в Ruby Console (Вікно → Консоль Ruby): скрипт одразу будує звіт і\n" +
        "#      показує віконце з кнопками «Скопіювати» / «Зберегти на Робочий стіл».\n" +
        "#   2) ВСТАНОВЛЕННЯ як розширення (покласти файл у Plugins): додає команду в меню\n" +
        "#      «Розширення → SketchUp Diag», нічого не робить до натискання.\n" +
        "#\n" +
        "# Безпечно й лише ЧИТАЄ: нічого не встановлює, не видаляє й не змінює. Токени,\n" +
        "# machine_id та інші секрети у звіт НЕ потрапляють (лише факт наявності й маска).\n" +
        "#\n" +
        "# Windows-first. Усе обгорнуто rescue — інструмент НІКОЛИ не має впасти разом зі\n" +
        "# SketchUp. macOS-шляхи теж враховані, щоб той самий файл працював і на Mac.\n" +
        "#\n" +
        "# Компаньйон для проблем мережі/годинника/антивірусу (окремо, поза SketchUp):\n" +
        "#   ObnebexDiag.exe (Windows) / ObnebexDiag.command (macOS) — ті перевірки звідси не видно.\n" +
        "\n" +
        "module SketchUpDiag\n" +
        "  VERSION = \"1.0.0\"\n" +
        "\n" +
        "  # ── канонізація слага: байт-у-байт як у пакері та на сервері (token_auth._norm_slug)\n" +
        "  # lowercase + лишити тільки [a-z0-9]. 'ok_exploded_view' → 'okexplodedview'.\n" +
        "  def self.canon_slug(s)\n" +
        "    s.to_s.downcase.gsub(/[^a-z0-9]/, \"\")\n" +
        "  end\n" +
        "\n" +
        "  # ── безпечний збирач рядків звіту ────────────────────────────────────────────\n" +
        "  class Report\n" +
        "    def initialize\n" +
        "      @lines = []\n" +
        "    end\n" +
        "\n" +
        "    def l(s = \"\")\n" +
        "      @lines << s.to_s\n" +
        "      nil\n" +
        "    end\n" +
        "\n" +
        "    def h(title)\n" +
        "      l \"\"\n" +
        "      l \"=== #{title} ===\"\n" +
        "    end\n" +
        "\n" +
        "    def to_s\n" +
        "      @lines.join(\"\\n\")\n" +
        "    end\n" +
        "  end\n" +
        "\n" +
        "  # ── маска секрету: лишаємо хвіст/голову, решту ховаємо ────────────────────────\n" +
        "  def self.mask(v)\n" +
        "    s = v.to_s\n" +
        "    return \"****\" if s.length <= 8\n" +
        "    \"#{s[0, 4]}…#{s[-4, 4]} (#{s.length} симв.)\"\n" +
        "  end\n" +
        "\n" +
        "  # ── безпечний виклик блоку: будь-який виняток → рядок «(помилка …)» ───────────\n" +
        "  def self.safe(rep, title)\n" +
        "    rep.h(title)\n" +
        "    yield rep\n" +
        "  rescue Exception => e\n" +
        "    rep.l \"  (розділ впав: #{e.class}: #{e.message})\"\n" +
        "  ensure\n" +
        "    nil\n" +
        "  end\n" +
        "\n" +
        "  # ── час у читабельному UTC ────────────────────────────────────────────────────\n" +
        "  def self.fmt_time(epoch)\n" +
        "    return \"?\" if epoch.nil? || epoch.to_i <= 0\n" +
        "    Time.at(epoch.to_i).utc.strftime(\"%Y-%m-%d %H:%M:%S UTC\")\n" +
        "  rescue StandardError\n" +
        "    \"?\"\n" +
        "  end\n" +
        "\n" +
        "  def self.human_age(seconds)\n" +
        "    s = seconds.to_i\n" +
        "    return \"#{s} с\" if s < 60\n" +
        "    return \"#{s / 60} хв\" if s < 3600\n" +
        "    return \"#{(s / 3600.0).round(1)} год\" if s < 86_400\n" +
        "    \"#{(s / 86_400.0).round(1)} діб\"\n" +
        "  rescue StandardError\n" +
        "    \"?\"\n" +
        "  end\n" +
        "\n" +
        "  # ── корінь профілю SketchUp (де лежать Plugins і PrivatePreferences.json) ─────\n" +
        "  # Windows:  %APPDATA%\\SketchUp\\SketchUp 20XX\\SketchUp\\  (Plugins тут)\n" +
        "  #           %LOCALAPPDATA%\\SketchUp\\SketchUp 20XX\\SketchUp\\  (PrivatePreferences.json тут)\n" +
        "  # macOS:    ~/Library/Application Support/SketchUp 20XX/SketchUp/\n" +
        "  def self.plugins_dir\n" +
        "    # найнадійніше — спитати в самого SketchUp\n" +
        "    p = (Sketchup.find_support_file(\"Plugins\") rescue nil)\n" +
        "    return p if p && File.directory?(p)\n" +
        "    nil\n" +
        "  rescue StandardError\n" +
        "    nil\n" +
        "  end\n" +
        "\n" +
        "  # Рік версії SketchUp («2026») з Sketchup.version («26.2.243» → 2026).\n" +
        "  def self.su_year\n" +
        "    v = (Sketchup.version.to_s.split(\".\").first.to_i rescue 0)\n" +
        "    v >= 1 ? 2000 + v : nil\n" +
        "  rescue StandardError\n" +
        "    nil\n" +
        "  end\n" +
        "\n" +
        "  def self.windows?\n" +
        "    RUBY_PLATFORM =~ /mswin|mingw/ ? true : false\n" +
        "  end\n" +
        "\n" +
        "  # Dir.glob трактує '\\' як екранування — на Windows шляхи з APPDATA ламають glob.\n" +
        "  # Переводимо роздільники у '/' тільки для патерна glob (не для File-операцій).\n" +
        "  def self.glob_safe(path)\n" +
        "    path.to_s.tr(\"\\\\\", \"/\")\n" +
        "  end\n" +
        "\n" +
        "  # PrivatePreferences.json: на Windows — у LOCALAPPDATA, не поряд із Plugins.\n" +
        "  def self.private_prefs_path\n" +
        "    year = su_year\n" +
        "    if windows?\n" +
        "      base = ENV[\"LOCALAPPDATA\"]\n" +
        "      return nil unless base && year\n" +
        "      File.join(base, \"SketchUp\", \"SketchUp #{year}\", \"SketchUp\", \"PrivatePreferences.json\")\n" +
        "    else\n" +
        "      File.join(Dir.home, \"Library\", \"Application Support\", \"SketchUp #{year}\", \"SketchUp\", \"PrivatePreferences.json\")\n" +
        "    end\n" +
        "  rescue StandardError\n" +
        "    nil\n" +
        "  end\n" +
        "\n" +
        "  # ── читання машинного типу з нативного файлу (.so = PE/DLL, .bundle = Mach-O) ──\n" +
        "  # Лише перші байти; жодного завантаження коду.\n" +
        "  def self.native_arch(path)\n" +
        "    File.open(path, \"rb\") do |f|\n" +
        "      head = f.read(4).to_s\n" +
        "      # Mach-O (macOS .bundle) — magic буває big- і little-endian\n" +
        "      be = head.unpack1(\"N\") rescue nil\n" +
        "      # thin 64-bit: feedfacf (BE) / cffaedfe (LE, звичайний випадок на диску)\n" +
        "      if be == 0xfeedfacf || be == 0xcffaedfe then return \"mach-o 64 (#{macho_cpu(f, be == 0xcffaedfe)})\" end\n" +
        "      if be == 0xfeedface || be == 0xcefaedfe then return \"mach-o 32\" end\n" +
        "      # fat/universal: cafebabe (BE) / bebafeca (LE)\n" +
        "      if be == 0xcafebabe || be == 0xbebafeca then return \"mach-o fat (universal)\" end\n" +
        "      # PE (Windows .so насправді DLL): 'MZ' … зсув на PE-заголовок за offset 0x3C\n" +
        "      if head[0, 2] == \"MZ\"\n" +
        "        f.seek(0x3C)\n" +
        "        pe_off = f.read(4).to_s.unpack1(\"V\").to_i\n" +
        "        f.seek(pe_off)\n" +
        "        sig = f.read(4).to_s\n" +
        "        return \"pe (невідомо)\" unless sig == \"PE\\x00\\x00\"\n" +
        "        machine = f.read(2).to_s.unpack1(\"v\").to_i\n" +
        "        return case machine\n" +
        "               when 0x8664 then \"pe x64\"\n" +
        "               when 0x014c then \"pe x86\"\n" +
        "               when 0xAA64 then \"pe arm64\"\n" +
        "               else format(\"pe 0x%04x\", machine)\n" +
        "               end\n" +
        "      end\n" +
        "      \"невідомий формат\"\n" +
        "    end\n" +
        "  rescue StandardError => e\n" +
        "    \"помилка читання: #{e.class}\"\n" +
        "  end\n" +
        "\n" +
        "  def self.macho_cpu(f, little_endian)\n" +
        "    raw = f.read(4).to_s\n" +
        "    cpu = (little_endian ? raw.unpack1(\"V\") : raw.unpack1(\"N\")).to_i\n" +
        "    case cpu\n" +
        "    when 0x0100000c then \"arm64\"\n" +
        "    when 0x01000007 then \"x86_64\"\n" +
        "    else format(\"cpu 0x%08x\", cpu)\n" +
        "    end\n" +
        "  rescue StandardError\n" +
        "    \"?\"\n" +
        "  end\n" +
        "\n" +
        "  # ── формат картинки за магічними байтами (JPEG, виданий за .png, ламає тулбар) ─\n" +
        "  def self.image_format(path)\n" +
        "    head = File.binread(path, 12).to_s\n" +
        "    return \"png\"  if head[0, 8] == \"\\x89PNG\\r\\n\\x1A\\n\".b\n" +
        "    return \"jpeg\" if head[0, 3] == \"\\xFF\\xD8\\xFF\".b\n" +
        "    return \"gif\"  if head[0, 6] == \"GIF87a\".b || head[0, 6] == \"GIF89a\".b\n" +
        "    return \"bmp\"  if head[0, 2] == \"BM\".b\n" +
        "    return \"svg\"  if head =~ /<\\?xml|<svg/i\n" +
        "    \"інше\"\n" +
        "  rescue StandardError\n" +
        "    \"?\"\n" +
        "  end\n" +
        "\n" +
        "  # ── Опис одного встановленого плагіна ─────────────────────────────────────────\n" +
        "  # ns    — ім'я теки (оригінальне, напр. 'ok_exploded_view', 'KosTools_Panel')\n" +
        "  # canon — канонізований слаг (для WoodpeckerGuard_<canon>)\n" +
        "  def self.describe_plugin(rep, pdir, ns)\n" +
        "    canon = canon_slug(ns)\n" +
        "    dir = File.join(pdir, ns)\n" +
        "    stub = File.join(pdir, \"#{ns}.rb\")\n" +
        "\n" +
        "    rep.l \"\"\n" +
        "    rep.l \"• #{ns}   [slug: #{canon}]\"\n" +
        "\n" +
        "    # версія: зі стабу (VERSION = \"x\" або ex.version = 'x')\n" +
        "    ver = read_stub_version(stub)\n" +
        "    rep.l \"    версія: #{ver || '?'}#{File.file?(stub) ? '' : '  (стаб ' + ns + '.rb ВІДСУТНІЙ)'}\"\n" +
        "\n" +
        "    # ── тип пакування: кодувальник × захист ─────────────────────────────────────\n" +
        "    has_finch_loader = File.file?(File.join(dir, \"finch_loader.rb\"))\n" +
        "    has_finch_native = File.directory?(File.join(dir, \"finch_native\"))\n" +
        "    has_rgloader     = File.directory?(File.join(dir, \"rgloader\"))\n" +
        "    has_wlib         = File.directory?(File.join(dir, \"woodpecker_lib\"))\n" +
        "\n" +
        "    encoder =\n" +
        "      if has_finch_loader || has_finch_native then \"Finch\"\n" +
        "      elsif has_rgloader then \"RubyEncoder (rgloader)\"\n" +
        "      else \"plain (без кодування)\"\n" +
        "      end\n" +
        "    rep.l \"    кодувальник: #{encoder}\"\n" +
        "\n" +
        "    # захист (woodpecker_lib) — через живий модуль WoodpeckerGuard_<canon>\n" +
        "    wg = wguard_module(canon)\n" +
        "    ta = wguard_token_auth(wg)\n" +
        "    if wg\n" +
        "      lease_lib = (ta && ta.respond_to?(:start_lease_renewal)) ? \"так (нова, з орендою)\" : \"ні (стара)\"\n" +
        "      rep.l \"    woodpecker_lib: впроваджено#{has_wlib ? '' : ' (у пам\\'яті; теки woodpecker_lib на диску нема)'}   lease-версія: #{lease_lib}\"\n" +
        "    elsif has_wlib\n" +
        "      rep.l \"    woodpecker_lib: тека є на диску, але модуль WoodpeckerGuard_#{canon} НЕ завантажився\"\n" +
        "    elsif canon == \"obnebex\" || canon == \"gavastaging\"\n" +
        "      rep.l \"    авторизація: власна (Obnebex, partner-plugin.example) — див. розділ «Акаунт Obnebex»\"\n" +
        "    else\n" +
        "      rep.l \"    woodpecker_lib: нема (plugin зі своєю авторизацією або без неї)\"\n" +
        "    end\n" +
        "\n" +
        "    # структура для компактного звіту (аномалії). Заповнюємо під час друку.\n" +
        "    pi = { ns: ns, canon: canon, ver: ver, encoder: encoder,\n" +
        "           injected: !wg.nil?, new_lease: (wg && ta && ta.respond_to?(:start_lease_renewal)) || false,\n" +
        "           wlib_not_loaded: (!wg && has_wlib),\n" +
        "           is_finch: (encoder == \"Finch\" || finch_const?(\"Loader_#{ns}\")),\n" +
        "           guard: nil, state: nil, ok: nil, lic: nil, blocked: nil,\n" +
        "           bad_icons: false, orphan: false }\n" +
        "\n" +
        "    # ── стадії завантаження Finch (Loader → Native → Guard → ok?) ───────────────\n" +
        "    if pi[:is_finch]\n" +
        "      loader = finch_const?(\"Loader_#{ns}\")\n" +
        "      native = finch_const?(\"Native_#{ns}\")\n" +
        "      g = (Finch.const_get(\"Guard_#{ns}\") rescue nil)\n" +
        "      state = (g && g.respond_to?(:_state)) ? (g._state rescue \"?\") : \"n/a\"\n" +
        "      okq = \"n/a\"\n" +
        "      if g && g.respond_to?(:ok?)\n" +
        "        okq = (g.ok? ? \"true\" : \"false\") rescue \"err:#{$!.class}\"\n" +
        "      end\n" +
        "      pi[:guard] = !g.nil?\n" +
        "      pi[:state] = state.to_s\n" +
        "      pi[:ok] = okq\n" +
        "      rep.l \"    Finch: Loader_#{ns}=#{loader}  Native_#{ns}=#{native}  Guard_#{ns}=#{!g.nil?}  state=#{state}  ok?=#{okq}\"\n" +
        "    end\n" +
        "\n" +
        "    # ── ліцензія/оренда для цього слага (через WoodpeckerGuard) ──────────────────\n" +
        "    if ta\n" +
        "      lic = (ta.has_license?(canon) ? \"є\" : \"НЕМА\") rescue \"err:#{$!.class}\"\n" +
        "      blocked = (ta.respond_to?(:lease_blocked?) ? (ta.lease_blocked?(canon) ? \"так\" : \"ні\") : \"?\") rescue \"?\"\n" +
        "      pi[:lic] = lic\n" +
        "      pi[:blocked] = blocked\n" +
        "      rep.l \"    ліцензія (has_license?): #{lic}   заблоковано орендою (lease_blocked?): #{blocked}\"\n" +
        "    end\n" +
        "\n" +
        "    # ── нативні файли на диску + архітектура ────────────────────────────────────\n" +
        "    nats = Dir.glob(File.join(glob_safe(dir), \"**\", \"*.{so,bundle,dll}\")).uniq.sort.map do |f|\n" +
        "      rel = f.sub(pdir + File::SEPARATOR, \"\").tr(\"\\\\\", \"/\")\n" +
        "      \"#{rel} [#{native_arch(f)}]\"\n" +
        "    end\n" +
        "    rep.l \"    нативні: #{nats.join('; ')}\" unless nats.empty?\n" +
        "\n" +
        "    # ── іконки з невідповідним форматом (JPEG як .png тощо) ─────────────────────\n" +
        "    bad_icons = []\n" +
        "    %w[icons Resources resources images].each do |sub|\n" +
        "      idir = File.join(dir, sub)\n" +
        "      next unless File.directory?(idir)\n" +
        "      Dir.glob(File.join(glob_safe(idir), \"**\", \"*.{png,jpg,jpeg}\")).first(400).each do |f|\n" +
        "        ext = File.extname(f).downcase.delete(\".\")\n" +
        "        fmt = image_format(f)\n" +
        "        next if fmt == \"?\" || fmt == \"інше\"\n" +
        "        mismatch = (ext == \"png\" && fmt != \"png\") || (%w[jpg jpeg].include?(ext) && fmt != \"jpeg\")\n" +
        "        bad_icons << \"#{File.basename(f)}: .#{ext} але насправді #{fmt}\" if mismatch\n" +
        "      end\n" +
        "    end\n" +
        "    rep.l \"    ⚠ іконки з хибним форматом: #{bad_icons.first(10).join('; ')}#{bad_icons.size > 10 ? ' …' : ''}\" unless bad_icons.empty?\n" +
        "    pi[:bad_icons] = !bad_icons.empty?\n" +
        "\n" +
        "    # ── сироти rgloader (залишки після перепакування) ───────────────────────────\n" +
        "    orphans = []\n" +
        "    orphans << \"rgloader поряд із Finch\" if has_rgloader && (has_finch_loader || has_finch_native)\n" +
        "    Dir.glob(File.join(glob_safe(dir), \"**\", \"*.orig\")).first(5).each { |f| orphans << File.basename(f) }\n" +
        "    rep.l \"    ⚠ сироти/залишки: #{orphans.join('; ')}\" unless orphans.empty?\n" +
        "    pi[:orphan] = !orphans.empty?\n" +
        "\n" +
        "    (@plugins ||= []) << pi\n" +
        "  rescue Exception => e\n" +
        "    rep.l \"    (не вдалось описати #{ns}: #{e.class}: #{e.message})\"\n" +
        "  end\n" +
        "\n" +
        "  # КРИТИЧНІ аномалії (ламають роботу) — саме вони йдуть у компактний звіт.\n" +
        "  # Косметичні залишки (сироти rgloader, .orig, хибні іконки) сюди НЕ входять —\n" +
        "  # вони рідко ламають роботу й лише зашумили б вижимку; їх рахуємо окремо (хвіст)\n" +
        "  # і повністю показуємо лише в повному звіті.\n" +
        "  def self.plugin_problem(pi)\n" +
        "    reasons = []\n" +
        "    reasons << \"ліцензії НЕМА\" if pi[:lic] == \"НЕМА\"\n" +
        "    reasons << \"заблоковано орендою\" if pi[:blocked] == \"так\"\n" +
        "    reasons << \"ok?=#{pi[:ok]}\" if pi[:ok] && pi[:ok] != \"true\" && pi[:ok] != \"n/a\"\n" +
        "    reasons << \"state=#{pi[:state]}\" if pi[:state] && !%w[granted unknown n/a].include?(pi[:state])\n" +
        "    # «Finch без Guard» — проблема ЛИШЕ коли woodpecker_lib впроваджено (protect=1);\n" +
        "    # для плагінів зі своєю авторизацією (obnebex, protect=0) Guard відсутній штатно.\n" +
        "    reasons << \"Finch без Guard (гейт не став)\" if pi[:is_finch] && pi[:injected] && pi[:guard] == false\n" +
        "    reasons << \"woodpecker_lib не став\" if pi[:wlib_not_loaded]\n" +
        "    reasons << \"ліцензія err\" if pi[:lic].to_s.start_with?(\"err\")\n" +
        "    reasons\n" +
        "  end\n" +
        "\n" +
        "  # Косметичні/некритичні позначки (для хвоста компактного звіту).\n" +
        "  def self.plugin_minor(pi)\n" +
        "    m = []\n" +
        "    m << \"іконки\" if pi[:bad_icons]\n" +
        "    m << \"rgloader+Finch/.orig\" if pi[:orphan]\n" +
        "    m\n" +
        "  end\n" +
        "\n" +
        "  def self.read_stub_version(stub)\n" +
        "    return nil unless File.file?(stub)\n" +
        "    txt = File.read(stub, mode: \"r:bom|utf-8\", &:read) rescue File.read(stub)\n" +
        "    if (m = txt.match(/VERSION\\s*=\\s*[\"']([^\"']+)[\"']/)) then return m[1] end\n" +
        "    if (m = txt.match(/\\.version\\s*=\\s*[\"']([^\"']+)[\"']/)) then return m[1] end\n" +
        "    nil\n" +
        "  rescue StandardError\n" +
        "    nil\n" +
        "  end\n" +
        "\n" +
        "  def self.finch_const?(name)\n" +
        "    defined?(Finch) ? (Finch.const_defined?(name) rescue false) : false\n" +
        "  rescue StandardError\n" +
        "    false\n" +
        "  end\n" +
        "\n" +
        "  # Живий модуль WoodpeckerGuard_<canon> (ім'я на верхньому рівні).\n" +
        "  def self.wguard_module(canon)\n" +
        "    target = \"woodpeckerguard_#{canon}\"\n" +
        "    name = Object.constants.find { |c| c.to_s.downcase == target }\n" +
        "    name ? Object.const_get(name) : nil\n" +
        "  rescue StandardError\n" +
        "    nil\n" +
        "  end\n" +
        "\n" +
        "  def self.wguard_token_auth(wg)\n" +
        "    return nil unless wg\n" +
        "    ta = (wg.const_get(:TokenAuth) rescue nil)\n" +
        "    ta if ta && ta.respond_to?(:has_license?)\n" +
        "  rescue StandardError\n" +
        "    nil\n" +
        "  end\n" +
        "\n" +
        "  # ── перелік тек плагінів з каталогу Plugins ───────────────────────────────────\n" +
        "  def self.installed_namespaces(pdir)\n" +
        "    return [] unless pdir && File.directory?(pdir)\n" +
        "    Dir.children(pdir).select do |e|\n" +
        "      full = File.join(pdir, e)\n" +
        "      File.directory?(full) && !e.start_with?(\".\") && e != \"rgloader\"\n" +
        "    end.sort_by(&:downcase)\n" +
        "  rescue StandardError\n" +
        "    []\n" +
        "  end\n" +
        "\n" +
        "  # ── будь-який живий TokenAuth (для спільного стану акаунта/токена) ─────────────\n" +
        "  def self.any_token_auth\n" +
        "    name = Object.constants.find do |c|\n" +
        "      c.to_s =~ /\\AWoodpeckerGuard/i &&\n" +
        "        ((Object.const_get(c).const_get(:TokenAuth) rescue nil)&.respond_to?(:has_license?))\n" +
        "    end\n" +
        "    name ? Object.const_get(name).const_get(:TokenAuth) : nil\n" +
        "  rescue StandardError\n" +
        "    nil\n" +
        "  end\n" +
        "\n" +
        "  # ════════════════════════════════════════════════════════════════════════════\n" +
        "  #  Збір звіту\n" +
        "  # ════════════════════════════════════════════════════════════════════════════\n" +
        "  def self.build_report\n" +
        "    @plugins = []\n" +
        "    rep = Report.new\n" +
        "    rep.l \"==== SketchUp Diag v#{VERSION} · by support-shop.example ====\"\n" +
        "    rep.l \"час (локальний): #{Time.now.strftime('%Y-%m-%d %H:%M:%S %z') rescue '?'}\"\n" +
        "    rep.l \"час (UTC):       #{Time.now.utc.strftime('%Y-%m-%d %H:%M:%S') rescue '?'} UTC\"\n" +
        "\n" +
        "    safe(rep, \"Система та SketchUp\") { |r| section_system(r) }\n" +
        "    safe(rep, \"Акаунт support-shop.example / токен / оренда (без секретів)\") { |r| section_account(r) }\n" +
        "    safe(rep, \"Акаунт Obnebex (власна авторизація, без секретів)\") { |r| section_obnebex(r) }\n" +
        "    safe(rep, \"Встановлені плагіни\") { |r| section_plugins(r) }\n" +
        "    safe(rep, \"Зареєстровані розширення (Sketchup.extensions)\") { |r| section_extensions(r) }\n" +
        "    safe(rep, \"Тулбари в сесії (ObjectSpace)\") { |r| section_toolbars(r) }\n" +
        "    safe(rep, \"Записані помилки консолі\") { |r| section_errors(r) }\n" +
        "\n" +
        "    rep.h \"КІНЕЦЬ ЗВІТУ\"\n" +
        "    rep.to_s\n" +
        "  end\n" +
        "\n" +
        "  COMPACT_LIMIT = 3400\n" +
        "\n" +
        "  # Компактна вижимка для Telegram (влізає в одне повідомлення). Тільки суть:\n" +
        "  # система, акаунт/ліцензія/оренда, ПРОБЛЕМНІ плагіни (аномалії) і спіймані\n" +
        "  # помилки з коротким бектрейсом. `extra_errors` — рядки з шиму (stderr старту);\n" +
        "  # інакше беремо буфер рекордера.\n" +
        "  def self.build_compact(extra_errors: nil)\n" +
        "    build_report if @plugins.nil?   # наповнює ivar-и й @plugins (verbose відкидаємо)\n" +
        "    out = []\n" +
        "    out << \"SketchUp Diag (коротко) · #{Time.now.strftime('%Y-%m-%d %H:%M') rescue '?'}\"\n" +
        "    out << (@sys_compact || \"SU ?\")\n" +
        "    out << @win_compact if @win_compact\n" +
        "    out << @account_compact if @account_compact\n" +
        "    out << @obnebex_compact if @obnebex_compact\n" +
        "\n" +
        "    problems = (@plugins || []).map { |pi| [pi, plugin_problem(pi)] }.reject { |_, rs| rs.empty? }\n" +
        "    out << \"\"\n" +
        "    if problems.empty?\n" +
        "      out << \"ПРОБЛЕМНІ ПЛАГІНИ: не виявлено (усі гейти granted, ліцензії є).\"\n" +
        "    else\n" +
        "      out << \"ПРОБЛЕМНІ ПЛАГІНИ (#{problems.size}):\"\n" +
        "      problems.each do |pi, rs|\n" +
        "        prot = pi[:injected] ? (pi[:new_lease] ? \"wlib-lease\" : \"wlib-стара\") : \"—\"\n" +
        "        fin = pi[:is_finch] ? \" Finch[Guard=#{pi[:guard]} state=#{pi[:state]} ok?=#{pi[:ok]}]\" : \"\"\n" +
        "        lic = pi[:lic] ? \" lic=#{pi[:lic]}\" : \"\"\n" +
        "        lb = (pi[:blocked] && pi[:blocked] != \"?\") ? \" lease_blocked=#{pi[:blocked]}\" : \"\"\n" +
        "        out << \" • #{pi[:ns]} [#{pi[:encoder].split(' ').first}×#{prot}]#{fin}#{lic}#{lb}\"\n" +
        "        out << \"   → #{rs.join(', ')}\"\n" +
        "      end\n" +
        "    end\n" +
        "    # косметичні залишки — одним рядком, без простирадла\n" +
        "    minor = (@plugins || []).count { |pi| !plugin_minor(pi).empty? }\n" +
        "    out << \"ще #{minor} плагін(ів) із некритичними залишками (rgloader/.orig/іконки) — у повному звіті\" if minor > 0\n" +
        "\n" +
        "    errs = extra_errors || (ErrorRecorder.dump rescue [])\n" +
        "    errs = errs.reject { |l| l.to_s.strip.empty? }\n" +
        "    out << \"\"\n" +
        "    if errs.empty?\n" +
        "      out << \"ПІЙМАНІ ПОМИЛКИ: нема (або запис не вівся).\"\n" +
        "    else\n" +
        "      out << \"ПІЙМАНІ ПОМИЛКИ (останні):\"\n" +
        "      errs.last(18).each { |l| out << \"   #{l.to_s.chomp}\" }\n" +
        "    end\n" +
        "\n" +
        "    text = out.join(\"\\n\")\n" +
        "    if text.length > COMPACT_LIMIT\n" +
        "      text = text[0, COMPACT_LIMIT] + \"\\n…(обрізано; повний звіт — у файлі SketchUpDiag_*.txt)\"\n" +
        "    end\n" +
        "    text\n" +
        "  rescue Exception => e\n" +
        "    \"SketchUp Diag (коротко): помилка збору — #{e.class}: #{e.message}\"\n" +
        "  end\n" +
        "\n" +
        "  def self.section_system(r)\n" +
        "    @win_compact = nil\n" +
        "    @sys_compact = \"SU #{Sketchup.version rescue '?'} · Ruby #{RUBY_VERSION} · #{RUBY_PLATFORM} · #{(Sketchup.platform rescue '?')}\"\n" +
        "    r.l \"SketchUp: #{Sketchup.version rescue '?'}   RUBY_VERSION=#{RUBY_VERSION}   RUBY_PLATFORM=#{RUBY_PLATFORM}\"\n" +
        "    r.l \"платформа: #{(Sketchup.platform rescue '?')}   мова: #{(Sketchup.os_language rescue '?')}   is_pro=#{(Sketchup.is_pro? rescue '?')}\"\n" +
        "    if windows?\n" +
        "      begin\n" +
        "        require \"win32/registry\"\n" +
        "        k = 'SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion'\n" +
        "        Win32::Registry::HKEY_LOCAL_MACHINE.open(k) do |reg|\n" +
        "          name = (reg[\"ProductName\"] rescue \"?\")\n" +
        "          build = (reg[\"CurrentBuild\"] rescue \"?\")\n" +
        "          disp = (reg[\"DisplayVersion\"] rescue nil)\n" +
        "          @win_compact = \"#{name} #{disp} (build #{build})\"\n" +
        "          r.l \"Windows: #{name} #{disp}  (build #{build})\"\n" +
        "        end\n" +
        "      rescue Exception => e\n" +
        "        r.l \"Windows: (версію не прочитати: #{e.class})\"\n" +
        "      end\n" +
        "    end\n" +
        "    pdir = plugins_dir\n" +
        "    r.l \"Plugins: #{pdir || 'не знайдено'}\"\n" +
        "    pp = private_prefs_path\n" +
        "    if pp\n" +
        "      if File.file?(pp)\n" +
        "        w = (File.writable?(pp) ? \"так\" : \"НІ\")\n" +
        "        r.l \"PrivatePreferences.json: є  (#{File.size(pp)} б, запис: #{w})\"\n" +
        "        r.l \"    #{pp}\"\n" +
        "      else\n" +
        "        r.l \"PrivatePreferences.json: ВІДСУТНІЙ за очікуваним шляхом\"\n" +
        "        r.l \"    #{pp}\"\n" +
        "      end\n" +
        "    end\n" +
        "    # профілі SketchUp, що існують (кілька версій поряд)\n" +
        "    begin\n" +
        "      roots = []\n" +
        "      if windows?\n" +
        "        [ENV[\"APPDATA\"]].compact.each { |b| roots << File.join(b, \"SketchUp\") }\n" +
        "      else\n" +
        "        roots << File.join(Dir.home, \"Library\", \"Application Support\")\n" +
        "      end\n" +
        "      years = roots.flat_map { |b| Dir.glob(File.join(glob_safe(b), \"SketchUp 20*\")) rescue [] }\n" +
        "                   .map { |p| File.basename(p) }.sort.uniq\n" +
        "      r.l \"профілі на цьому компʼютері: #{years.empty? ? '?' : years.join(', ')}\"\n" +
        "    rescue StandardError\n" +
        "      nil\n" +
        "    end\n" +
        "  end\n" +
        "\n" +
        "  def self.section_account(r)\n" +
        "    @account_compact = nil\n" +
        "    ta = any_token_auth\n" +
        "    unless ta\n" +
        "      r.l \"Жоден плагін із woodpecker_lib не завантажений — стан акаунта недоступний.\"\n" +
        "      @account_compact = \"support-shop.example: woodpecker-плагінів не завантажено\"\n" +
        "      return\n" +
        "    end\n" +
        "    present =\n" +
        "      begin\n" +
        "        sm = ta.name.split(\"::\").first\n" +
        "        mod = Object.const_get(sm) rescue nil\n" +
        "        t = (mod::SessionManager.load_session_token rescue nil) if mod\n" +
        "        !t.to_s.empty?\n" +
        "      rescue StandardError\n" +
        "        nil\n" +
        "      end\n" +
        "    r.l \"токен сесії: #{present.nil? ? '?' : (present ? 'є' : 'ВІДСУТНІЙ')}\"\n" +
        "\n" +
        "    c = (ta.claims rescue nil)\n" +
        "    unless c.is_a?(Hash)\n" +
        "      r.l \"claims: нема (токен відсутній або не пройшов перевірку підпису)\"\n" +
        "      return\n" +
        "    end\n" +
        "    now = Time.now.to_i\n" +
        "    iat = c[\"iat\"].to_i\n" +
        "    r.l \"email: #{c['email'] || '?'}   email_verified: #{c['is_email_verified']}\"\n" +
        "    r.l \"user_id: #{mask(c['user_id'])}\" if c[\"user_id\"]\n" +
        "    r.l \"machine_id (у токені): #{c['machine_id'] ? mask(c['machine_id']) : 'нема'}\"\n" +
        "    # прив'язка до цього компʼютера\n" +
        "    begin\n" +
        "      hw = (ta.hw_id rescue nil)\n" +
        "      r.l \"machine_id (цей компʼютер): #{hw ? mask(hw) : 'не прочитано'}\"\n" +
        "    rescue StandardError\n" +
        "      nil\n" +
        "    end\n" +
        "    r.l \"токен виданий (iat): #{fmt_time(iat)}   вік: #{human_age(now - iat)}\"\n" +
        "    r.l \"токен дійсний до (exp): #{fmt_time(c['exp'])}#{c['exp'].to_i <= now ? '  ⚠ ПРОТЕРМІНОВАНО' : ''}\"\n" +
        "    leased = c[\"leased\"]\n" +
        "    if leased.is_a?(Array)\n" +
        "      r.l \"оренда (leased): #{leased.size} слаг(ів)   lease_exp: #{fmt_time(c['lease_exp'])}\"\n" +
        "      le = c[\"lease_exp\"].to_i\n" +
        "      if le > 0\n" +
        "        r.l \"    оренда #{le <= now ? '⚠ ПРОТЕРМІНОВАНА' : \"чинна ще #{human_age(le - now)}\"}\"\n" +
        "      end\n" +
        "    else\n" +
        "      r.l \"оренда (leased): токен БЕЗ клеймів оренди (старий сервер / до викатки) — оренда не енфорситься\"\n" +
        "    end\n" +
        "    acc = c[\"access_data\"]\n" +
        "    r.l \"access_data: #{acc.is_a?(Hash) ? \"#{acc.size} слаг(ів) з доступом\" : acc.class}\"\n" +
        "    # компактний рядок акаунта\n" +
        "    lease_c =\n" +
        "      if leased.is_a?(Array)\n" +
        "        le = c[\"lease_exp\"].to_i\n" +
        "        \"оренда #{leased.size} слаг, #{le <= now ? 'ПРОТЕРМІНОВАНА' : \"чинна #{human_age(le - now)}\"}\"\n" +
        "      else\n" +
        "        \"токен без оренди\"\n" +
        "      end\n" +
        "    @account_compact = \"support-shop.example: токен #{present ? 'є' : 'НЕМА'}, вік #{human_age(now - iat)}, #{lease_c}, email #{c['email'] || '?'}\"\n" +
        "    # годинниковий «high water» — захист від переведення часу назад\n" +
        "    begin\n" +
        "      hw_t = (ta.clock_high_water rescue nil)\n" +
        "      if hw_t && hw_t.to_i > 0\n" +
        "        drift = now - hw_t.to_i\n" +
        "        r.l \"позначка часу (clock high-water): #{fmt_time(hw_t)}#{drift < -LEASE_SKEW_HINT ? '  ⚠ годинник переведено НАЗАД' : ''}\"\n" +
        "      end\n" +
        "    rescue StandardError\n" +
        "      nil\n" +
        "    end\n" +
        "  end\n" +
        "\n" +
        "  LEASE_SKEW_HINT = 3600\n" +
        "\n" +
        "  # Obnebex має ВЛАСНУ авторизацію (partner-plugin.example, не support-shop.example) — окремий модуль\n" +
        "  # Obnebex::Plugin::Auth. Пакер у неї нічого не впроваджує (protect=0), тож стан\n" +
        "  # береться напряму з її API. Секрети не друкуємо.\n" +
        "  def self.section_obnebex(r)\n" +
        "    @obnebex_compact = nil\n" +
        "    a = (defined?(Obnebex) && defined?(Obnebex::Plugin) && defined?(Obnebex::Plugin::Auth)) ? Obnebex::Plugin::Auth : nil\n" +
        "    unless a\n" +
        "      r.l \"Плагін Obnebex не завантажений — пропускаю (це нормально, якщо Obnebex не встановлено).\"\n" +
        "      return\n" +
        "    end\n" +
        "    tok = (a._load_token rescue nil) if a.respond_to?(:_load_token)\n" +
        "    lic_g = a.respond_to?(:has_license?) ? ((a.has_license?('obnebex') ? 'є' : 'НЕМА') rescue \"err\") : \"?\"\n" +
        "    @obnebex_compact = \"Obnebex: токен #{tok.to_s.empty? ? 'НЕМА' : 'є'}, has_license(obnebex) #{lic_g}\"\n" +
        "    r.l \"токен Obnebex: #{tok.to_s.empty? ? 'ВІДСУТНІЙ' : 'є'}\"\n" +
        "    r.l \"user_id: #{a.respond_to?(:user_id) ? (a.user_id ? mask(a.user_id) : 'нема') : '?'}\"\n" +
        "    if a.respond_to?(:access_map)\n" +
        "      m = (a.access_map rescue nil)\n" +
        "      r.l \"access_map: #{m.is_a?(Hash) ? \"#{m.size} слаг(ів) з доступом\" : m.class}\"\n" +
        "    end\n" +
        "    if a.respond_to?(:has_license?)\n" +
        "      r.l \"has_license?('obnebex'): #{(a.has_license?('obnebex') ? 'є' : 'НЕМА') rescue \"err:#{$!.class}\"}\"\n" +
        "    end\n" +
        "    # версія плагіна Obnebex зі стабу\n" +
        "    pdir = plugins_dir\n" +
        "    if pdir\n" +
        "      v = read_stub_version(File.join(pdir, \"obnebex.rb\"))\n" +
        "      r.l \"версія плагіна Obnebex: #{v || '?'}\"\n" +
        "    end\n" +
        "  rescue Exception => e\n" +
        "    r.l \"(стан Obnebex недоступний: #{e.class}: #{e.message})\"\n" +
        "  end\n" +
        "\n" +
        "  def self.section_plugins(r)\n" +
        "    pdir = plugins_dir\n" +
        "    unless pdir\n" +
        "      r.l \"Каталог Plugins не знайдено.\"\n" +
        "      return\n" +
        "    end\n" +
        "    nss = installed_namespaces(pdir)\n" +
        "    # також враховуємо стаби без теки (рідко) — пропускаємо, бо без теки нема що діагностувати\n" +
        "    r.l \"усього тек у Plugins: #{nss.size}\"\n" +
        "    nss.each { |ns| describe_plugin(r, pdir, ns) }\n" +
        "  end\n" +
        "\n" +
        "  def self.section_extensions(r)\n" +
        "    exts = []\n" +
        "    Sketchup.extensions.each { |e| exts << e }\n" +
        "    r.l \"усього розширень: #{exts.size}\"\n" +
        "    exts.sort_by { |e| (e.name.to_s.downcase rescue \"\") }.each do |e|\n" +
        "      r.l \"  #{(e.name rescue '?')} | v#{(e.version rescue '?')} | loaded=#{(e.loaded? rescue '?')} | load_on_start=#{(e.load_on_start? rescue '?')}\"\n" +
        "    end\n" +
        "  rescue Exception => e\n" +
        "    r.l \"  (перелік розширень недоступний: #{e.class}: #{e.message})\"\n" +
        "  end\n" +
        "\n" +
        "  def self.section_toolbars(r)\n" +
        "    tbs = []\n" +
        "    ObjectSpace.each_object(UI::Toolbar) { |t| tbs << (t.name rescue \"?\") }\n" +
        "    tbs = tbs.sort.uniq\n" +
        "    r.l \"тулбарів у сесії: #{tbs.size}\"\n" +
        "    tbs.each { |n| r.l \"  #{n}\" }\n" +
        "  rescue Exception => e\n" +
        "    r.l \"  (тулбари недоступні: #{e.class}: #{e.message})\"\n" +
        "  end\n" +
        "\n" +
        "  def self.section_errors(r)\n" +
        "    buf = (ErrorRecorder.dump rescue [])\n" +
        "    if !ErrorRecorder.armed?\n" +
        "      r.l \"Запис помилок НЕ увімкнено. Щоб зловити «кнопка не працює»:\"\n" +
        "      r.l \"  1) натисніть «Почати запис помилок» у вікні SketchUp Diag;\"\n" +
        "      r.l \"  2) повторіть дію, що не працює (відкрийте панель, натисніть кнопку);\"\n" +
        "      r.l \"  3) натисніть «Зберегти звіт» — помилки потраплять сюди.\"\n" +
        "      r.l \"Альтернатива: скопіюйте текст помилок із Консолі Ruby вручну в кінець звіту.\"\n" +
        "    elsif buf.empty?\n" +
        "      r.l \"Запис увімкнено, помилок поки не зафіксовано.\"\n" +
        "    else\n" +
        "      r.l \"зафіксовано #{buf.size} рядок(ів) stderr під час запису:\"\n" +
        "      buf.last(200).each { |ln| r.l \"  #{ln}\" }\n" +
        "    end\n" +
        "  rescue Exception => e\n" +
        "    r.l \"  (запис помилок недоступний: #{e.class})\"\n" +
        "  end\n" +
        "\n" +
        "  # ── запис stderr/stdout (для лову помилок «кнопка не працює») ──────────────────\n" +
        "  # Нічого не перехоплює, доки користувач явно не натисне «Почати запис».\n" +
        "  module ErrorRecorder\n" +
        "    @armed = false\n" +
        "    @buf = []\n" +
        "    @orig_err = nil\n" +
        "\n" +
        "    class Tee\n" +
        "      def initialize(io, buf)\n" +
        "        @io = io\n" +
        "        @buf = buf\n" +
        "      end\n" +
        "\n" +
        "      def write(*a)\n" +
        "        begin\n" +
        "          s = a.join\n" +
        "          @buf << s.to_s.chomp unless s.to_s.strip.empty?\n" +
        "          @buf.shift while @buf.size > 500\n" +
        "        rescue Exception\n" +
        "        end\n" +
        "        @io.write(*a)\n" +
        "      end\n" +
        "\n" +
        "      # puts/print на самому потоці ($stderr.puts) теж ідуть через write, тобто в запис\n" +
        "      def puts(*a); write(a.empty? ? \"\\n\" : a.flatten.map { |x| x.to_s.end_with?(\"\\n\") ? x.to_s : \"#{x}\\n\" }.join); nil; end\n" +
        "      def print(*a); write(a.join); nil; end\n" +
        "      def method_missing(n, *a, &b); @io.send(n, *a, &b); end\n" +
        "      def respond_to_missing?(n, inc = false); @io.respond_to?(n, inc); end\n" +
        "    end\n" +
        "\n" +
        "    def self.arm\n" +
        "      return if @armed\n" +
        "      @orig_err = $stderr\n" +
        "      $stderr = Tee.new($stderr, @buf)\n" +
        "      @armed = true\n" +
        "    rescue Exception\n" +
        "      nil\n" +
        "    end\n" +
        "\n" +
        "    def self.disarm\n" +
        "      $stderr = @orig_err if @orig_err\n" +
        "      @armed = false\n" +
        "    rescue Exception\n" +
        "      nil\n" +
        "    end\n" +
        "\n" +
        "    def self.armed?; @armed; end\n" +
        "    def self.dump; @buf.dup; end\n" +
        "    def self.clear; @buf.clear; end\n" +
        "  end\n" +
        "\n" +
        "  # ════════════════════════════════════════════════════════════════════════════\n" +
        "  #  Збереження на Робочий стіл\n" +
        "  # ════════════════════════════════════════════════════════════════════════════\n" +
        "  def self.desktop_dir\n" +
        "    if windows?\n" +
        "      d = File.join(ENV[\"USERPROFILE\"].to_s, \"Desktop\")\n" +
        "      return d if File.directory?(d)\n" +
        "      d2 = File.join(ENV[\"USERPROFILE\"].to_s, \"OneDrive\", \"Desktop\")\n" +
        "      return d2 if File.directory?(d2)\n" +
        "    else\n" +
        "      d = File.join(Dir.home, \"Desktop\")\n" +
        "      return d if File.directory?(d)\n" +
        "    end\n" +
        "    Dir.home\n" +
        "  rescue StandardError\n" +
        "    Dir.home\n" +
        "  end\n" +
        "\n" +
        "  def self.save_report(text)\n" +
        "    name = \"SketchUpDiag_#{Time.now.strftime('%Y%m%d_%H%M')}.txt\"\n" +
        "    path = File.join(desktop_dir, name)\n" +
        "    File.write(path, text, mode: \"w:utf-8\")\n" +
        "    path\n" +
        "  rescue Exception => e\n" +
        "    # запасний варіант — тимчасова тека\n" +
        "    begin\n" +
        "      path = File.join(Dir.tmpdir, name)\n" +
        "      File.write(path, text)\n" +
        "      path\n" +
        "    rescue Exception\n" +
        "      raise e\n" +
        "    end\n" +
        "  end\n" +
        "\n" +
        "  # ════════════════════════════════════════════════════════════════════════════\n" +
        "  #  Вікно (HtmlDialog) з кнопками — дружнє для нетехнічного користувача\n" +
        "  # ════════════════════════════════════════════════════════════════════════════\n" +
        "  def self.show_dialog\n" +
        "    text = build_report\n" +
        "    compact = build_compact\n" +
        "    dlg = UI::HtmlDialog.new(\n" +
        "      dialog_title: \"SketchUp Diag v#{VERSION}\",\n" +
        "      preferences_key: \"SketchUpDiag\",\n" +
        "      width: 820, height: 640, min_width: 540, min_height: 400,\n" +
        "      style: UI::HtmlDialog::STYLE_DIALOG\n" +
        "    )\n" +
        "    dlg.set_html(dialog_html(text, compact))\n" +
        "\n" +
        "    dlg.add_action_callback(\"save\") do |_ctx, body|\n" +
        "      begin\n" +
        "        path = save_report(body.to_s.empty? ? text : body)\n" +
        "        dlg.execute_script(\"diagSaved(#{path.inspect})\")\n" +
        "      rescue Exception => e\n" +
        "        dlg.execute_script(\"diagSaved(#{\"ПОМИЛКА: #{e.message}\".inspect})\")\n" +
        "      end\n" +
        "      nil\n" +
        "    end\n" +
        "\n" +
        "    dlg.add_action_callback(\"arm\") do |_ctx, _|\n" +
        "      ErrorRecorder.arm\n" +
        "      dlg.execute_script(\"diagArmed()\")\n" +
        "      nil\n" +
        "    end\n" +
        "\n" +
        "    dlg.add_action_callback(\"refresh\") do |_ctx, _|\n" +
        "      begin\n" +
        "        fresh = build_report\n" +
        "        comp = build_compact\n" +
        "        dlg.execute_script(\"diagRefresh(#{fresh.inspect}, #{comp.inspect})\")\n" +
        "      rescue Exception => e\n" +
        "        dlg.execute_script(\"diagRefresh(#{\"ПОМИЛКА оновлення: #{e.message}\".inspect}, #{''.inspect})\")\n" +
        "      end\n" +
        "      nil\n" +
        "    end\n" +
        "\n" +
        "    dlg.center\n" +
        "    dlg.show\n" +
        "    dlg\n" +
        "  rescue Exception => e\n" +
        "    # якщо вікно не відкрилось — хоча б у консоль і на диск\n" +
        "    puts \"[SketchUp Diag] вікно не відкрилось (#{e.class}: #{e.message}); друкую звіт у консоль.\"\n" +
        "    txt = (text || build_report)\n" +
        "    puts txt\n" +
        "    begin\n" +
        "      p2 = save_report(txt)\n" +
        "      puts \"[SketchUp Diag] звіт збережено: #{p2}\"\n" +
        "    rescue Exception\n" +
        "    end\n" +
        "    nil\n" +
        "  end\n" +
        "\n" +
        "  def self.dialog_html(text, compact = \"\")\n" +
        "    esc = text.gsub(\"&\", \"&amp;\").gsub(\"<\", \"&lt;\").gsub(\">\", \"&gt;\")\n" +
        "    cesc = compact.to_s.gsub(\"&\", \"&amp;\").gsub(\"<\", \"&lt;\").gsub(\">\", \"&gt;\")\n" +
        "    <<~HTML\n" +
        "      <!DOCTYPE html>\n" +
        "      <html lang=\"uk\"><head><meta charset=\"utf-8\">\n" +
        "      <style>\n" +
        "        body{font:13px/1.45 -apple-system,Segoe UI,Roboto,sans-serif;margin:0;background:#1e1f22;color:#e6e6e6}\n" +
        "        header{position:sticky;top:0;background:#2b2d31;padding:10px 14px;border-bottom:1px solid #000;\n" +
        "               display:flex;gap:8px;align-items:center;flex-wrap:wrap}\n" +
        "        header h1{font-size:14px;margin:0 10px 0 0;font-weight:600}\n" +
        "        button{font:13px inherit;padding:7px 12px;border:0;border-radius:6px;cursor:pointer;background:#4b5563;color:#fff}\n" +
        "        button.primary{background:#2563eb;font-weight:600;font-size:14px;padding:9px 16px}\n" +
        "        button.warn{background:#92400e}\n" +
        "        button:hover{filter:brightness(1.1)}\n" +
        "        #status{margin-left:auto;color:#9ca3af}\n" +
        "        pre{margin:0;padding:14px;white-space:pre-wrap;word-break:break-word;\n" +
        "            font:12px/1.4 Consolas,Menlo,monospace}\n" +
        "        .hint{padding:8px 14px;color:#cbd5e1;background:#26272b;border-bottom:1px solid #000}\n" +
        "        .hint b{color:#60a5fa}\n" +
        "      </style></head>\n" +
        "      <body>\n" +
        "        <header>\n" +
        "          <h1>SketchUp Diag</h1>\n" +
        "          <button class=\"primary\" onclick=\"copyText(document.getElementById('c').textContent)\">📋 Скопіювати коротко (для Telegram)</button>\n" +
        "          <button onclick=\"copyText(document.getElementById('r').textContent)\">Скопіювати повний</button>\n" +
        "          <button onclick=\"sketchup.save(document.getElementById('r').textContent)\">Зберегти файл</button>\n" +
        "          <button class=\"warn\" onclick=\"sketchup.arm()\" id=\"armBtn\">Почати запис помилок</button>\n" +
        "          <button onclick=\"sketchup.refresh()\">Оновити</button>\n" +
        "          <span id=\"status\"></span>\n" +
        "        </header>\n" +
        "        <div class=\"hint\">Натисніть <b>«Скопіювати коротко»</b> → вставте в Telegram-підтримку. Якщо попросять повний — надішліть файл <b>SketchUpDiag_*.txt</b> з Робочого столу. Токени й секрети у звіт не входять.</div>\n" +
        "        <pre id=\"c\" style=\"background:#0f172a;border-bottom:2px solid #2563eb\">#{cesc}</pre>\n" +
        "        <pre id=\"r\">#{esc}</pre>\n" +
        "        <script>\n" +
        "          function setStatus(s){document.getElementById('status').textContent=s;}\n" +
        "          function copyText(t){\n" +
        "            if(navigator.clipboard&&navigator.clipboard.writeText){\n" +
        "              navigator.clipboard.writeText(t).then(function(){setStatus('Скопійовано ✓')},\n" +
        "                                                    function(){legacyCopy(t)});\n" +
        "            } else { legacyCopy(t); }\n" +
        "          }\n" +
        "          function legacyCopy(t){\n" +
        "            var a=document.createElement('textarea');a.value=t;document.body.appendChild(a);\n" +
        "            a.select();try{document.execCommand('copy');setStatus('Скопійовано ✓')}catch(e){setStatus('Скопіюйте вручну')}\n" +
        "            document.body.removeChild(a);\n" +
        "          }\n" +
        "          function diagSaved(p){setStatus(p.indexOf('ПОМИЛКА')===0?p:('Збережено: '+p));}\n" +
        "          function diagArmed(){\n" +
        "            setStatus('Запис увімкнено — повторіть дію, що не працює, потім «Оновити» і «Скопіювати коротко»');\n" +
        "            var b=document.getElementById('armBtn');b.textContent='Запис увімкнено ✓';b.disabled=true;\n" +
        "          }\n" +
        "          function diagRefresh(t,c){document.getElementById('r').textContent=t;if(c)document.getElementById('c').textContent=c;setStatus('Оновлено ✓');}\n" +
        "        </script>\n" +
        "      </body></html>\n" +
        "    HTML\n" +
        "  rescue StandardError\n" +
        "    \"<pre>#{text}</pre>\"\n" +
        "  end\n" +
        "\n" +
        "  # ── точка входу, однакова для меню й для прямого запуску ───────────────────────\n" +
        "  def self.run\n" +
        "    show_dialog\n" +
        "  rescue Exception => e\n" +
        "    puts \"[SketchUp Diag] #{e.class}: #{e.message}\"\n" +
        "    puts build_report\n" +
        "  end\n" +
        "end\n" +
        "\n" +
        "# ── Режим запуску ───────────────────────────────────────────────────────────────\n" +
        "# Якщо файл ЗАВАНТАЖЕНО як розширення з теки Plugins — додаємо команду в меню й\n" +
        "# НЕ запускаємо автоматично. Якщо ВСТАВЛЕНО в Консоль Ruby (__FILE__ не у Plugins\n" +
        "# або це eval) — запускаємо одразу.\n" +
        "begin\n" +
        "  file = (__FILE__ rescue \"(eval)\")\n" +
        "  in_plugins = file.to_s =~ %r{[\\\\/]Plugins[\\\\/]}i ? true : false\n" +
        "\n" +
        "  if in_plugins\n" +
        "    unless defined?($sketchup_diag_menu_added) && $sketchup_diag_menu_added\n" +
        "      $sketchup_diag_menu_added = true\n" +
        "      UI.menu(\"Plugins\").add_item(\"SketchUp Diag — зібрати звіт\") { SketchUpDiag.run }\n" +
        "    end\n" +
        "  else\n" +
        "    SketchUpDiag.run\n" +
        "  end\n" +
        "rescue Exception => e\n" +
        "  begin\n" +
        "    puts \"[SketchUp Diag] запуск: #{e.class}: #{e.message}\"\n" +
        "    puts SketchUpDiag.build_report\n" +
        "  rescue Exception\n" +
        "  end\n" +
        "end\n" +
        "nil\n";

    /// <summary>
    /// Runs the in-SketchUp check for the newest profile. It asks for consent, waits until no
    /// SketchUp process runs, deletes any old log, writes the shim and core scripts into Plugins,
    /// then starts SketchUp or asks the user to. It polls the log for the DONE marker for up to 300
    /// seconds and removes both scripts before reading the log, whether or not DONE appeared. A
    /// missing log, a missing DONE or error words in the log each add a problem.
    /// </summary>
    static void InSketchUpProbe()
    {
        // PickInstall returns null only when Installs is empty, meaning SketchUpInstalls found no
        // profile.
        SuInstall inst = PickInstall();
        if (inst == null)
        {
            L("Немає придатного профілю SketchUp — пропускаю.");
            return;
        }
        if (!Directory.Exists(inst.Plugins))
        {
            try
            {
                // Creating Plugins lets the probe run on a profile that never had plugins;
                // CreateDirectory also creates any missing parent folders.
                Directory.CreateDirectory(inst.Plugins);
                L("Папки Plugins не було — створено.");
            }
            catch (Exception ex)
            {
                L("Не вдалося створити Plugins: " + ex.Message);
                // Without a usable Plugins folder the probe files cannot be placed, so the section
                // records a problem and stops.
                Problems.Add("Нема доступу до Plugins — перевірку зсередини пропущено.");
                return;
            }
        }

        L("Перевірка покладе у Plugins два тимчасові файли, (за згодою) запустить SketchUp,");
        L("запише стан зсередини з ПЕРШОЇ миті завантаження (ловить помилки старту й краш");
        L("посеред завантаження), потім прибере обидва файли.");
        Console.WriteLine();
        // Written with Console.Write rather than L, so the question stays out of the report; only
        // a refusal is recorded.
        Console.Write("Запустити перевірку зсередини SketchUp " + inst.Year + "? [Т]ак / [Н]і: ");
        if (!AskYes())
        {
            L("Користувач відмовився — пропущено.");
            return;
        }

        // The shim only acts while SketchUp starts up, so a copy that is already running must be
        // closed first, or the shim would not load during this run.
        if (IsSketchUpRunning())
        {
            Console.WriteLine("SketchUp відкритий. Закрийте його (збережіть моделі) і натисніть Enter. Esc — скасувати.");
            // Returns false on Escape or when console input fails; the probe then stops before
            // touching Plugins.
            if (!WaitSketchUpClosed())
            {
                L("Скасовано — SketchUp не закрито.");
                return;
            }
        }

        string shimPath = Path.Combine(inst.Plugins, ShimName);
        string corePath = Path.Combine(inst.Plugins, CoreName);
        // Must match the path the shim builds: LOCALAPPDATA\SketchUpDiag\startup_<2000 + major
        // version>.log. A 2024 profile therefore matches only if SketchUp reports major version
        // 24. If the shim falls back to another folder or writes 'startup_x.log', this code never
        // sees the log.
        string logPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                      "SketchUpDiag", "startup_" + inst.Year + ".log");
        // Deleting an old log first keeps a DONE line from a previous run from ending the wait at
        // once.
        try { if (File.Exists(logPath)) File.Delete(logPath); } catch {}

        try
        {
            // Both scripts are written as UTF-8 without a byte-order mark, so each file starts
            // directly with its '# encoding: UTF-8' line.
            File.WriteAllText(shimPath, ShimSource, new UTF8Encoding(false));
            // The shim opens the log, writes READY and version lines, then wraps $stderr and
            // $stdout so every non-blank line is logged with an immediate flush; it keeps the last
            // 120 such lines. A 30-second SketchUp timer then restores the streams and appends the
            // core module's full report, then its compact text between the COMPACT markers, and
            // writes DONE.
            File.WriteAllText(corePath, CoreSource, new UTF8Encoding(false));
            L("Встановлено зонд: " + shimPath);
        }
        catch (Exception ex)
        {
            L("Не вдалося записати зонд у Plugins: " + ex.Message);
            // The shim may already be written; left alone it would redirect the streams at every start.
            try { if (File.Exists(shimPath)) File.Delete(shimPath); } catch {}
            // The write failure is recorded as missing write rights on Plugins, and the probe
            // stops before launching anything.
            Problems.Add("Нема прав на запис у Plugins.");
            return;
        }

        bool launched = false;
        // UseShellExecute starts SketchUp as a separate process that this program does not wait
        // on; the only result channel is the log file.
        if (inst.Exe != null)
        {
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo(inst.Exe);
                psi.UseShellExecute = true;
                Process.Start(psi);
                launched = true;
                // The 40-second hint covers the shim's 30-second timer plus SketchUp's own
                // start-up time.
                L("SketchUp запущено — оберіть будь-який шаблон і зачекайте ~40 с.");
            }
            catch (Exception ex)
            {
                L("Автозапуск не вдався (" + ex.Message + ") — запустіть SketchUp вручну.");
            }
        }
        // With no known executable, or after a failed start, the user starts SketchUp by hand and
        // presses Enter; log polling begins only after that.
        if (!launched)
        {
            Console.WriteLine("Запустіть SketchUp " + inst.Year + " вручну, оберіть шаблон, зачекайте ~40 с і поверніться сюди.");
            Console.WriteLine("Натисніть Enter, коли SketchUp завантажиться...");
            try { Console.ReadLine(); } catch {}
        }

        // Progress dots go to the console only, one for each 3-second sleep.
        Console.Write("Чекаю на звіт зонда");
        int waited = 0;
        bool done = false;
        // Counts only sleep time, so 300 seconds means at most 100 sleeps; time spent reading the
        // file comes on top. The loop ends early once the log contains a line starting with 'DONE
        // ', which the shim writes last.
        while (waited < ProbeTimeoutSeconds)
        {
            // ReadAllTextShared can read while the shim keeps the log open for writing. A read
            // error yields an empty string, and the loop simply keeps waiting.
            if (File.Exists(logPath) && ReadAllTextShared(logPath).Contains("\nDONE "))
            {
                done = true;
                break;
            }
            System.Threading.Thread.Sleep(3000);
            waited += 3;
            Console.Write(".");
        }
        Console.WriteLine();

        try
        {
            // The scripts are removed even after a timeout, so a later SketchUp start does not run
            // the shim again.
            if (File.Exists(shimPath)) File.Delete(shimPath);
            if (File.Exists(corePath)) File.Delete(corePath);
            L("Тимчасові файли зонда прибрано.");
        }
        catch (Exception ex)
        {
            // A failed delete is only reported. A shim left in Plugins would run again at the next
            // SketchUp start and overwrite the log.
            L("Зонд прибрати не вдалося (приберіть вручну): " + ex.Message);
        }

        // No log at all means the shim never reached its start code, or it wrote to a fallback
        // location instead.
        if (!File.Exists(logPath))
        {
            L("Зонд НЕ ВИКОНАВСЯ — SketchUp не запустив жоден файл із Plugins (див. карантин/права/антивірус вище).");
            Problems.Add("SketchUp не виконав зонд із Plugins — Ruby у SketchUp не стартує або читає іншу папку.");
            return;
        }

        // The log is read in full once more after cleanup. Its lines, split on '\n' with trailing
        // whitespace removed, go into the report unchanged.
        string log = ReadAllTextShared(logPath);
        // Keeps the text between the COMPACT markers for BuildClipboardCompact. A log that ends
        // before the end marker gives null, and the clipboard then carries the fallback note.
        _compactFromProbe = ExtractBetween(log, "=== COMPACT ===", "=== END COMPACT ===");
        L("");
        L("———— ЛОГ ЗОНДА (зсередини SketchUp) ————");
        foreach (string ln in log.Split(new char[] { '\n' }))
            L(ln.TrimEnd());
        L("———— кінець логу зонда ————");
        // A log without DONE means the shim started but its timer finish never completed within
        // the wait, for example because SketchUp closed early or the timeout ran out.
        if (!done)
            Problems.Add("Зонд стартував, але не завершився (SketchUp закрили/завис під час завантаження) — див. лог зонда; можливо, краш посеред завантаження.");
        // A case-insensitive search over the whole log, including lines teed from stdout and the
        // full report. Any match, such as 'NameError' or any text containing 'error:', adds one
        // problem.
        if (Regex.IsMatch(log, "LOAD-ERROR|LoadError|NameError|Error:", RegexOptions.IgnoreCase))
            Problems.Add("У лозі зонда є помилки завантаження/виконання — див. рядки stderr/LOAD-ERROR.");
    }

    /// <summary>
    /// Returns the entry with the largest year, or null when Installs is empty. The strict
    /// comparison keeps the first entry seen when two entries share a year.
    /// </summary>
    static SuInstall PickInstall()
    {
        // Беремо найновіший встановлений SketchUp.
        SuInstall best = null;
        foreach (var i in Installs) if (best == null || i.Year > best.Year) best = i;
        return best;
    }

    // Чи запущений процес SketchUp.
    static bool IsSketchUpRunning()
    {
        // Matches processes named SketchUp, without the .exe suffix; an error while enumerating
        // processes counts as not running.
        try { return Process.GetProcessesByName("SketchUp").Length > 0; }
        catch { return false; }
    }

    /// <summary>
    /// Loops while a SketchUp process exists, blocking on one key press per pass. Any key except
    /// Escape triggers a recheck; Escape or failing console input cancels. Nothing is polled
    /// between key presses, so closing SketchUp is noticed only at the next key press.
    /// </summary>
    static bool WaitSketchUpClosed()
    {
        while (IsSketchUpRunning())
        {
            try { if (Console.ReadKey(true).Key == ConsoleKey.Escape) return false; }
            catch { return false; }
        }
        return true;
    }

    // Читання файла, який SketchUp може тримати відкритим (shared read).
    static string ReadAllTextShared(string path)
    {
        try
        {
            // FileShare.ReadWrite lets the read succeed while the shim still holds the log open
            // for writing. Any error returns an empty string, which the wait loop treats as not
            // finished yet.
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (StreamReader sr = new StreamReader(fs, Encoding.UTF8))
                return sr.ReadToEnd();
        }
        catch { return ""; }
    }

    /// <summary>
    /// Returns the trimmed text between the first ordinal occurrence of a and the next occurrence
    /// of b after it, or null when either is missing. The start marker '=== COMPACT ===' is not a
    /// substring of '=== END COMPACT ===', so the search for a cannot land on the end line. For
    /// 'x\n=== COMPACT ===\n A \n=== END COMPACT ===' the result is 'A'.
    /// </summary>
    static string ExtractBetween(string s, string a, string b)
    {
        try
        {
            int i = s.IndexOf(a, StringComparison.Ordinal);
            if (i < 0) return null;
            i += a.Length;
            int j = s.IndexOf(b, i, StringComparison.Ordinal);
            if (j < 0) return null;
            return s.Substring(i, j - i).Trim();
        }
        catch { return null; }
    }

    // Так — т/y/д, ні — н/n/Esc; інші клавіші ігноруються.
    static bool AskYes()
    {
        // Lower-casing makes capitals count too, so Shift+Т also answers yes. ReadKey(true) does
        // not echo the key, and a console without key input returns false.
        try
        {
            while (true)
            {
                char ch = Char.ToLowerInvariant(Console.ReadKey(true).KeyChar);
                if (ch == 'т' || ch == 'y' || ch == 'д') return true;
                if (ch == 'н' || ch == 'n' || ch == 27) return false;
            }
        }
        catch { return false; }
    }

    /// <summary>
    /// Runs a command with no window, reads all of its standard output and returns it, or returns
    /// an error text starting with 'помилка:' when the command cannot be started. ReadToEnd comes
    /// before WaitForExit so the child cannot stall on a full output pipe. Standard error is not
    /// redirected.
    /// </summary>
    static string Run(string exe, string args)
    {
        try
        {
            ProcessStartInfo psi = new ProcessStartInfo(exe, args);
            psi.RedirectStandardOutput = true;
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            // Reads output with code page 866. If that encoding is unavailable in the runtime,
            // GetEncoding throws and the default encoding is kept.
            try { psi.StandardOutputEncoding = System.Text.Encoding.GetEncoding(866); } catch {}
            using (Process p = Process.Start(psi))
            {
                string o = p.StandardOutput.ReadToEnd();
                p.WaitForExit(5000);
                return o;
            }
        }
        catch (Exception ex) { return "помилка: " + ex.Message; }
    }

    /// <summary>
    /// Starts Explorer with '/select,"path"', which opens the containing folder with the file
    /// highlighted. Main swallows any failure.
    /// </summary>
    static void RevealInExplorer(string path)
    {
        ProcessStartInfo psi = new ProcessStartInfo("explorer.exe", "/select,\"" + path + "\"");
        psi.UseShellExecute = true;
        Process.Start(psi);
    }

    // ===================================================================

    static void Safe(string title, Action a)
    {
        // Writes the heading, runs the check and turns any exception into one report line, then
        // adds a blank separator line. Problems the check added before it threw remain in
        // Problems.
        H(title);
        try { a(); }
        catch (Exception ex) { L("  (розділ впав: " + ex.Message + ")"); }
        L("");
    }

    /// <summary>
    /// Section heading in the same '=== title ===' form that the embedded Ruby report uses.
    /// </summary>
    static void H(string t) { L("=== " + t + " ==="); }

    /// <summary>
    /// Console failures are ignored so they never stop the run; the line still goes into Report.
    /// </summary>
    static void L(string s)
    {
        try { Console.WriteLine(s); } catch {}
        Report.AppendLine(s);
    }

    /// <summary>
    /// Writes Report as UTF-8 with a byte-order mark to 'SketchUpDiag_&lt;yyyyMMdd_HHmm&gt;.txt' on
    /// the desktop, or in the user profile when the desktop folder is missing. Two runs within the
    /// same minute share a name, and the later one overwrites the earlier file. If that write
    /// fails, the fixed name 'SketchUpDiag.txt' in the temp folder is used; an exception from that
    /// second write is not caught here.
    /// </summary>
    static string SaveReport()
    {
        string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        if (!Directory.Exists(desktop)) desktop = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        string path = Path.Combine(desktop, "SketchUpDiag_" + DateTime.Now.ToString("yyyyMMdd_HHmm") + ".txt");
        try
        {
            File.WriteAllText(path, Report.ToString(), new UTF8Encoding(true));
        }
        catch
        {
            path = Path.Combine(Path.GetTempPath(), "SketchUpDiag.txt");
            File.WriteAllText(path, Report.ToString(), new UTF8Encoding(true));
        }
        return path;
    }
}
