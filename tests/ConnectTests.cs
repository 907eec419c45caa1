/*
 * These xUnit tests drive a ConnectForm in-process against a loopback HttpListener that each test
 * instance starts, so every test gets its own port and request log. A background thread answers
 * GET /setup/status with whatever the status and statusCode fields hold at that moment, and
 * answers every other call with an empty JSON object. Tests change those fields mid-run to move
 * the form between screens. Pump runs the WinForms message loop until a condition holds.
 * Assertions read visible Label text and Button captions found by walking the whole control tree.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// Shows the real ConnectForm, as Main does, against a small HTTP service that answers the
// statuses a test chooses and records the requests it gets.
public class ConnectTests : IDisposable
{
    readonly HttpListener listener = new HttpListener();
    readonly List<string> requests = new List<string>();
    readonly int port;
    /// <summary>
    /// Volatile because the test thread writes these while Serve reads them on its own thread.
    /// </summary>
    volatile string status = "{\"status\":\"checking-network\"}";
    volatile int statusCode = 200;
    ConnectForm form;

    public ConnectTests()
    {
        // Port 0 makes the OS pick a free loopback port, and the probe is stopped at once so the
        // HttpListener can bind that same port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        listener.Start();
        new Thread(Serve) { IsBackground = true }.Start();
        // ExitCode is static and outlives a single test, so it is reset to 2, a value no test
        // waits for.
        ConnectApp.ExitCode = 2;
    }

    public void Dispose()
    {
        // form stays null if a test never called Open.
        if (form != null) form.Dispose();
        listener.Close();
    }

    void Serve()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            // Closing the listener in Dispose makes GetContext throw, and that ends this thread.
            try { context = listener.GetContext(); } catch { return; }
            string body = new StreamReader(context.Request.InputStream).ReadToEnd();
            string call = context.Request.HttpMethod + " " + context.Request.Url.AbsolutePath;
            // Each entry reads "METHOD /path body", e.g. POST /setup/start {"product":"dms"},
            // which the tests compare exactly.
            lock (requests) requests.Add(call + " " + body);
            bool isStatus = call == "GET /setup/status";
            byte[] answer = Encoding.UTF8.GetBytes(isStatus ? status : "{}");
            // Only status polls get the chosen code, so a 503 set by a test leaves start and
            // cancel answered with 200.
            context.Response.StatusCode = isStatus ? statusCode : 200;
            context.Response.OutputStream.Write(answer, 0, answer.Length);
            context.Response.Close();
        }
    }

    string[] Requests()
    {
        lock (requests) return requests.ToArray();
    }

    void Open(params string[] products)
    {
        form = new ConnectForm(products, port);
        form.Show();
    }

    /// <summary>
    /// The form lives on the test thread, so its timers and handlers run only while DoEvents is
    /// called here. Returns false if the condition still fails after the given number of seconds.
    /// </summary>
    bool Pump(Func<bool> until, int seconds = 10)
    {
        var end = DateTime.Now.AddSeconds(seconds);
        while (DateTime.Now < end)
        {
            Application.DoEvents();
            if (until()) return true;
            Thread.Sleep(20);
        }
        return false;
    }

    static IEnumerable<Control> All(Control parent)
    {
        foreach (Control c in parent.Controls)
        {
            yield return c;
            foreach (Control inner in All(c)) yield return inner;
        }
    }

    string Screen()
    {
        // Labels are joined with newlines, so one check can span two labels, as in "Something went
        // wrong\nDisk is full".
        return string.Join("\n", All(form).OfType<Label>().Where(l => l.Visible).Select(l => l.Text));
    }

    Button VisibleButton(string text)
    {
        // Gives null when no visible button has exactly this text, which tests use to check that a
        // button is shown.
        return All(form).OfType<Button>().FirstOrDefault(b => b.Visible && b.Text == text);
    }

    [Fact]
    public void EachProductIsStartedInTurnThenExitsZero()
    {
        // With done from the first poll, each product should finish as soon as it is started.
        status = "{\"status\":\"done\"}";
        bool cancelShownForSecond = false;
        Open("preppy", "dms");

        Assert.True(Pump(() =>
        {
            // Records that Cancel setup was visible at some point after a request naming dms had
            // been made.
            if (Requests().Any(r => r.Contains("dms")) && VisibleButton("Cancel setup") != null) cancelShownForSecond = true;
            return ConnectApp.ExitCode == 0;
        }, 20), string.Join("\n", Requests()));
        var starts = Requests().Where(r => r.StartsWith("POST /setup/start ")).ToArray();
        Assert.Equal(new[] { "POST /setup/start {\"product\":\"preppy\"}", "POST /setup/start {\"product\":\"dms\"}" }, starts);
        Assert.True(cancelShownForSecond);
    }

    [Fact]
    public void StatusScreensShowWhatTheServiceSays()
    {
        Open("preppy");

        // An expiresAt ten minutes ahead lets the screen show the "works until" line.
        status = "{\"status\":\"pairing\",\"code\":\"482913\",\"expiresAt\":\"" + DateTime.UtcNow.AddMinutes(10).ToString("o") + "\"}";
        Assert.True(Pump(() => Screen().Contains("482913") && Screen().Contains("This code works until ")), Screen());

        status = "{\"status\":\"needs-signin\",\"network\":{\"portalUrl\":\"http://login.wifi.example/portal?x=1\"}}";
        // The screen is expected to show only the portal's host, without path or query.
        Assert.True(Pump(() => Screen().Contains("page (login.wifi.example), then")), Screen());
        Assert.NotNull(VisibleButton("Try again"));

        status = "{\"status\":\"downloading\",\"version\":\"2.4\",\"progress\":{\"percent\":50,\"transferredBytes\":5242880,\"totalBytes\":10485760}}";
        // 5242880 and 10485760 bytes are 5 and 10 MiB, so the form is expected to show "5 of 10
        // MB".
        Assert.True(Pump(() => Screen().Contains("5 of 10 MB") && Screen().Contains("Version 2.4.")), Screen());

        status = "{\"status\":\"error\",\"error\":\"Disk is full\"}";
        Assert.True(Pump(() => Screen().Contains("Something went wrong\nDisk is full")), Screen());
        Assert.NotNull(VisibleButton("Try again"));
    }

    [Fact]
    public void NewCodeDuringPairingCancelsThenStartsAgain()
    {
        status = "{\"status\":\"pairing\",\"code\":\"482913\"}";
        Open("ocguide");
        Assert.True(Pump(() => VisibleButton("New code") != null), Screen());
        int before = Requests().Length;

        // Requests are read right after the click without pumping, so cancel and start must both
        // be sent before PerformClick returns.
        VisibleButton("New code").PerformClick();

        // Skip drops everything before the click, and keeping only POSTs ignores status polls that
        // land in between.
        var after = Requests().Skip(before).Where(r => r.StartsWith("POST")).ToArray();
        Assert.Equal(new[] { "POST /setup/cancel {}", "POST /setup/start {\"product\":\"ocguide\"}" }, after);
    }

    [Fact]
    public void CanceledStatusExitsOne()
    {
        status = "{\"status\":\"canceled\"}";
        Open("preppy");

        Assert.True(Pump(() => ConnectApp.ExitCode == 1), Screen());
    }

    [Fact]
    public void ServiceErrorBodyShowsWhileWaiting()
    {
        // A 503 with an error body, to check that the form shows the body's message while it keeps
        // waiting.
        statusCode = 503;
        status = "{\"error\":\"Service is starting\"}";
        Open("preppy");

        Assert.True(Pump(() => Screen().Contains("Waiting for the service… (Service is starting)")), Screen());
    }
}
