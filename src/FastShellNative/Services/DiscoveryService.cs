using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace FastShellNative.Services
{
    public class DiscoveryService
    {
        /// <summary>
        /// Discovery port only; the HTTP port comes from the reply and defaults to 47600.
        /// </summary>
        private const int DiscoveryPort = 47601;

        /// <summary>
        /// Checks whether there is at least one operational non-loopback IPv4 interface.
        /// </summary>
        public static bool HasUsableNetworkInterface()
        {
            try
            {
                foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (ni.OperationalStatus != OperationalStatus.Up)
                        continue;
                    var props = ni.GetIPProperties();
                    foreach (var ua in props.UnicastAddresses)
                    {
                        if (ua.Address.AddressFamily == AddressFamily.InterNetwork
                            && !IPAddress.IsLoopback(ua.Address))
                        {
                            return true;
                        }
                    }
                }
            }
            catch { /* best-effort */ }
            return false;
        }

        /// <summary>
        /// Polls until there is at least one operational non-loopback IPv4 interface, or until the timeout elapses.
        /// </summary>
        public static async Task WaitForNetworkAsync(int maxMs = 8000, int intervalMs = 300, CancellationToken ct = default)
        {
            var overallDeadline = DateTime.UtcNow.AddMilliseconds(maxMs);
            // Returns silently on timeout. Cancellation seen here also returns, but cancellation
            // during the delay surfaces as TaskCanceledException.
            while (!HasUsableNetworkInterface() && DateTime.UtcNow < overallDeadline && !ct.IsCancellationRequested)
            {
                await Task.Delay(intervalMs, ct).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Builds a list of candidate UDP broadcast addresses to query.
        /// Always includes 255.255.255.255 (limited broadcast) as a safe fallback,
        /// plus per-interface directed subnet broadcasts.
        /// When FASTSHELL_DISCOVERY_ADDRESS holds an address, the query goes to that address alone.
        /// </summary>
        private static List<string> BroadcastAddresses()
        {
            var configured = Environment.GetEnvironmentVariable("FASTSHELL_DISCOVERY_ADDRESS");
            if (!string.IsNullOrWhiteSpace(configured))
                return new List<string> { configured.Trim() };
            var addrs = new List<string> { "255.255.255.255" };
            try
            {
                foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (ni.OperationalStatus != OperationalStatus.Up) continue;
                    var props = ni.GetIPProperties();
                    foreach (var ua in props.UnicastAddresses)
                    {
                        if (ua.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                        if (IPAddress.IsLoopback(ua.Address)) continue;

                        var mask = ua.IPv4Mask;
                        if (mask == null) continue;

                        var ipBytes = ua.Address.GetAddressBytes();
                        var maskBytes = mask.GetAddressBytes();
                        var broadcast = new byte[4];
                        for (int i = 0; i < 4; i++)
                            broadcast[i] = (byte)(ipBytes[i] | (~maskBytes[i]));

                        var addr = new IPAddress(broadcast).ToString();
                        // Interfaces on the same subnet would otherwise produce duplicate sends.
                        if (!addrs.Contains(addr))
                            addrs.Add(addr);
                    }
                }
            }
            catch { /* fall back to 255.255.255.255 only */ }
            return addrs;
        }

        /// <summary>
        /// Broadcasts a UDP discovery query on all operational NICs (limited + subnet broadcasts)
        /// and waits up to 8 s for a FastShell server response.
        /// Returns the server's base URL (e.g. "http://192.168.1.10:47600") or null on timeout.
        /// The discovery payload is {"t":"fastshell-discover","v":1}.
        /// </summary>
        public static async Task<string?> DiscoverServerAsync(int overallMs = 8000, int intervalMs = 500, CancellationToken ct = default)
        {
            // Port 0 binds an ephemeral port; server replies must come back to it.
            using var sock = new UdpClient(0) { EnableBroadcast = true };
            var targets = BroadcastAddresses();
            var payload = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { t = "fastshell-discover", v = 1 }));
            var deadline = DateTime.UtcNow.AddMilliseconds(overallMs);
            // MinValue makes the first loop turn send immediately.
            var lastSend = DateTime.MinValue;
            Task<UdpReceiveResult>? receiveTask = null;

            while (DateTime.UtcNow < deadline && !ct.IsCancellationRequested)
            {
                // Send discovery burst on all targets (limited + subnet broadcasts) when the interval elapses
                if ((DateTime.UtcNow - lastSend).TotalMilliseconds >= intervalMs)
                {
                    foreach (var target in targets)
                    {
                        try { await sock.SendAsync(payload, payload.Length, target, DiscoveryPort); }
                        catch { /* ignore send errors — keep listening */ }
                    }
                    lastSend = DateTime.UtcNow;
                }

                // Wait for a response, bounded by the remaining time and the send interval
                var remaining = deadline - DateTime.UtcNow;
                if (remaining <= TimeSpan.Zero) break;
                // The wait is capped at intervalMs so resends keep happening while no reply
                // arrives.
                var waitMs = (int)Math.Min(remaining.TotalMilliseconds, intervalMs);
                if (waitMs <= 0) continue;

                // One receive stays pending across turns; a new one starts only once it has completed
                receiveTask ??= sock.ReceiveAsync();
                // On cancellation this delay completes as canceled rather than throwing. The loop
                // condition then exits, and null is returned.
                var delayTask = Task.Delay(waitMs, ct);
                var completed = await Task.WhenAny(receiveTask, delayTask).ConfigureAwait(false);
                if (completed != receiveTask) continue;

                try
                {
                    var result = await receiveTask.ConfigureAwait(false);
                    var json = Encoding.UTF8.GetString(result.Buffer);
                    using var doc = JsonDocument.Parse(json);
                    var root = doc.RootElement;
                    // Only replies tagged fastshell-server count. Non-JSON data, or a non-string
                    // "t", throws into the catch, and listening continues.
                    if (root.TryGetProperty("t", out var tEl) && tEl.GetString() == "fastshell-server")
                    {
                        // A missing or non-numeric port falls back to 47600. A number that is not
                        // a valid Int32 throws, and the whole reply is ignored.
                        var port = root.TryGetProperty("port", out var pEl) && pEl.ValueKind == JsonValueKind.Number
                            ? pEl.GetInt32()
                            : 47600;
                        return $"http://{result.RemoteEndPoint.Address}:{port}";
                    }
                }
                catch { /* malformed response – keep listening */ }
                finally { receiveTask = null; }
            }
            return null; // timeout, no server found
        }
    }
}
