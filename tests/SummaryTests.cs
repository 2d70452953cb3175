using System;
using System.IO;
using System.Threading;
using Xunit;

// The end of a run: the saved report, the clipboard or the printed summary, the reveal.
[Collection("in-process")]
public class SummaryTests
{
    [Fact]
    public void ReportGoesToDesktopWithBomAndSummaryIsPrintedWithoutDisplay()
    {
        using (Machine m = new Machine())
        {
            Directory.CreateDirectory(Path.Combine(m.Home, "Desktop"));
            m.Start();
            m.WaitFor("Explorer: " + m.Home + "/Desktop");
            string report = m.Finish();
            Assert.StartsWith(m.Home + "/Desktop/SketchUpDiag_", m.ReportPath);
            byte[] bytes = File.ReadAllBytes(m.ReportPath);
            Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, new[] { bytes[0], bytes[1], bytes[2] });
            Assert.Contains("=== ПІДСУМОК ===", report);
            Assert.Contains(Path.GetFileName(m.ReportPath), m.After("Explorer: "));
            Assert.Contains("SketchUp Diag — коротко (для Telegram)", m.After("! Скопіювати в буфер не вдалося"));
        }
    }

    [Fact]
    public void WithoutDesktopReportGoesHomeAndUnderADisplaySummaryIsOnTheClipboard()
    {
        Assert.False(string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY")), "run the tests under xvfb-run -a");
        using (Machine m = new Machine())
        {
            m.Display = true;
            m.Run();
            Assert.StartsWith(m.Home + "/SketchUpDiag_", m.ReportPath);
            Assert.Contains("✓ Коротку вижимку СКОПІЙОВАНО в буфер обміну.", m.Console);
        }
        // Mono's X11 clipboard is served only while its owner pumps events, which the program doesn't
        // do while it waits for its last key: the copy is read back in this process instead.
        string clipboard = null, summary = (string)Machine.Call("BuildClipboardCompact", "/home/u/SketchUpDiag_1.txt");
        bool copied = false;
        Thread t = new Thread(() =>
        {
            copied = (bool)Machine.Call("TrySetClipboard", summary);
            clipboard = System.Windows.Forms.Clipboard.GetText();
        });
        t.SetApartmentState(ApartmentState.STA);
        t.Start();
        t.Join();
        Assert.True(copied);
        Assert.Equal(summary, clipboard);
        Assert.StartsWith("SketchUp Diag — коротко (для Telegram)", clipboard);
        Assert.Contains("Повний звіт (файлом, якщо попросять): SketchUpDiag_1.txt", clipboard);
    }
}
