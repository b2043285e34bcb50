// Stand-in for the FastShell server, which is outside code and can't be had here.
// It answers the cashier's UDP discovery on port 47601 with its HTTP port, and serves over HTTP
// on that port (47600 by default, or the first argument) the plain page that the cashier opens.
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

var port = args.Length > 0 ? int.Parse(args[0]) : 47600;
var udp = new UdpClient(new IPEndPoint(IPAddress.Any, 47601));
var reply = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { t = "fastshell-server", port }));

_ = Task.Run(async () =>
{
    while (true)
    {
        var query = await udp.ReceiveAsync();
        try
        {
            using var doc = JsonDocument.Parse(query.Buffer);
            if (doc.RootElement.GetProperty("t").GetString() != "fastshell-discover") continue;
        }
        catch { continue; /* not a discovery query – pass it over */ }
        await udp.SendAsync(reply, query.RemoteEndPoint);
        Console.WriteLine($"Discovery query from {query.RemoteEndPoint}: answered with port {port}");
    }
});

var app = WebApplication.Create();
app.MapGet("/", () => Results.Content(
    "<!DOCTYPE html><html lang=\"ru\"><head><meta charset=\"utf-8\"><title>FastShell</title></head>"
    + "<body><h1>FastShell Касса</h1><p>Панель сервера-заглушки FastShell.</p></body></html>",
    "text/html; charset=utf-8"));
app.Run($"http://0.0.0.0:{port}");
