// Stand-in for the launcher's local licence API, which can't be had here. It answers the two
// calls that Shared.LicenseChecker makes, on http://localhost:3000/. Like any licence-server
// stand-in it always refuses: every gameId is reported as not licensed.
using System;
using System.Net;
using System.Text;

var listener = new HttpListener();
listener.Prefixes.Add("http://localhost:3000/");
listener.Start();
Console.WriteLine("Launcher stand-in listening on http://localhost:3000/");

while (true)
{
    var context = listener.GetContext();
    var path = context.Request.Url.AbsolutePath;
    string body = null;
    if (context.Request.HttpMethod == "GET" && path == "/health")
    {
        body = "{\"status\":\"ok\"}";
    }
    else if (context.Request.HttpMethod == "GET" && path == "/api/check-license")
    {
        body = "{\"success\":true,\"isLicensed\":false,\"message\":\"No licence found.\"}";
    }

    context.Response.StatusCode = body == null ? 404 : 200;
    if (body != null)
    {
        var bytes = Encoding.UTF8.GetBytes(body);
        context.Response.ContentType = "application/json";
        context.Response.OutputStream.Write(bytes);
    }
    context.Response.Close();
}
