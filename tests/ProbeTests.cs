/*
 * Runs the whole program against a SketchUp profile made by the install-sketchup script in stubs.
 * One test accepts the in-app probe and checks that plugin load errors and their stdout and stderr
 * reach the report and the summary, and that the plugins folder is left as it was; the other
 * refuses and checks that nothing is written there.
 */
using System.IO;
using System.Linq;
using Xunit;

// The probe inside SketchUp, through the program and the SketchUp stand-in (stubs/sketchup.rb).
public class ProbeTests
{
    /// <summary>
    /// Runs the install script for version 2024 with this machine's environment, checks its output,
    /// and returns the plugins folder it made under AppData.
    /// </summary>
    static string Install(Machine m)
    {
        Assert.Contains("stand-in", m.Exec(Path.Combine(Machine.Stubs, "install-sketchup"), "2024"));
        return Path.Combine(m.AppData, "SketchUp/SketchUp 2024/SketchUp/Plugins");
    }

    [Fact]
    public void ProbeRunsInsideSketchUpAndCatchesAPluginThatFailsToLoad()
    {
        using (Machine m = new Machine())
        {
            string plugins = Install(m);
            // This plugin raises an error as soon as it is loaded, so the probe's log must show a
            // load error.
            File.WriteAllText(Path.Combine(plugins, "brokenplugin.rb"), "raise NameError, \"broken plugin\"\n");
            File.WriteAllText(Path.Combine(plugins, "talkyplugin.rb"), "$stderr.puts 'plugin warns'\n$stdout.print \"plugin says\\n\"\n");
            // "y" accepts the probe when the program asks.
            string report = m.Run("y");
            Assert.Contains("\nREADY ", report);
            Assert.Contains("  stderr| Error Loading File " + plugins + "/brokenplugin.rb", report);
            Assert.Contains("  stderr| Error: #<NameError: broken plugin", report);
            Assert.Contains("  stderr| plugin warns\n", report);
            Assert.Contains("  stdout| plugin says\n", report);
            Assert.Contains("=== FULL REPORT ===", report);
            Assert.Contains("\nDONE ", report);
            // Only the two test plugins may remain, so anything the probe put into Plugins must be
            // gone after the run.
            Assert.Equal(new[] { "brokenplugin.rb", "talkyplugin.rb" }, Directory.GetFileSystemEntries(plugins).Select(Path.GetFileName).OrderBy(f => f));
            string summary = m.After("! Скопіювати в буфер не вдалося");
            Assert.Contains("SketchUp Diag (коротко)", summary);
            Assert.Contains("stderr| Error: #<NameError: broken plugin", summary);
            Assert.Contains("! У лозі зонда є помилки завантаження/виконання", report);
        }
    }

    [Fact]
    public void RefusingTheProbeWritesNothingIntoPlugins()
    {
        using (Machine m = new Machine())
        {
            string plugins = Install(m);
            // With "n" the probe is skipped, and Plugins must stay empty.
            Assert.Contains("Користувач відмовився — пропущено.", m.Run("n"));
            Assert.Empty(Directory.GetFileSystemEntries(plugins));
        }
    }
}
