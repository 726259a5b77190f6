/*
 * Lets machines on the LAN find the host of the MySQL database by UDP broadcast. On the host,
 * StartResponder binds one UdpClient to the discovery port and hands it to a background loop. That
 * loop answers each request matching the request text exactly with a JSON LanServerInfo built from
 * MySQLConfig. On a client, DiscoverServersAsync broadcasts the same text to that port and
 * collects replies until its timeout, listing each host and port once. Both sides get the port
 * from GetDiscoveryPort, so they only meet when their configs agree on it.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using OBRENEX.Config;

namespace OBRENEX.Services
{
    /// <summary>
    /// Finds the OBRENEX LAN server over UDP. The server's responder answers discovery requests on
    /// MySQLConfig.LanDiscoveryPort with its database host, port and machine name.
    /// </summary>
    public class LanDiscoveryService
    {
        /// <summary>
        /// Used both as the broadcast payload and as the text the responder compares against. The
        /// whole packet must equal it as UTF-8, so extra bytes such as a trailing newline make the
        /// responder skip it.
        /// </summary>
        private const string RequestMessage = "OBRENEX_DISCOVER";

        private static LanDiscoveryService? _instance;
        private static readonly object _lock = new object();
        /// <summary>
        /// Set by StartResponder and then read by RespondAsync without a lock; the assignment
        /// happens before the loop task is started.
        /// </summary>
        private UdpClient? _responder;

        public static LanDiscoveryService Instance
        {
            get
            {
                // The outer check skips the lock once an instance exists. The inner check stops
                // two threads that both saw null from creating two instances.
                if (_instance == null)
                {
                    lock (_lock)
                    {
                        if (_instance == null)
                        {
                            _instance = new LanDiscoveryService();
                        }
                    }
                }
                return _instance;
            }
        }

        /// <summary>
        /// Serialized with default System.Text.Json options, so the JSON property names are Host,
        /// Port and ServerName exactly as written.
        /// </summary>
        public class LanServerInfo
        {
            public string Host { get; set; }
            public int Port { get; set; }
            public string ServerName { get; set; }
        }

        /// <summary>
        /// Starts answering discovery requests in the background; a second call does nothing.
        /// </summary>
        public void StartResponder()
        {
            try
            {
                lock (_lock)
                {
                    // A bound responder makes repeat calls return before they try to bind the port
                    // again.
                    if (_responder != null) return;
                    // Binds on all interfaces. If the port is taken, the constructor throws and
                    // the catch logs it, and _responder stays null so a later call can try again.
                    _responder = new UdpClient(new IPEndPoint(IPAddress.Any, GetDiscoveryPort()));
                }
                _ = Task.Run(RespondAsync);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"[LanDiscoveryService] Error starting responder: {ex.Message}");
            }
        }

        private async Task RespondAsync()
        {
            // Runs until the client is disposed. Any other error is logged, and the loop waits for
            // the next packet.
            while (true)
            {
                try
                {
                    var request = await _responder.ReceiveAsync();
                    if (Encoding.UTF8.GetString(request.Buffer) != RequestMessage) continue;

                    var config = MySQLConfig.Instance;
                    // MySQLConfig is read on every request, so config edits show in later replies.
                    // A port text that does not parse, such as an empty string, is reported as
                    // 3306.
                    var reply = JsonSerializer.SerializeToUtf8Bytes(new LanServerInfo
                    {
                        Host = config.Host,
                        Port = int.TryParse(config.Port, out var port) ? port : 3306,
                        ServerName = Environment.MachineName
                    });
                    // Replies go straight to the sender's address and port, which is where the
                    // discovering client is receiving.
                    await _responder.SendAsync(reply, reply.Length, request.RemoteEndPoint);
                }
                catch (ObjectDisposedException)
                {
                    // Disposing the client ends the pending receive with this exception; this is
                    // the loop's only exit.
                    return;
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Debug.WriteLine($"[LanDiscoveryService] Responder error: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Broadcasts one request on the discovery port and gathers the answers until timeoutMs has
        /// passed. A server that reports a loopback or empty host is reached at the address it
        /// answered from.
        /// </summary>
        public async Task<List<LanServerInfo>> DiscoverServersAsync(int timeoutMs)
        {
            var servers = new List<LanServerInfo>();
            // The unbound client gets a temporary local port, and replies come back to that port
            // rather than to the discovery port.
            using (var client = new UdpClient())
            using (var cts = new CancellationTokenSource(timeoutMs))
            {
                client.EnableBroadcast = true;
                var request = Encoding.UTF8.GetBytes(RequestMessage);
                // Sends to the limited broadcast address, which routers do not forward, so only
                // the local subnet is asked.
                await client.SendAsync(request, request.Length, new IPEndPoint(IPAddress.Broadcast, GetDiscoveryPort()));

                while (true)
                {
                    UdpReceiveResult answer;
                    try
                    {
                        // The token's countdown started when it was created, so timeoutMs covers
                        // the send as well as all receives.
                        answer = await client.ReceiveAsync(cts.Token);
                    }
                    catch (OperationCanceledException)
                    {
                        // Timeout is the normal end of collection, not an error.
                        break;
                    }

                    try
                    {
                        var server = JsonSerializer.Deserialize<LanServerInfo>(answer.Buffer);
                        if (server == null || server.Port <= 0) continue;
                        if (string.IsNullOrWhiteSpace(server.Host) ||
                            server.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase) ||
                            (IPAddress.TryParse(server.Host, out var address) && IPAddress.IsLoopback(address)))
                        {
                            server.Host = answer.RemoteEndPoint.Address.ToString();
                        }
                        // A server that answers twice with the same host and port, compared as
                        // exact strings, is listed once.
                        if (!servers.Exists(s => s.Host == server.Host && s.Port == server.Port))
                        {
                            servers.Add(server);
                        }
                    }
                    catch (JsonException)
                    {
                        // Not an OBRENEX answer
                    }
                }
            }
            return servers;
        }

        private static int GetDiscoveryPort()
        {
            var port = MySQLConfig.Instance.LanDiscoveryPort;
            // A zero or negative configured port falls back to MySQLConfig.DefaultDiscoveryPort.
            return port > 0 ? port : MySQLConfig.DefaultDiscoveryPort;
        }
    }
}
