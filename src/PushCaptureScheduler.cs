using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using EACapture.Models;

namespace EACapture.Services
{
    /// <summary>
    /// Uploads completed captures to their sidecar's UploadPut URL on a fixed interval.
    /// Each .json sidecar in the Captures folder is paired with the .tmp data file of the same
    /// name; once the sidecar's upload delay has passed, the data file is PUT to the sidecar's
    /// UploadPut and both files are removed.
    /// </summary>
    internal class PushCaptureScheduler : IDisposable
    {
        /// <summary>
        /// Shared for the whole process so repeated pushes reuse connections instead of opening a
        /// new client per upload.
        /// </summary>
        private static readonly HttpClient httpClient = CreateHttpClient();

        private static HttpClient CreateHttpClient()
        {
            // OR-ing keeps whatever protocols are already enabled and only adds TLS 1.2 for upload
            // hosts that require it.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            // No client timeout, so a large capture upload is never cut off part-way; a
            // TaskCanceledException from PutAsync therefore comes from cancellation rather than
            // this timeout.
            return new HttpClient { Timeout = System.Threading.Timeout.InfiniteTimeSpan };
        }

        private readonly Timer timer;
        private bool pushInProgress;

        /// <summary>Raised with a human-readable status line.</summary>
        public event EventHandler<string> StatusMessage;

        public PushCaptureScheduler(TimeSpan interval)
        {
            timer = new Timer { Interval = (int)interval.TotalMilliseconds };
            // Tick runs on the UI thread, so the async handler and pushInProgress are only touched
            // from that thread; an overlapping tick is turned away by the flag rather than a lock.
            timer.Tick += async (s, e) => await RunPushAsync();
        }

        public async void Start()
        {
            timer.Start();
            // Runs once right away instead of waiting one full interval for the first tick.
            await RunPushAsync();
        }

        private async Task RunPushAsync()
        {
            // A slow upload can outlast the interval; without this guard a second pass could PUT
            // the same file twice or delete files still open by the first pass.
            if (pushInProgress)
                return;
            pushInProgress = true;
            try
            {
                string[] sidecars;
                try
                {
                    // Creates the folder on first run so GetFiles does not throw
                    // DirectoryNotFoundException.
                    Directory.CreateDirectory(AppPaths.CapturesFolder);
                    sidecars = Directory.GetFiles(AppPaths.CapturesFolder, "*.json");
                }
                catch (IOException ex)
                {
                    RaiseMessage("Could not read the Captures folder: " + ex.Message);
                    return;
                }

                // Sequential on purpose: one upload at a time, and a failure on one sidecar only
                // affects that sidecar.
                foreach (string sidecarPath in sidecars)
                    await PushCaptureAsync(sidecarPath);
            }
            finally
            {
                pushInProgress = false;
            }
        }

        /// <summary>
        /// Whether any leftover pair (a .tmp + .json whose sidecar has a valid absolute UploadPut)
        /// is still on disk in the Captures folder - i.e. a capture is still waiting on its
        /// upload-delay/upload to succeed.
        /// </summary>
        internal static bool HasPendingUploads()
        {
            string[] sidecars;
            try
            {
                if (!Directory.Exists(AppPaths.CapturesFolder))
                    return false;
                sidecars = Directory.GetFiles(AppPaths.CapturesFolder, "*.json");
            }
            catch (IOException)
            {
                return false;
            }

            foreach (string sidecarPath in sidecars)
            {
                CaptureSidecar sidecar;
                try
                {
                    sidecar = new JavaScriptSerializer().Deserialize<CaptureSidecar>(File.ReadAllText(sidecarPath));
                }
                catch (Exception ex) when (ex is IOException || ex is InvalidOperationException || ex is ArgumentException)
                {
                    // A sidecar that cannot be read or parsed does not count as pending, so it
                    // never holds up the caller.
                    continue; // treat as uninspectable - leave it for the next run to deal with
                }

                // Uses the same rules PushCaptureAsync needs before it uploads (parsed sidecar,
                // absolute UploadPut, data file present), so only captures that could really be
                // pushed count.
                if (sidecar != null && Uri.TryCreate(sidecar.UploadPut, UriKind.Absolute, out _)
                    && File.Exists(Path.ChangeExtension(sidecarPath, ".tmp")))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Permanently gives up on (deletes the .tmp + .json pair of) any capture whose sidecar
        /// records at least one failed upload attempt, logging each abandonment through the
        /// supplied callback.
        /// </summary>
        internal static void AbandonFailedUploads(Action<string> log)
        {
            string[] sidecars;
            try
            {
                if (!Directory.Exists(AppPaths.CapturesFolder))
                    return;
                sidecars = Directory.GetFiles(AppPaths.CapturesFolder, "*.json");
            }
            catch (IOException)
            {
                return;
            }

            foreach (string sidecarPath in sidecars)
            {
                // Unreadable/unparseable sidecars are left alone.
                CaptureSidecar sidecar;
                try
                {
                    sidecar = new JavaScriptSerializer().Deserialize<CaptureSidecar>(File.ReadAllText(sidecarPath));
                }
                catch (Exception ex) when (ex is IOException || ex is InvalidOperationException || ex is ArgumentException)
                {
                    continue;
                }

                // UploadFailures is only raised by RefreshCompletedTimeAfterFailure, so captures
                // still waiting on their first delay and never attempted are kept.
                if (sidecar == null || sidecar.UploadFailures == 0)
                    continue;

                string dataFilePath = Path.ChangeExtension(sidecarPath, ".tmp");
                try
                {
                    // Data file goes first; if deleting the sidecar then fails, a later push run
                    // finds the orphaned sidecar and removes it.
                    File.Delete(dataFilePath);
                    File.Delete(sidecarPath);
                    log($"Upload abandoned after {sidecar.UploadFailures} failed attempt(s): {Path.GetFileName(dataFilePath)}");
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    // Best-effort.
                }
            }
        }

        private async Task PushCaptureAsync(string sidecarPath)
        {
            string sidecarName = Path.GetFileName(sidecarPath);

            CaptureSidecar sidecar;
            try
            {
                string json = File.ReadAllText(sidecarPath);
                sidecar = new JavaScriptSerializer().Deserialize<CaptureSidecar>(json);
            }
            catch (IOException ex)
            {
                RaiseMessage($"Could not read sidecar {sidecarName}: {ex.Message}. Will retry.");
                return;
            }
            catch (InvalidOperationException ex)
            {
                // Bad JSON is left on disk for inspection and reported again on every tick.
                RaiseMessage($"Sidecar {sidecarName} is not valid JSON: {ex.Message}. Leaving it in place.");
                return;
            }
            catch (ArgumentException ex)
            {
                RaiseMessage($"Sidecar {sidecarName} is not valid JSON: {ex.Message}. Leaving it in place.");
                return;
            }

            if (sidecar == null || string.IsNullOrEmpty(sidecar.UploadPut))
            {
                RaiseMessage($"Sidecar {sidecarName} is missing UploadPut - leaving it in place.");
                return;
            }

            if (!Uri.TryCreate(sidecar.UploadPut, UriKind.Absolute, out Uri uploadUri))
            {
                RaiseMessage($"Sidecar {sidecarName} has an invalid UploadPut ('{sidecar.UploadPut}') - not a valid absolute URL. Leaving it in place.");
                return;
            }

            // CompletedPCUtc is reset after each failed attempt, so this is also the retry
            // backoff; e.g. a capture completed 10:00:00 with UploadDelay 300 becomes ready at
            // 10:05:00.
            DateTime readyAt = sidecar.CompletedPCUtc.AddSeconds(sidecar.UploadDelay);
            if (DateTime.UtcNow < readyAt)
                return; // Not time yet - try again on the next timer tick.

            string dataFilePath = Path.ChangeExtension(sidecarPath, ".tmp");
            // A sidecar with no data file can never upload, so it is removed instead of being
            // reported on every tick.
            if (!File.Exists(dataFilePath))
            {
                try
                {
                    File.Delete(sidecarPath);
                    RaiseMessage($"Deleted orphaned sidecar {sidecarName} - no matching capture data ({Path.GetFileName(dataFilePath)}) was found.");
                }
                catch (IOException ex)
                {
                    RaiseMessage($"No capture data found for sidecar {sidecarName} (expected {Path.GetFileName(dataFilePath)}), and couldn't remove the sidecar either: {ex.Message}. Will retry.");
                }
                return;
            }

            RaiseMessage($"Uploading {Path.GetFileName(dataFilePath)}");
            bool pushed = false;
            try
            {
                using (var fileStream = File.OpenRead(dataFilePath))
                using (var content = new StreamContent(fileStream))
                {
                    content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                    // The file stream stays open until the PUT finishes, so the delete below only
                    // happens after the handles are released.
                    using (var response = await httpClient.PutAsync(uploadUri, content))
                    {
                        if (!response.IsSuccessStatusCode)
                        {
                            RaiseMessage($"Push failed for {sidecar.UploadPut}: server returned {(int)response.StatusCode} {response.ReasonPhrase}. Will retry.");
                            // A non-success status counts as a failure the same way a network
                            // error does, so it pushes the next attempt back and counts toward
                            // abandonment.
                            RefreshCompletedTimeAfterFailure(sidecarPath, sidecar);
                            return;
                        }
                    }
                }

                // Reached only after a 2xx response; the data file is deleted before the sidecar,
                // so a sidecar never remains pointing at nothing without the orphan cleanup
                // handling it.
                pushed = true;
                File.Delete(dataFilePath);
                File.Delete(sidecarPath);
            }
            catch (HttpRequestException ex)
            {
                RaiseMessage($"Push failed for {sidecar.UploadPut}: {ex.Message}. Will retry.");
                RefreshCompletedTimeAfterFailure(sidecarPath, sidecar);
            }
            catch (TaskCanceledException)
            {
                RaiseMessage($"Push timed out for {sidecar.UploadPut}. Will retry.");
                RefreshCompletedTimeAfterFailure(sidecarPath, sidecar);
            }
            catch (IOException ex) when (pushed)
            {
                // The upload already succeeded here, so no failure is recorded; any file left
                // behind is picked up again on a later tick.
                RaiseMessage($"Pushed {sidecar.UploadPut} but couldn't remove the local copy: {ex.Message}");
            }
            catch (IOException ex)
            {
                RaiseMessage($"Push failed for {sidecar.UploadPut}: {ex.Message}. Will retry.");
                RefreshCompletedTimeAfterFailure(sidecarPath, sidecar);
            }
        }

        /// <summary>
        /// A push that already paid its upload-delay before failing shouldn't be immediately eligible for
        /// the next retry - restart the delay clock from this failed attempt, persisting the new CompletedPCUtc
        /// back to the sidecar so an app restart doesn't forget this too.
        /// </summary>
        private void RefreshCompletedTimeAfterFailure(string sidecarPath, CaptureSidecar sidecar)
        {
            try
            {
                sidecar.CompletedPCUtc = DateTime.UtcNow;
                // Counted so AbandonFailedUploads can tell which captures have actually failed an upload.
                sidecar.UploadFailures++;
                string json = new JavaScriptSerializer().Serialize(sidecar);
                // Persisting the new time and count lets the backoff and the failure count survive
                // an app restart.
                File.WriteAllText(sidecarPath, json);
            }
            catch (IOException)
            {
                // If we can't rewrite it, the next run just re-uses the same old time and retries immediately again - harmless.
            }
        }

        private void RaiseMessage(string message)
        {
            StatusMessage?.Invoke(this, message);
        }

        public void Dispose()
        {
            timer.Stop();
            timer.Dispose();
        }
    }
}
