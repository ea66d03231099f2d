/*
 * Keeps an installed Velopack app updated in the background. Start builds an update manager over a
 * web feed and, if the app is installed, starts a loop that checks for a release and downloads it.
 * After a miss or a failure the loop waits 30 minutes and tries again, and it stops for good once
 * one release is staged. Install applies the staged release and restarts, and Dispose cancels the
 * loop. Downloads use a custom downloader whose handler, when a normal HTTPS GET to the update
 * host fails, retries against addresses from a public DNS-over-HTTPS lookup and remembers one that
 * succeeds.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Velopack;
using Velopack.Locators;
using Velopack.Sources;

namespace FenvaRen
{
    public sealed class AppUpdates : IDisposable
    {
        internal const string DownloadHost = "attendance-updates.example";
        private const string DownloadSite = "https://attendance-updates.example/";
        public const string Feed = "https://attendance-updates.example/";

        /// <summary>
        /// Started by the constructor and never awaited directly; Dispose only attaches a
        /// continuation to it.
        /// </summary>
        private readonly Task polling;
        private readonly Velopack.UpdateManager manager;
        /// <summary>
        /// Written by the polling task and read by Waiting and Install, so it stays null until a
        /// release has been fully downloaded.
        /// </summary>
        private UpdateInfo? staged;
        private readonly CancellationTokenSource stop = new CancellationTokenSource();

        public string? Waiting
        {
            get { return staged?.TargetFullRelease.Version.ToString(); }
        }

        private AppUpdates(Velopack.UpdateManager manager)
        {
            this.manager = manager;
            // Polling starts as soon as the object exists, so no separate start call is needed.
            polling = Task.Run(() => PollAsync(stop.Token));
        }

        public static AppUpdates? Start(string feed)
        {
            try
            {
                var manager = CreateManager(feed);
                // Callers must handle null, which comes back both when the app is not installed
                // and when creating the manager throws.
                return manager.IsInstalled ? new AppUpdates(manager) : null;
            }
            catch (Exception error)
            {
                Trace.TraceWarning("Could not start the Attendance updater: {0}", error.Message);
                return null;
            }
        }

        internal static Velopack.UpdateManager CreateManager(string feed, IVelopackLocator? locator = null)
        {
            // UpdateDownloader treats any timeout it receives as minutes, so a value of 2 handed
            // to it becomes a two-minute limit.
            return new Velopack.UpdateManager(
                new SimpleWebSource(new Uri(feed), new UpdateDownloader(), timeout: 2),
                null,
                locator
            );
        }

        public void Install()
        {
            // Does nothing until the polling loop has staged a release.
            if (staged != null)
            {
                manager.ApplyUpdatesAndRestart(staged.TargetFullRelease, null);
            }
        }

        internal static async Task<UpdateInfo?> StageAsync(Velopack.UpdateManager manager, CancellationToken cancellation)
        {
            // This call takes no token, so cancellation is only noticed after it returns, by the
            // next line.
            var update = await manager.CheckForUpdatesAsync().ConfigureAwait(false);
            cancellation.ThrowIfCancellationRequested();
            if (update == null)
            {
                return null;
            }

            // The update is returned only after its download finishes, so a non-null result means
            // the package is ready to apply.
            await manager.DownloadUpdatesAsync(update, null, cancellation).ConfigureAwait(false);
            return update;
        }

        private async Task PollAsync(CancellationToken cancellation)
        {
            try
            {
                while (!cancellation.IsCancellationRequested)
                {
                    try
                    {
                        // The assignment publishes the result to staged, and the loop ends at the
                        // first release found, with no further checks after that.
                        if ((staged = await StageAsync(manager, cancellation).ConfigureAwait(false)) != null)
                        {
                            return;
                        }
                    }
                    catch (Exception error) when (!cancellation.IsCancellationRequested)
                    {
                        // The filter lets errors raised while cancelling reach the outer handler;
                        // any other failure is logged and the loop waits and tries again.
                        Trace.TraceWarning("Attendance update check failed: {0}", error.Message);
                    }

                    // On cancellation the delay throws OperationCanceledException, which the outer
                    // filter swallows so the task ends quietly.
                    await Task.Delay(TimeSpan.FromMinutes(30), cancellation).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
            {
            }
        }

        public void Dispose()
        {
            stop.Cancel();
            // Dispose does not block. The token source is disposed only after the loop has
            // finished, so its token stays valid while the loop runs.
            polling.ContinueWith(completed =>
            {
                if (completed.IsFaulted)
                {
                    Trace.TraceWarning("Attendance updater stopped: {0}", completed.Exception.GetBaseException().Message);
                }
                stop.Dispose();
            }, TaskScheduler.Default);
        }
    }

    internal sealed class UpdateDownloader : HttpClientFileDownloader
    {
        /// <summary>
        /// Shared by all requests through this downloader: set when a fallback address returns
        /// success, and cleared when a later request to it fails in a retryable way.
        /// </summary>
        private IPAddress? workingAddress;

        public override async Task DownloadFile(string url, string targetFile, Action<int> progress,
            IDictionary<string, string>? headers, double timeout, CancellationToken cancellation = default)
        {
            using (var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellation))
            {
                // Adds an overall limit on top of the caller's token; for example, a timeout of 2
                // cancels the whole download after two minutes.
                deadline.CancelAfter(TimeSpan.FromMinutes(timeout));
                await base.DownloadFile(url, targetFile, progress, headers, timeout, deadline.Token).ConfigureAwait(false);
            }
        }

        protected override async Task DownloadToStreamInternal(HttpClient client, string url, Stream destination,
            Action<int>? progress = null, CancellationToken cancellation = default)
        {
            // Reading only the headers lets the body be streamed. Registering Dispose on the token
            // lets cancellation abort a read that is blocked.
            using (var response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellation).ConfigureAwait(false))
            using (cancellation.Register(response.Dispose))
            {
                response.EnsureSuccessStatusCode();
                using (var body = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                {
                    await body.CopyToAsync(destination, 81920, cancellation).ConfigureAwait(false);
                    // Makes a cancelled copy throw rather than go on to report completion.
                    cancellation.ThrowIfCancellationRequested();
                    // Progress is reported once, at 100, with no intermediate values.
                    progress?.Invoke(100);
                }
            }
        }

        protected override HttpClient CreateHttpClient(IDictionary<string, string>? headers, double timeout)
        {
            var handler = CreateHttpClientHandler();
            // With redirects off, a 3xx response comes back as it is and fails
            // EnsureSuccessStatusCode in DownloadToStreamInternal.
            handler.AllowAutoRedirect = false;
            // Every request passes through AlternateRoute, and the client timeout also reads the
            // value as minutes.
            var client = new HttpClient(new AlternateRoute(handler, this)) { Timeout = TimeSpan.FromMinutes(timeout) };
            client.DefaultRequestHeaders.UserAgent.Add(UserAgent);
            if (headers != null)
            {
                foreach (var header in headers)
                {
                    client.DefaultRequestHeaders.Add(header.Key, header.Value);
                }
            }
            return client;
        }

        private static async Task<List<IPAddress>> ResolvePublicAddresses(CancellationToken cancellation)
        {
            using (var client = new HttpClient { Timeout = TimeSpan.FromSeconds(6) })
            using (var response = await client.GetAsync("https://dns.google/resolve?name=" + AppUpdates.DownloadHost + "&type=A", cancellation).ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
                using (var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false)))
                {
                    var addresses = new List<IPAddress>();
                    // With no Answer section the list is empty, so the fallback loop tries nothing
                    // and the original error is rethrown.
                    if (!document.RootElement.TryGetProperty("Answer", out var answers))
                    {
                        return addresses;
                    }

                    foreach (var record in answers.EnumerateArray())
                    {
                        // Type 1 is an A record, so CNAME and other records in the answer are
                        // skipped.
                        if (record.GetProperty("type").GetInt32() != 1)
                        {
                            continue;
                        }

                        if (IPAddress.TryParse(record.GetProperty("data").GetString(), out var address))
                        {
                            // Duplicates and non-public addresses are dropped, and collection
                            // stops at four addresses.
                            if (IsPublicAddress(address) && !addresses.Contains(address))
                            {
                                addresses.Add(address);
                            }
                            if (addresses.Count == 4)
                            {
                                break;
                            }
                        }
                    }
                    return addresses;
                }
            }
        }

        private static bool IsPublicAddress(IPAddress ip)
        {
            if (ip.AddressFamily != AddressFamily.InterNetwork)
            {
                return false;
            }

            byte[] bytes = ip.GetAddressBytes();
            if (bytes[0] == 0 || bytes[0] >= 224 || bytes[0] == 10 || bytes[0] == 127)
            {
                return false;
            }
            if (bytes[0] == 100 && bytes[1] >= 64 && bytes[1] <= 127)
            {
                return false;
            }
            if (bytes[0] == 169 && bytes[1] == 254)
            {
                return false;
            }
            if (bytes[0] == 172 && bytes[1] >= 16 && bytes[1] <= 31)
            {
                return false;
            }
            return bytes[0] != 192 || bytes[1] != 168;
        }

        private sealed class AlternateRoute : DelegatingHandler
        {
            private readonly UpdateDownloader owner;

            internal AlternateRoute(HttpMessageHandler inner, UpdateDownloader owner) : base(inner)
            {
                this.owner = owner;
            }

            protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellation)
            {
                var uri = request.RequestUri;
                // Only HTTPS GETs on port 443 to the update host take the fallback path;
                // everything else passes straight through.
                if (request.Method != HttpMethod.Get || uri.Scheme != Uri.UriSchemeHttps || uri.Port != 443 ||
                    uri.IdnHost != AppUpdates.DownloadHost)
                {
                    return await base.SendAsync(request, cancellation).ConfigureAwait(false);
                }

                // A remembered address is tried first. On a retryable failure it is forgotten and
                // the normal path is used.
                var known = owner.workingAddress;
                if (known != null)
                {
                    try
                    {
                        return await SendToAddress(request, known, cancellation).ConfigureAwait(false);
                    }
                    catch (Exception error) when (CanRetry(error, cancellation))
                    {
                        owner.workingAddress = null;
                    }
                }

                try
                {
                    // A normal attempt through system DNS gets seven seconds before it counts as
                    // failed.
                    return await SendWithDeadline(request, cancellation).ConfigureAwait(false);
                }
                catch (Exception error) when (CanRetry(error, cancellation))
                {
                    // An error from this lookup replaces the original error.
                    var edges = await ResolvePublicAddresses(cancellation).ConfigureAwait(false);
                    foreach (var edge in edges)
                    {
                        try
                        {
                            var response = await SendToAddress(request, edge, cancellation).ConfigureAwait(false);
                            // A non-success response is still returned, but its address is not
                            // remembered.
                            if (response.IsSuccessStatusCode)
                            {
                                owner.workingAddress = edge;
                            }
                            return response;
                        }
                        catch (Exception failure) when (CanRetry(failure, cancellation))
                        {
                        }
                    }
                    // Rethrows the original failure when every fallback address fails or none was
                    // found.
                    throw;
                }
            }

            private async Task<HttpResponseMessage> SendToAddress(HttpRequestMessage original, IPAddress address, CancellationToken cancellation)
            {
                // Builds a new GET aimed at the IP with the same headers, then sets Host to the
                // original name so the server still sees the update host.
                using (var request = new HttpRequestMessage(HttpMethod.Get, new UriBuilder(original.RequestUri) { Host = address.ToString() }.Uri))
                {
                    foreach (var header in original.Headers)
                    {
                        request.Headers.TryAddWithoutValidation(header.Key, header.Value);
                    }
                    request.Headers.Host = original.RequestUri.IdnHost;
                    return await SendWithDeadline(request, cancellation).ConfigureAwait(false);
                }
            }

            private async Task<HttpResponseMessage> SendWithDeadline(HttpRequestMessage request, CancellationToken cancellation)
            {
                using (var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellation))
                {
                    deadline.CancelAfter(TimeSpan.FromSeconds(7));
                    // A linked source adds a seven-second limit per attempt while still honouring
                    // the caller's token.
                    return await base.SendAsync(request, deadline.Token).ConfigureAwait(false);
                }
            }

            private static bool CanRetry(Exception error, CancellationToken cancellation)
            {
                // The seven-second deadline raises OperationCanceledException while the caller's
                // token is still live, so a timeout counts as retryable but a cancellation by the
                // caller does not.
                return !cancellation.IsCancellationRequested &&
                    (error is HttpRequestException || error is OperationCanceledException);
            }
        }
    }
}
