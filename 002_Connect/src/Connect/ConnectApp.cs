/*
 * Runs a full-screen setup window that takes each requested product in turn through a setup flow
 * served by a local HTTP service on the loopback address. Main reads the product list and port,
 * runs the form, and returns ConnectApp.ExitCode: 0 once every product reports done, 1 on cancel,
 * and 2 if the window closes any other way. For each product the form posts a start request, then
 * a two-second timer polls the status endpoint and Render turns each status string into a screen
 * and button set. The fields startSent, lastStatus and doneAt choose which branch Poll takes and
 * what the primary button does.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;

static class ConnectApp
{
    /// <summary>
    /// Starts at 2 and is only changed by Finish; OnClosing reads it to tell a finished run from a
    /// user trying to close the window.
    /// </summary>
    public static int ExitCode = 2;

    [DllImport("user32.dll")]
    private static extern bool SetProcessDPIAware();

    [STAThread]
    static int Main(string[] args)
    {
        // Any failure of the native call is ignored, so the window still opens, just without DPI
        // awareness.
        try { SetProcessDPIAware(); } catch { }

        // Makes each POST send its body at once instead of first waiting for a 100-Continue reply.
        ServicePointManager.Expect100Continue = false;

        string products = "preppy";
        int port = 47811;
        // Accepts "--products a,b" and "--port n" in any order; a flag given last with no value is
        // ignored. If the port text is not a number, TryParse sets port to 0.
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == "--products" && i + 1 < args.Length) products = args[++i];
            else if (args[i] == "--port" && i + 1 < args.Length) int.TryParse(args[++i], out port);
        }

        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // Splitting with RemoveEmptyEntries turns "preppy,,dms" into two products. An empty list
        // makes the first NextProduct call finish at once with exit code 0.
        Application.Run(new ConnectForm(products.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries), port));
        return ExitCode;
    }
}

class ConnectForm : Form
{
    private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

    private static readonly string DataDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "MileRo");
    private static readonly string LogFile = Path.Combine(DataDir, "logs", "connect.log");

    readonly Queue<string> pending;
    readonly string baseUrl;
    string product;
    string lastStatus = "";
    bool startSent;
    DateTime serviceWaitSince = DateTime.Now;
    DateTime doneAt = DateTime.MinValue;

    readonly Label title = new Label();
    readonly Label body = new Label();
    readonly Label code = new Label();
    readonly Label detail = new Label();
    readonly ProgressBar progress = new ProgressBar();
    readonly Button primary = new Button();
    readonly Button cancel = new Button();
    readonly Timer timer = new Timer();

    public ConnectForm(string[] products, int port)
    {
        pending = new Queue<string>();
        // Keys are trimmed and lowercased here, so " DMS" becomes "dms" and matches ProductLabel.
        foreach (var p in products) pending.Enqueue(p.Trim().ToLowerInvariant());
        baseUrl = "http://127.0.0.1:" + port;

        Text = "MileRo Setup";
        WindowState = FormWindowState.Maximized;
        MinimizeBox = false;

        BackColor = Color.White;
        Font = new Font("Segoe UI", 14f);
        AutoScaleMode = AutoScaleMode.Dpi;
        FormClosing += OnClosing;

        var panel = new TableLayoutPanel();
        panel.Dock = DockStyle.Fill;
        panel.ColumnCount = 1;
        panel.Padding = new Padding(60, 40, 60, 40);
        panel.RowCount = 7;
        for (int i = 0; i < panel.RowCount; i++) panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        // The last row is empty and takes all remaining height, which keeps the six content rows
        // packed at the top.
        panel.RowStyles[6] = new RowStyle(SizeType.Percent, 100f);

        Style(title, 28f, FontStyle.Bold, Color.FromArgb(20, 22, 26), 70);
        Style(body, 15f, FontStyle.Regular, Color.FromArgb(60, 64, 72), 110);
        Style(code, 72f, FontStyle.Bold, Color.FromArgb(20, 22, 26), 150);

        const int gap = 10;
        // Replaces the font Style just set, giving the pairing code a fixed-width face at the same
        // size.
        code.Font = new Font("Consolas", 72f, FontStyle.Bold);
        Style(detail, 13f, FontStyle.Regular, Color.FromArgb(110, 114, 122), 60);

        progress.Dock = DockStyle.Top;
        progress.Height = 26;
        progress.Margin = new Padding(200, gap, 200, gap);
        progress.Visible = false;

        // Centred via a full-width host panel and a real Left offset.
        var buttons = new FlowLayoutPanel();
        buttons.Dock = DockStyle.Top;
        buttons.Height = 90;
        buttons.FlowDirection = FlowDirection.LeftToRight;
        buttons.Anchor = AnchorStyles.None;
        buttons.AutoSize = true;
        buttons.WrapContents = false;

        StyleButton(primary, true);
        StyleButton(cancel, false);
        cancel.Text = "Cancel setup";
        primary.Visible = false;
        primary.Click += delegate { OnPrimary(); };
        cancel.Click += delegate { OnCancel(); };
        buttons.Controls.Add(primary);
        buttons.Controls.Add(cancel);

        var buttonHost = new Panel { Dock = DockStyle.Top, Height = 90 };
        buttonHost.Controls.Add(buttons);
        // Keeps the button strip centred in its host: a host 800 wide and buttons 300 wide give
        // Left = 250. Both resize events recompute it, because the host width and the button
        // widths (text changes) can each change on their own.
        buttonHost.Resize += delegate { buttons.Left = (buttonHost.Width - buttons.Width) / 2; };
        buttons.SizeChanged += delegate { buttons.Left = (buttonHost.Width - buttons.Width) / 2; };

        panel.Controls.Add(title, 0, 0);
        panel.Controls.Add(body, 0, 1);
        panel.Controls.Add(code, 0, 2);
        panel.Controls.Add(progress, 0, 3);
        panel.Controls.Add(detail, 0, 4);
        panel.Controls.Add(buttonHost, 0, 5);
        Controls.Add(panel);

        timer.Interval = 2000;
        timer.Tick += delegate { Poll(); };
        // Work begins only once the window is on screen. The timer then fires every 2 seconds and
        // drives the rest of the flow through Poll.
        Shown += delegate { NextProduct(); timer.Start(); };
    }

    static void Style(Label l, float size, FontStyle style, Color color, int height)
    {
        l.Font = new Font("Segoe UI", size, style);
        l.ForeColor = color;
        l.TextAlign = ContentAlignment.MiddleCenter;
        l.Dock = DockStyle.Top;
        l.Height = height;
        l.AutoSize = false;
    }

    static void StyleButton(Button b, bool primary)
    {
        b.AutoSize = true;
        b.Padding = new Padding(28, 12, 28, 12);
        b.Margin = new Padding(12);
        b.Font = new Font("Segoe UI", 14f, FontStyle.Bold);
        b.FlatStyle = FlatStyle.Flat;
        b.FlatAppearance.BorderSize = primary ? 0 : 1;
        b.BackColor = primary ? Color.FromArgb(0, 110, 230) : Color.White;
        b.ForeColor = primary ? Color.White : Color.FromArgb(60, 64, 72);
        b.Cursor = Cursors.Hand;
    }

    // -------------------------------------------------------------------------
    // State machine
    // -------------------------------------------------------------------------

    void NextProduct()
    {
        // Called again after each product's done pause, so an empty queue here means every product
        // succeeded.
        if (pending.Count == 0) { Finish(0); return; }
        product = pending.Dequeue();
        cancel.Visible = true;
        startSent = false;
        lastStatus = "";
        // Restarts the 90-second window that Poll allows for the service to accept the start
        // request.
        serviceWaitSince = DateTime.Now;
        Show("Connecting this tablet to your store", "Starting the MileRo service…", null, "", false);
        SendStart();
    }

    void SendStart()
    {
        // startSent becomes true only if Post returns without throwing. A failure leaves it false,
        // so the next Poll tick tries again.
        try { Post("/setup/start", "{\"product\":\"" + product + "\"}"); startSent = true; Log("start " + product); }
        catch (Exception ex) { Log("start failed: " + ex.Message); }
    }

    void Poll()
    {
        // doneAt is set by the "done" status. Since ticks are 2000 ms apart, the tick after the
        // done screen is already past 1500 ms, so each done screen shows for about one tick.
        if (doneAt != DateTime.MinValue)
        {
            // Show "Done" for a moment, then move on.
            if ((DateTime.Now - doneAt).TotalMilliseconds > 1500) { doneAt = DateTime.MinValue; NextProduct(); }
            return;
        }

        // Until a start request succeeds, each tick retries it instead of asking for status. After
        // 90 seconds, about 45 attempts, it stops retrying and shows an error; Try again in
        // OnPrimary restarts the wait.
        if (!startSent)
        {
            // The service may still be coming up.
            if ((DateTime.Now - serviceWaitSince).TotalSeconds > 90)
            {
                Show("Something went wrong",
                    "The MileRo service did not start. Restart the tablet and run Setup again, or send " +
                    Path.Combine(DataDir, "logs") + " to MileRo support.",
                    null, "", false);
                primary.Text = "Try again";
                primary.Visible = true;
                return;
            }
            SendStart();
            return;
        }

        Dictionary<string, object> s;
        // A failed status request leaves the current screen in place and only updates the detail
        // line, so short outages do not reset the view.
        try { s = Get("/setup/status"); }
        catch (Exception ex) { detail.Text = "Waiting for the service… (" + ex.Message + ")"; return; }

        Render(s);
    }

    void Render(Dictionary<string, object> s)
    {
        string status = Str(s, "status");
        string label = ProductLabel(product);
        // Only status changes are logged, so repeated polls of the same state add one line, not
        // one per tick. OnPrimary reads lastStatus too.
        if (status != lastStatus) Log("status " + status + (Str(s, "error") != "" ? " (" + Str(s, "error") + ")" : ""));
        lastStatus = status;

        switch (status)
        {
            case "checking-network":
                Show("Connecting this tablet to your store", "Checking the network…", null, "", false);
                break;

            case "needs-signin":
            {
                // A missing "network" object or portal URL leaves host empty. An unparseable URL
                // is swallowed, so the hint in brackets is just left out.
                var network = s.ContainsKey("network") ? s["network"] as Dictionary<string, object> : null;
                string portal = network != null ? Str(network, "portalUrl") : "";
                string host = "";
                try { if (portal != "") host = new Uri(portal).Host; } catch { }
                Show("Sign in to the Wi-Fi first",
                    "This Wi-Fi shows a sign-in page before it lets anything through. Open Edge, get past the Wi-Fi sign-in page" +
                    (host != "" ? " (" + host + ")" : "") + ", then come back here and tap Try again.",
                    null, Str(s, "message"), false);
                primary.Text = "Try again";
                primary.Visible = true;
                break;
            }

            case "pairing":
            {
                string code = Str(s, "code");
                string expires = Str(s, "expiresAt");
                string until = "";
                DateTime t;
                // RoundtripKind keeps a trailing Z or an offset, so ToLocalTime converts a UTC
                // expiry to the tablet's clock and shows it in h:mm tt form. An unparseable value
                // leaves the expiry line blank.
                if (DateTime.TryParse(expires, null, System.Globalization.DateTimeStyles.RoundtripKind, out t))
                    until = "This code works until " + t.ToLocalTime().ToString("h:mm tt") + ".";
                Show("Enter this code on your phone",
                    code != "" ? "Open app.storelink.example/pair, sign in as the owner or a manager, type the code, and choose the store this tablet is in." : Str(s, "message"),
                    code != "" ? code : null, until, false);
                primary.Text = "New code";
                // Without a code, the service message replaces the instructions and no New code
                // button is offered.
                primary.Visible = (code != "");
                break;
            }

            case "expired":
                Show("That code expired",
                    Str(s, "message") != "" ? Str(s, "message") : "Codes last ten minutes. Get a new one and try again.",
                    null, "", false);
                primary.Text = "New code";
                primary.Visible = true;
                break;

            case "paired":
            {
                var device = s.ContainsKey("device") ? s["device"] as Dictionary<string, object> : null;
                string store = device != null ? Str(device, "store") : "";
                Show("Paired" + (store != "" ? " with " + store : ""),
                    "Getting " + label + "…", null, "", false);
                break;
            }

            case "downloading":
            {
                var prog = s.ContainsKey("progress") ? s["progress"] as Dictionary<string, object> : null;
                int pct = prog != null ? Int(prog, "percent") : 0;
                // Byte counts are divided by 1048576, so 52428800 bytes reads as "50 MB". A total
                // of 0 drops the "of N MB" part.
                double doneMb = prog != null ? Int(prog, "transferredBytes") / 1048576.0 : 0;
                double totalMb = prog != null ? Int(prog, "totalBytes") / 1048576.0 : 0;
                Show("Downloading " + label,
                    "Version " + Str(s, "version") + ". This can take a few minutes on store Wi-Fi.",
                    null,
                    totalMb > 0 ? doneMb.ToString("0") + " of " + totalMb.ToString("0") + " MB" : doneMb.ToString("0") + " MB",
                    true);
                progress.Style = ProgressBarStyle.Continuous;
                // Clamps the percent into the bar's range: 105 shows as 100 and -1 as 0.
                progress.Value = Math.Max(0, Math.Min(100, pct));
                break;
            }

            case "installing":
                Show("Installing " + label, "Almost there.", null, "", true);
                progress.Style = ProgressBarStyle.Marquee;
                break;

            case "done":
                Show(label + " is installed",
                    Str(s, "message") != "" ? Str(s, "message") : "This tablet is connected to your store.",
                    null, "", false);
                cancel.Visible = false;
                // Keeps the first time done was seen, so the pause in Poll counts from when the
                // done screen first appeared.
                if (doneAt == DateTime.MinValue) doneAt = DateTime.Now;
                break;

            case "canceled":
                Finish(1);
                break;

            case "error":
                Show("Something went wrong", Str(s, "error"), null,
                    "Tap Try again, or cancel and run Setup later.", false);
                primary.Text = "Try again";
                primary.Visible = true;
                break;

            default:
                Show("Connecting this tablet to your store", "Working…", null, status, false);
                break;
        }
    }

    /// <summary>
    /// Resets every label and hides the progress bar and primary button, so each Render case that
    /// needs the button sets it visible after calling Show.
    /// </summary>
    void Show(string t, string b, string c, string d, bool bar)
    {
        title.Text = t;
        body.Text = b;
        code.Text = c ?? "";
        code.Visible = (c != null);
        detail.Text = d ?? "";
        progress.Visible = bar;
        primary.Visible = false;
    }

    void OnPrimary()
    {
        primary.Visible = false;
        // While a code is showing, the current pairing is canceled first so the start below issues
        // a fresh code. Failures are ignored.
        if (lastStatus == "pairing")
        {
            try { Post("/setup/cancel", "{}"); } catch { }
        }
        // If no start request has succeeded yet, this only reopens the 90-second wait and retries
        // the start.
        if (!startSent)
        {
            serviceWaitSince = DateTime.Now;
            SendStart();
            return;
        }
        // Clearing lastStatus makes the next status get logged even if it matches the one before
        // the restart.
        lastStatus = "";
        try { Post("/setup/start", "{\"product\":\"" + product + "\"}"); Log("restart " + product); }
        catch (Exception ex) { detail.Text = ex.Message; primary.Visible = true; }
    }

    void OnCancel()
    {
        var answer = MessageBox.Show(this,
            "Stop setup? Nothing will be installed on this tablet.",
            "MileRo Setup", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
        if (answer != DialogResult.Yes) return;
        // Finish runs even if the cancel request fails, so the user can always leave after
        // confirming.
        try { Post("/setup/cancel", "{}"); } catch { }
        Finish(1);
    }

    void OnClosing(object sender, FormClosingEventArgs e)
    {
        // Exit codes 0 and 1 are set only by Finish, so those closes go through. A user close
        // before then is stopped and sent through the confirmation in OnCancel. Other reasons,
        // such as a system shutdown, close with code 2.
        if (ConnectApp.ExitCode == 0 || ConnectApp.ExitCode == 1) return;
        if (e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; OnCancel(); }
    }

    void Finish(int exitCode)
    {
        // Must be set before Close, because OnClosing checks it to let this close through.
        ConnectApp.ExitCode = exitCode;
        timer.Stop();
        Log("exit " + exitCode);
        Close();
    }

    // -------------------------------------------------------------------------
    // HTTP
    // -------------------------------------------------------------------------

    Dictionary<string, object> Get(string path)
    {
        var req = (HttpWebRequest)WebRequest.Create(baseUrl + path);
        req.Method = "GET";
        req.Timeout = 8000;
        // A null proxy sends the request straight to the loopback service, with no system proxy in
        // between.
        req.Proxy = null;
        return Read(req);
    }

    Dictionary<string, object> Post(string path, string json)
    {
        var req = (HttpWebRequest)WebRequest.Create(baseUrl + path);
        req.Method = "POST";
        req.Timeout = 20000;
        req.Proxy = null;
        req.ContentType = "application/json";
        byte[] body = Encoding.UTF8.GetBytes(json);
        req.ContentLength = body.Length;
        using (var stream = req.GetRequestStream()) stream.Write(body, 0, body.Length);
        return Read(req);
    }

    static Dictionary<string, object> Read(HttpWebRequest req)
    {
        try
        {
            using (var response = (HttpWebResponse)req.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                // A body that is valid JSON but not an object, such as an array or null, gives an
                // empty dictionary, which Str and Int read as "" and 0.
                return Json.DeserializeObject(reader.ReadToEnd()) as Dictionary<string, object>
                       ?? new Dictionary<string, object>();
            }
        }
        catch (WebException ex)
        {
            var response = ex.Response as HttpWebResponse;
            // With no HTTP response at all (connection refused, timeout) the original WebException
            // is rethrown. Otherwise the service's "error" text, or "service returned 500" for
            // example, becomes the exception message that callers show.
            if (response == null) throw;
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                var body = Json.DeserializeObject(reader.ReadToEnd()) as Dictionary<string, object>;
                throw new Exception(body != null && body.ContainsKey("error")
                    ? Convert.ToString(body["error"])
                    : "service returned " + (int)response.StatusCode);
            }
        }
    }

    static string Str(Dictionary<string, object> d, string key)
    {
        object value;
        // A missing key, null dictionary or null value all give "", so callers can compare with ""
        // instead of checking for null.
        return (d != null && d.TryGetValue(key, out value) && value != null) ? Convert.ToString(value) : "";
    }

    static int Int(Dictionary<string, object> d, string key)
    {
        object value;
        if (d == null || !d.TryGetValue(key, out value) || value == null) return 0;
        // Going through double accepts JSON numbers of any numeric type and rounds to nearest, so
        // 42.6 becomes 43. Values outside the int range, or values that are not numbers, give 0.
        try { return Convert.ToInt32(Convert.ToDouble(value)); } catch { return 0; }
    }

    static string ProductLabel(string key)
    {
        switch (key)
        {
            case "preppy": return "Preppy";
            case "dms": return "DMS";
            case "ocguide": return "OCGuide";
            // Unknown keys are shown exactly as passed in, after the lowercasing done in the
            // constructor.
            default: return key;
        }
    }

    static void Log(string msg)
    {
        try
        {
            // Creates the logs folder on each call. Any failure is swallowed, so logging problems
            // never interrupt setup.
            Directory.CreateDirectory(Path.GetDirectoryName(LogFile));
            File.AppendAllText(LogFile, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + msg + Environment.NewLine);
        }
        catch { }
    }
}
