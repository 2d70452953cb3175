/*
 * Calls the program's network-check and server-date methods inside this process, against a
 * certificate server started from the stubs folder and a one-shot local HTTP listener. The first
 * test checks what the report and the problem list say about the certificate, and that a name that
 * doesn't resolve gets no TLS lines. The second shows that the date is read from a refusing answer
 * and that no answer gives null.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

// The clock and network sections' rules, called in this process against servers on this machine.
[Collection("in-process")]
public class NetworkTests
{
    /// <summary>
    /// Report and Problems are shared static fields, so both are cleared first and hold only this
    /// host's lines. Problems are joined with a "! " prefix on each line, so the asserts can match
    /// them as problem lines.
    /// </summary>
    static string Check(string host)
    {
        Machine.Field<StringBuilder>("Report").Clear();
        Machine.Field<List<string>>("Problems").Clear();
        Machine.Call("NetworkCheckHost", host);
        return Machine.Field<StringBuilder>("Report") + "\n! " + string.Join("\n! ", Machine.Field<List<string>>("Problems"));
    }

    [Fact]
    public void TlsToTheLicenceServerStandInFlagsItsSelfSignedCertificate()
    {
        string pem = Path.GetTempFileName();
        // The script is given the PEM path as its argument.
        ProcessStartInfo psi = new ProcessStartInfo("ruby", "'" + Path.Combine(Machine.Stubs, "licence-server.rb") + "' '" + pem + "'");
        psi.UseShellExecute = false;
        psi.RedirectStandardOutput = true;
        using (Process server = Process.Start(psi))
        {
            try
            {
                // Reading the first line blocks until the server announces its certificate, so the
                // check below runs only once it is listening.
                Assert.Contains("certificate: " + pem, server.StandardOutput.ReadLine());
                string text = Check("localhost");
                Assert.Contains("    DNS → 127.0.0.1", text);
                Assert.Contains("    TLS: Tls12 — зʼєднання встановлено", text);
                Assert.Contains("! TLS-сертифікат localhost видано незвичним центром (CN=Licence server stand-in)", text);
                Assert.Contains("! Ланцюжок сертифіката localhost не проходить перевірку: RemoteCertificateChainErrors", text);
            }
            finally { server.Kill(); File.Delete(pem); }
        }
        // Names under .invalid never resolve, so the check stops at DNS and writes no TLS line.
        string unresolved = Check("licence.invalid");
        Assert.Contains("! DNS не резолвить licence.invalid", unresolved);
        Assert.DoesNotContain("TLS", unresolved);
    }

    [Fact]
    public void ServerDateTakesTheDateOfARefusalAndNullWithoutAnswer()
    {
        // Port 0 lets the system choose a free port, which is read back on the next line.
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        Thread t = new Thread(() =>
        {
            using (TcpClient c = listener.AcceptTcpClient())
            using (StreamReader r = new StreamReader(c.GetStream()))
            {
                // Skips the request line and headers up to the blank line before answering.
                while (r.ReadLine().Length > 0) {}
                // The answer is a refusal that still carries a Date header, which ServerDate must
                // take.
                byte[] answer = Encoding.ASCII.GetBytes("HTTP/1.1 403 Forbidden\r\nDate: Tue, 01 Dec 2026 10:00:00 GMT\r\n" +
                                                       "Content-Length: 0\r\nConnection: close\r\n\r\n");
                c.GetStream().Write(answer, 0, answer.Length);
            }
        });
        t.Start();
        // Only the first request is served; the thread then closes.
        DateTime? date = (DateTime?)Machine.Call("ServerDate", "http://127.0.0.1:" + port + "/");
        t.Join();
        listener.Stop();
        // The header's GMT time must come back unchanged, with kind Utc rather than local.
        Assert.Equal(new DateTime(2026, 12, 1, 10, 0, 0, DateTimeKind.Utc), date);
        Assert.Equal(DateTimeKind.Utc, date.Value.Kind);
        // The listener is stopped by now, so the connection fails and the result must be null.
        Assert.Null(Machine.Call("ServerDate", "http://127.0.0.1:" + port + "/"));
    }
}
