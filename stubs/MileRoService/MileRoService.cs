// Stand-in for the MileRo service, the Windows service that Connect drives on 127.0.0.1.
// It walks one setup through the statuses Connect shows; it pairs with no store and installs nothing.
//   mono MileRoService.exe [--port 47811] [--code-seconds 600]
// POST /pair {"code","store"} stands in for the owner's phone, POST /portal {"url"} for a Wi-Fi sign-in page.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

/// <summary>
/// Serves JSON on loopback through an HttpListener, one request at a time, with a single shared
/// setup dictionary that every handler reads and that POST /setup/start replaces. The status
/// advances only when GET /setup/status calls Step. Without a portal URL it goes from
/// checking-network to pairing with a new six-digit code. It then goes from paired to downloading,
/// climbs in 25 percent steps, and moves on to installing and then done. POST /pair succeeds only
/// while pairing, with the current code and before expiresAt. A request that throws is logged, and
/// the loop keeps serving.
/// </summary>
static class MileRoService
{
    static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
    static readonly Random Digits = new Random();
    static readonly string[] Products = { "preppy", "dms", "ocguide" };
    const long TotalBytes = 48L * 1048576;

    static Dictionary<string, object> setup = new Dictionary<string, object> { { "status", "idle" } };
    static string portalUrl = "";
    static int codeSeconds = 600;

    static int Main(string[] args)
    {
        int port = 47811;
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == "--port" && i + 1 < args.Length) int.TryParse(args[++i], out port);
            else if (args[i] == "--code-seconds" && i + 1 < args.Length) int.TryParse(args[++i], out codeSeconds);
        }

        var listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        listener.Start();
        Console.WriteLine("MileRo service stand-in listening on 127.0.0.1:" + port);
        while (true)
        {
            try
            {
                var context = listener.GetContext();
                var request = context.Request;
                Dictionary<string, object> body;
                using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                    body = Json.DeserializeObject(reader.ReadToEnd()) as Dictionary<string, object>
                           ?? new Dictionary<string, object>();
                string call = request.HttpMethod + " " + request.Url.AbsolutePath;
                int statusCode = 200;
                object answer = Handle(call, body, ref statusCode);
                Console.WriteLine(call + " -> " + statusCode + " " + Str(setup, "status"));

                byte[] bytes = Encoding.UTF8.GetBytes(Json.Serialize(answer));
                context.Response.StatusCode = statusCode;
                context.Response.ContentType = "application/json";
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
            catch (Exception e) { Console.WriteLine("request failed: " + e.Message); }
        }
    }

    static object Handle(string call, Dictionary<string, object> body, ref int statusCode)
    {
        switch (call)
        {
            case "POST /setup/start":
            {
                string product = Str(body, "product");
                setup = new Dictionary<string, object> { { "status", "checking-network" }, { "product", product } };
                if (Array.IndexOf(Products, product) < 0)
                {
                    setup["status"] = "error";
                    setup["error"] = "Unknown product: " + product;
                }
                return setup;
            }

            case "GET /setup/status":
                Step();
                return setup;

            case "POST /setup/cancel":
                setup["status"] = "canceled";
                return setup;

            case "POST /pair":
                if (Str(setup, "status") != "pairing" || Str(body, "code") != Str(setup, "code") || Expired())
                {
                    statusCode = 400;
                    return new Dictionary<string, object> { { "error", "No such code" } };
                }
                setup["status"] = "paired";
                setup["device"] = new Dictionary<string, object> { { "store", Str(body, "store") } };
                return setup;

            case "POST /portal":
                portalUrl = Str(body, "url");
                return new Dictionary<string, object> { { "portalUrl", portalUrl } };

            default:
                statusCode = 404;
                return new Dictionary<string, object> { { "error", "Not found" } };
        }
    }

    // Moves the setup one step where it moves by itself.
    static void Step()
    {
        switch (Str(setup, "status"))
        {
            case "checking-network":
            case "needs-signin":
                if (portalUrl != "")
                {
                    setup["status"] = "needs-signin";
                    setup["network"] = new Dictionary<string, object> { { "portalUrl", portalUrl } };
                    break;
                }
                setup.Remove("network");
                setup["status"] = "pairing";
                setup["code"] = Digits.Next(1000000).ToString("000000");
                setup["expiresAt"] = DateTime.UtcNow.AddSeconds(codeSeconds).ToString("o");
                break;

            case "pairing":
                if (Expired()) setup["status"] = "expired";
                break;

            case "paired":
                setup["status"] = "downloading";
                setup["version"] = "1.0.0";
                Progress(25);
                break;

            case "downloading":
                int percent = (int)((Dictionary<string, object>)setup["progress"])["percent"];
                if (percent < 100) Progress(percent + 25);
                else setup["status"] = "installing";
                break;

            case "installing":
                setup["status"] = "done";
                break;
        }
    }

    static void Progress(int percent)
    {
        setup["progress"] = new Dictionary<string, object>
        {
            { "percent", percent },
            { "transferredBytes", TotalBytes * percent / 100 },
            { "totalBytes", TotalBytes }
        };
    }

    static bool Expired()
    {
        return DateTime.UtcNow > DateTime.Parse(Str(setup, "expiresAt"), null, DateTimeStyles.RoundtripKind);
    }

    static string Str(Dictionary<string, object> d, string key)
    {
        object value;
        return d.TryGetValue(key, out value) && value != null ? Convert.ToString(value) : "";
    }
}
