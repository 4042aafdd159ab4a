// Stand-in for the servers the launcher talks to, on loopback: the platform's sign-in page and getUserInfo
// on port, the game's login_check and API on port+1, and on port+2 the CDN that serves the game pack (the
// stand-in game swwmhy.exe beside this program, with a publish.txt of the pack version). Separate ports, as
// separate hosts, keep each within the client's two connections a host.
// Start: Servers.exe [port=8901] [version=1] [userId=10001] [fcm=false] [cardState=1] [packStatus=200]
// Each request is printed as a line "GET <path and query> [Range]".
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json;

var options = new Dictionary<string, string> { ["port"] = "8901", ["version"] = "1", ["userId"] = "10001", ["fcm"] = "false", ["cardState"] = "1", ["packStatus"] = "200" };
foreach (var arg in args)
    options[arg.Split('=')[0]] = arg.Substring(arg.IndexOf('=') + 1);
int port = int.Parse(options["port"]);
string version = options["version"], cdn = $"http://127.0.0.1:{port + 2}/cdn/";
string packPath = $"/cdn/Resources/Windows/Pack/SWPack/{version}/sw_game.zip";
var codes = new HashSet<string>();
var tokens = new HashSet<string>();

byte[] pack;
using (var zipped = new MemoryStream()) {
    using (var zip = new ZipArchive(zipped, ZipArchiveMode.Create)) {
        zip.CreateEntryFromFile(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "swwmhy.exe"), "swwmhy.exe");
        using var publish = new StreamWriter(zip.CreateEntry("swwmhy_Data/StreamingAssets/Windows/publish.txt").Open());
        publish.Write(JsonConvert.SerializeObject(new { appVersion = version }));
    }
    pack = zipped.ToArray();
}

var listener = new HttpListener();
for (int i = 0; i < 3; i++)
    listener.Prefixes.Add($"http://127.0.0.1:{port + i}/");
listener.Start();
Console.WriteLine($"listening on 127.0.0.1:{port}-{port + 2}");
while (true) {
    var context = listener.GetContext();
    var request = context.Request;
    var response = context.Response;
    string path = request.Url.AbsolutePath, range = request.Headers["Range"];
    Console.WriteLine($"{request.HttpMethod} {request.Url.PathAndQuery} {range}".TrimEnd());
    object answer = null;
    byte[] body = null;
    if (request.QueryString["redirectUri"] != null) {
        string code = Guid.NewGuid().ToString("N");
        codes.Add(code);
        response.Redirect(request.QueryString["redirectUri"] + "?code=" + code);
    } else if (path.EndsWith("/login_check")) {
        if (codes.Remove(request.QueryString["code"] ?? "")) {
            string token = Guid.NewGuid().ToString("N");
            tokens.Add(token);
            answer = new { Code = 0, AccessToken = token };
        } else {
            answer = new { Code = 1, Msg = "invalid code" };
        }
    } else if (path.EndsWith("/getUserInfo/")) {
        answer = tokens.Contains(request.QueryString["accessToken"] ?? "")
            ? new { code = 0, userId = options["userId"], fcm = bool.Parse(options["fcm"]), cardState = int.Parse(options["cardState"]) }
            : new { code = 1, msg = "invalid accessToken" };
    } else if (path.Contains("/static/md5/")) {
        answer = new { cdn, version };
    } else if (path == packPath && options["packStatus"] != "200") {
        response.StatusCode = int.Parse(options["packStatus"]);
    } else if (path == packPath) {
        long from = range == null ? 0 : long.Parse(range.Substring("bytes=".Length).Split('-')[0]);
        if (range != null) {
            response.StatusCode = 206;
            response.AddHeader("Content-Range", $"bytes {from}-{pack.Length - 1}/{pack.Length}");
        }
        body = pack.Skip((int)from).ToArray();
    } else {
        response.StatusCode = 404;
    }
    if (answer != null) {
        response.ContentType = "application/json";
        body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(answer));
    }
    try {
        if (body != null) {
            response.ContentLength64 = body.Length;
            response.OutputStream.Write(body, 0, body.Length);
        }
        response.Close();
    } catch (Exception e) {
        Console.WriteLine(e.Message);
    }
}
