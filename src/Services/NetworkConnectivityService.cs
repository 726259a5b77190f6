/*
 * Tracks whether the machine can reach the internet, and offers on-demand probes of a given host
 * and of a MySQL server. A lazily created single instance listens to system network-change events
 * and to a 15-second timer. Each trigger runs one status check: it first needs a non-loopback
 * interface that is Up, then makes an HTTP GET with a 3-second timeout, and it raises
 * NetworkStatusChanged only when the outcome differs from the stored one. The MySQL diagnosis runs
 * DNS, TCP and login steps in that order, returning early on a TCP failure. It records its
 * findings in a result object whose message method chooses between the summary and the errors.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;

namespace OBRENEX.Services
{
    public class NetworkConnectivityService
    {
        /// <summary>
        /// Created on first access to Instance, and from then on shared by every caller, so the
        /// event subscriptions and the timer exist once per process.
        /// </summary>
        private static NetworkConnectivityService? _instance;
        private static readonly object _lock = new object();

        /// <summary>
        /// Starts false, so the first check raises NetworkStatusChanged only if it finds the
        /// machine online; a machine that starts offline raises nothing until it comes online.
        /// </summary>
        private bool _isOnline;
        private NetworkInterface[] _networkInterfaces;
        /// <summary>
        /// Holding the timer in a field of the long-lived instance keeps it from being garbage
        /// collected, which would stop the fallback polling.
        /// </summary>
        private Timer? _pollingTimer;

        /// <summary>
        /// Raised on whichever thread finished the check, such as a timer pool thread or a
        /// network-change callback thread, so UI subscribers must marshal to their own thread.
        /// </summary>
        public event EventHandler<NetworkStatusChangedEventArgs>? NetworkStatusChanged;

        public static NetworkConnectivityService Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (_lock)
                    {
                        // The second null test inside the lock stops two threads that both passed
                        // the first test from each building an instance and subscribing to the
                        // system events twice.
                        if (_instance == null)
                        {
                            _instance = new NetworkConnectivityService();
                        }
                    }
                }
                return _instance;
            }
        }

        private NetworkConnectivityService()
        {
            // Monitor network interface changes
            NetworkChange.NetworkAddressChanged += OnNetworkAddressChanged;
            NetworkChange.NetworkAvailabilityChanged += OnNetworkAvailabilityChanged;
            // The discard means the constructor does not wait, so IsOnline reads false until this
            // first check completes.
            _ = CheckNetworkStatus();

            // Fallback poll in case system events are delayed or missed.
            _pollingTimer = new Timer(_ => _ = CheckNetworkStatus(), null, TimeSpan.FromSeconds(15), TimeSpan.FromSeconds(15));
        }

        public bool IsOnline => _isOnline;

        /// <summary>
        /// Declared async void because the system event delegate requires a void return; the
        /// handler hands control back to the event source at the first await.
        /// </summary>
        private async void OnNetworkAddressChanged(object? sender, EventArgs e)
        {
            await CheckNetworkStatus();
        }

        private async void OnNetworkAvailabilityChanged(object? sender, NetworkAvailabilityEventArgs e)
        {
            await CheckNetworkStatus();
        }

        private async Task CheckNetworkStatus()
        {
            // Keeps the old value so a change can be detected: if the stored value was false and
            // the check returns true, the event fires with IsOnline true, while two true results
            // in a row fire nothing.
            var wasOnline = _isOnline;
            _isOnline = await CheckInternetConnection();

            if (wasOnline != _isOnline)
            {
                OnNetworkStatusChanged(new NetworkStatusChangedEventArgs { IsOnline = _isOnline });
            }
        }

        private async Task<bool> CheckInternetConnection()
        {
            try
            {
                var networkInterfaces = NetworkInterface.GetAllNetworkInterfaces();
                _networkInterfaces = networkInterfaces;

                // Without any interface there is nothing to test, so the method reports offline
                // without making a network request.
                if (networkInterfaces.Length == 0)
                {
                    return false;
                }

                var hasActiveNic = false;
                foreach (var nic in networkInterfaces)
                {
                    // The loopback adapter is always present and Up, so it is skipped; otherwise
                    // every machine would pass this step.
                    if (nic.NetworkInterfaceType != NetworkInterfaceType.Loopback &&
                        nic.OperationalStatus == OperationalStatus.Up)
                    {
                        hasActiveNic = true;
                        break;
                    }
                }

                if (!hasActiveNic)
                {
                    return false;
                }

                // Try a quick HTTP connectivity captive endpoint.
                using (var client = new System.Net.Http.HttpClient())
                {
                    // Bounds the probe at 3 seconds, so a blocked network yields offline quickly
                    // instead of waiting for the default HttpClient timeout.
                    client.Timeout = TimeSpan.FromMilliseconds(3000);
                    try
                    {
                        var response = await client.GetAsync("http://clients3.google.com/generate_204");
                        // IsSuccessStatusCode accepts any 2xx status, so the endpoint's 204 No
                        // Content counts as online.
                        return response.IsSuccessStatusCode;
                    }
                    catch
                    {
                        // A timeout surfaces as an exception from GetAsync and lands here, as do
                        // DNS and connection errors.
                        return false;
                    }
                }
            }
            catch
            {
                // Catches failures outside the HTTP call, such as enumerating interfaces, so the
                // check never throws to its callers.
                return false;
            }
        }

        /// <summary>
        /// Check if can reach specific server
        /// </summary>
        public async Task<bool> CanReachServerAsync(string serverAddress, int timeoutMs = 5000)
        {
            try
            {
                using (var ping = new Ping())
                {
                    var reply = await ping.SendPingAsync(serverAddress, timeoutMs);
                    // Any reply status other than Success, such as TimedOut, counts as
                    // unreachable; a host that drops ICMP reads as unreachable even if it serves
                    // TCP.
                    return reply.Status == IPStatus.Success;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Check if can connect to MySQL server
        /// </summary>
        public async Task<bool> CanReachMySQLServerAsync(string host, int port = 3306, int timeoutMs = 5000)
        {
            try
            {
                using (var client = new System.Net.Sockets.TcpClient())
                {
                    var connectTask = client.ConnectAsync(host, port);
                    // Races the connect against a delay: with timeoutMs 5000, a connect still
                    // pending after 5 seconds loses and the method returns false; the using block
                    // then disposes the client.
                    var result = await Task.WhenAny(connectTask, Task.Delay(timeoutMs));
                    return result == connectTask && connectTask.IsCompletedSuccessfully;
                }
            }
            catch
            {
                return false;
            }
        }

        public async Task<MySqlDiagnosticsResult> DiagnoseMySqlServerAsync(string host, int port = 3306, string? database = null, string? username = null, string? password = null, int timeoutMs = 5000)
        {
            var result = new MySqlDiagnosticsResult
            {
                Host = host,
                Port = port,
                Database = database,
                Username = username,
                PasswordProvided = !string.IsNullOrWhiteSpace(password)
            };

            // A blank host returns before any network call, leaving DnsResolved and PortOpen
            // false.
            if (string.IsNullOrWhiteSpace(host))
            {
                result.Errors.Add("Host is empty.");
                result.Summary = "MySQL host is empty.";
                return result;
            }

            // DNS resolution check
            try
            {
                var addresses = await Dns.GetHostAddressesAsync(host).ConfigureAwait(false);
                result.DnsResolved = addresses != null && addresses.Length > 0;
                // A DNS failure only records an error; the TCP check still runs with the same
                // host.
                if (!result.DnsResolved)
                {
                    result.Errors.Add($"DNS could not resolve host '{host}'.");
                }
            }
            catch (Exception ex)
            {
                result.DnsResolved = false;
                result.Errors.Add($"DNS lookup failed for '{host}': {ex.Message}");
            }

            // Port reachability check
            try
            {
                using (var client = new System.Net.Sockets.TcpClient())
                {
                    var connectTask = client.ConnectAsync(host, port);
                    var completed = await Task.WhenAny(connectTask, Task.Delay(timeoutMs)).ConfigureAwait(false);
                    if (completed != connectTask)
                    {
                        result.PortOpen = false;
                        result.Errors.Add($"TCP port {port} is not responding on '{host}'. Check whether MySQL is running and listening on that port.");
                        result.Summary = $"Host '{host}' is reachable at network level but MySQL port {port} is closed or not listening.";
                        return result;
                    }
                    // Awaiting the completed connect rethrows its failure, such as a refused
                    // connection, so that the catch blocks below record it.
                    await connectTask.ConfigureAwait(false);
                    result.PortOpen = true;
                }
            }
            catch (System.Net.Sockets.SocketException ex)
            {
                result.PortOpen = false;
                result.Errors.Add($"Socket error connecting to '{host}:{port}': {ex.Message}");
                result.Summary = $"Connection to '{host}:{port}' failed at the TCP layer.";
                return result;
            }
            catch (Exception ex)
            {
                result.PortOpen = false;
                result.Errors.Add($"Network error while connecting to '{host}:{port}': {ex.Message}");
                result.Summary = $"Connection to '{host}:{port}' failed unexpectedly.";
                return result;
            }

            // If DB/username are not provided, skip authentication check
            if (string.IsNullOrWhiteSpace(database) || string.IsNullOrWhiteSpace(username))
            {
                // No error is added here, so GetUserFriendlyMessage returns this summary rather
                // than "Connection check passed."
                result.Summary = $"Host '{host}:{port}' is reachable. Missing database or username details prevents a full MySQL login check.";
                return result;
            }

            // MySQL authentication + DB check
            try
            {
                // ConnectionTimeout is in seconds, with a floor of 3: timeoutMs 5000 gives 5,
                // while 2500 gives 2 by integer division and is raised to 3.
                var builder = new MySql.Data.MySqlClient.MySqlConnectionStringBuilder
                {
                    Server = host,
                    Port = (uint)port,
                    Database = database,
                    UserID = username,
                    Password = password ?? string.Empty,
                    ConnectionTimeout = (uint)Math.Max(3, timeoutMs / 1000)
                };

                var connStr = builder.ToString();
                using (var connection = new MySql.Data.MySqlClient.MySqlConnection(connStr))
                {
                    // Opening the connection checks the credentials and the named database
                    // together, so one success sets both flags.
                    await connection.OpenAsync().ConfigureAwait(false);
                    result.MySqlReachable = true;
                    result.DatabaseAccessible = true;
                    result.Summary = $"MySQL is reachable at '{host}:{port}' and database '{database}' is accessible.";
                    return result;
                }
            }
            catch (MySql.Data.MySqlClient.MySqlException ex)
            {
                result.MySqlReachable = false;
                result.DatabaseAccessible = false;

                // The inner exception is tested too, because the MySQL error number may sit on a
                // wrapped exception; 1045 is rejected credentials and 1049 is an unknown database.
                if (ex.Number == 1045 || (ex.InnerException as MySql.Data.MySqlClient.MySqlException)?.Number == 1045)
                {
                    result.Errors.Add("MySQL username/password is incorrect.");
                }
                else if (ex.Number == 1049 || (ex.InnerException as MySql.Data.MySqlClient.MySqlException)?.Number == 1049)
                {
                    result.Errors.Add($"Database '{database}' does not exist on the server.");
                }
                else if (ex.Number == 2003 || ex.Number == 2006)
                {
                    result.Errors.Add($"MySQL server refused the connection on '{host}:{port}'. Check the database service and firewall rules.");
                }
                else
                {
                    result.Errors.Add($"MySQL authentication/database test failed: {ex.Message}");
                }

                // Joins every error collected so far, including any earlier DNS error, into one
                // space-separated summary.
                result.Summary = $"MySQL login failed for '{host}:{port}'. {string.Join(" ", result.Errors)}";
                return result;
            }
            catch (Exception ex)
            {
                result.MySqlReachable = false;
                result.DatabaseAccessible = false;
                result.Errors.Add($"Unexpected MySQL validation failure: {ex.Message}");
                result.Summary = $"Unexpected MySQL validation failure on '{host}:{port}'.";
                return result;
            }
        }

        protected virtual void OnNetworkStatusChanged(NetworkStatusChangedEventArgs e)
        {
            // The null-conditional call makes raising the event a no-op when nothing is
            // subscribed.
            NetworkStatusChanged?.Invoke(this, e);
        }
    }

    public class NetworkStatusChangedEventArgs : EventArgs
    {
        public bool IsOnline { get; set; }
    }

    /// <summary>
    /// Filled step by step by DiagnoseMySqlServerAsync; the boolean flags stay false for any step
    /// that was never reached.
    /// </summary>
    public class MySqlDiagnosticsResult
    {
        public string Host { get; set; }
        public int Port { get; set; }
        public string? Database { get; set; }
        public string? Username { get; set; }
        public bool PasswordProvided { get; set; }

        public bool DnsResolved { get; set; }
        public bool PortOpen { get; set; }
        public bool MySqlReachable { get; set; }
        public bool DatabaseAccessible { get; set; }

        public List<string> Errors { get; } = new List<string>();
        public string? Summary { get; set; }

        /// <summary>
        /// Prefers the summary when there are no errors, falls back to a fixed pass message when
        /// both are empty, and otherwise ignores the summary: errors "a" and "b" give "a | b".
        /// </summary>
        public string GetUserFriendlyMessage()
        {
            if (this.Errors.Count == 0 && !string.IsNullOrWhiteSpace(this.Summary))
            {
                return this.Summary;
            }

            if (this.Errors.Count == 0)
            {
                return "Connection check passed.";
            }

            return string.Join(" | ", this.Errors);
        }
    }
}
