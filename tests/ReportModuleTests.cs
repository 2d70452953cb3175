/*
 * Loads the program's Ruby report code (the CoreSource string field) in a plain ruby process,
 * preloaded with the sketchup.rb stub and preceded and followed by test code, and reads what it
 * prints. One test checks licence, icon-format and native-library findings and where the compact
 * text is cut; the other drives the HtmlDialog callbacks to save, arm and refresh.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

// The report module (CoreSource) run as if pasted into the Ruby Console, with the SketchUp stand-in.
public class ReportModuleTests
{
    // Runs Ruby code after CoreSource is loaded as a pasted file; its output.
    static string Pasted(Machine m, string before, string after)
    {
        // The file name and the load through File.join(__dir__) make the code load as a file from
        // Home.
        m.Write("core.rb", Machine.Field<string>("CoreSource"));
        m.Write("console.rb", before + "\nload File.join(__dir__, 'core.rb')\n" + after);
        return m.Exec("ruby", "-r '" + Path.Combine(Machine.Stubs, "sketchup.rb") + "' console.rb");
    }

    [Fact]
    public void ReportFindsUnlicensedPluginsAndPackagingFaultsAndTheCompactTextIsCut()
    {
        using (Machine m = new Machine())
        {
            const string plugin = ".config/SketchUp/SketchUp 2024/SketchUp/Plugins/locked_plug/";
            m.Write(plugin + "finch_loader.rb", "");
            // Write returns the full path, which is then overwritten with bytes whose start is the
            // JPEG signature, so the .png name no longer matches the content.
            File.WriteAllBytes(m.Write(plugin + "icons/x.png", ""), new byte[] { 0xFF, 0xD8, 0xFF, 0xE0, 0, 0x10 });
            // A minimal binary of 0x48 bytes that the report must list as [pe x64].
            byte[] so = new byte[0x48];
            so[0] = (byte)'M'; so[1] = (byte)'Z'; so[0x3C] = 0x40;
            so[0x40] = (byte)'P'; so[0x41] = (byte)'E'; so[0x44] = 0x64; so[0x45] = 0x86;
            File.WriteAllBytes(m.Write(plugin + "woodpecker_lib/guard.so", ""), so);
            // The first argument defines the licence module before the report code loads, with
            // has_license? always false, so the plugin must be reported as unlicensed.
            string output = Pasted(m,
                "module WoodpeckerGuard_lockedplug; module TokenAuth; def self.has_license?(slug) false end; end; end",
                "puts '<<REPORT'; puts SketchUpDiag.build_report\n" +
                "puts '<<COMPACT'; puts SketchUpDiag.build_compact(extra_errors: ['e' * 300] * 18)");
            string report = output.Substring(output.IndexOf("<<REPORT"));
            // The offset of 10 skips "<<COMPACT", which is 9 characters, and the newline that puts
            // adds.
            string compact = output.Substring(output.IndexOf("<<COMPACT") + 10);
            Assert.Contains("• locked_plug   [slug: lockedplug]", report);
            Assert.Contains("ліцензія (has_license?): НЕМА", report);
            Assert.Contains("⚠ іконки з хибним форматом: x.png: .png але насправді jpeg", report);
            Assert.Contains("нативні: locked_plug/woodpecker_lib/guard.so [pe x64]", report);
            Assert.Matches(@"ПРОБЛЕМНІ ПЛАГІНИ \(1\):\n • locked_plug [^\n]*\n   → ліцензії НЕМА", compact);
            Assert.EndsWith("\n…(обрізано; повний звіт — у файлі SketchUpDiag_*.txt)\n", compact);
            // The compact text is cut at 3400 characters and then the marker is added; the 1
            // subtracted is the final newline from puts.
            Assert.Equal(3400 + "\n…(обрізано; повний звіт — у файлі SketchUpDiag_*.txt)".Length, compact.Length - 1);
        }
    }

    [Fact]
    public void DialogSavesAndRefreshesWithRecordedErrors()
    {
        using (Machine m = new Machine())
        {
            // With a Desktop folder present, the save callback must write there.
            Directory.CreateDirectory(Path.Combine(m.Home, "Desktop"));
            // Takes the first HtmlDialog, calls save, then arm, writes two stderr lines in two
            // different ways, then calls refresh.
            string output = Pasted(m, "", string.Join("\n",
                "callbacks = ObjectSpace.each_object(UI::HtmlDialog).first.instance_variable_get(:@callbacks)",
                "callbacks['save'].call(nil, 'saved from the dialog')",
                "callbacks['arm'].call(nil, nil)",
                "$stderr.write(\"button handler failed\\n\")",
                "$stderr.puts('second handler failed')",
                "callbacks['refresh'].call(nil, nil)"));
            // The stub prints the path of the page the dialog was given; the page is checked for
            // the copy button and then deleted.
            string page = Regex.Match(output, "HtmlDialog: (.*)").Groups[1].Value;
            Assert.Contains("Скопіювати коротко (для Telegram)", File.ReadAllText(page));
            File.Delete(page);
            string saved = Directory.GetFiles(Path.Combine(m.Home, "Desktop"), "SketchUpDiag_*.txt").Single();
            Assert.Equal("saved from the dialog", File.ReadAllText(saved));
            Assert.Contains("diagSaved(\"" + saved + "\")", output);
            Assert.Contains("diagArmed()", output);
            // Both lines written after arm must be counted and listed. The \n escapes are written
            // literally inside the JavaScript string argument.
            Assert.Matches("diagRefresh\\(\"[^\\n]*зафіксовано 2 рядок\\(ів\\) stderr під час запису:\\\\n  button handler failed\\\\n  second handler failed", output);
        }
    }
}
