/*
 * Downloads each capture from its CaptureTune URL into a uniquely named .tmp file under the
 * captures folder, and on success writes a .json sidecar beside it carrying the upload details.
 * StartCapture registers a session by job key and fires RunAndFinalizeAsync without awaiting it.
 * That method awaits the download and removes the session. It then drops a cancelled capture
 * silently, reports an error or an empty result, or writes the sidecar. A .tmp with a sidecar is a
 * finished capture; one without is leftover data that DeleteLeftoverTempFiles may remove.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using EACapture.Models;

namespace EACapture.Services
{
    class CaptureJobManager
    {
        /// <summary>
        /// One client serves every capture; the infinite timeout lets long stream downloads run
        /// until they end or are cancelled.
        /// </summary>
        static readonly HttpClient httpClient=CreateHttpClient();

        public event EventHandler<string> StatusMessage;

        /// <summary>
        /// Sessions by job key; an entry lives from StartCapture until its download finishes, and a
        /// second StartCapture for the same key is ignored meanwhile.
        /// </summary>
        readonly Dictionary<string,CaptureSession> activeSessions=new Dictionary<string,CaptureSession>();

        static HttpClient CreateHttpClient()
        {
            // Adds TLS 1.2 to the process-wide allowed protocols without removing the others
            // already set.
            ServicePointManager.SecurityProtocol|=SecurityProtocolType.Tls12;
            return new HttpClient{Timeout=Timeout.InfiniteTimeSpan};
        }

        public bool HasActiveCaptures=>activeSessions.Count>0;

        public void StartCapture(string key,Operation job)
        {
            if(activeSessions.ContainsKey(key))
            {
                return;
            }

            // PushCaptureScheduler is asked to abandon failed uploads before each new capture,
            // with its messages routed through this manager's event.
            PushCaptureScheduler.AbandonFailedUploads(RaiseMessage);

            Directory.CreateDirectory(AppPaths.CapturesFolder);
            // The N format gives 32 hex digits with no dashes, so each capture gets its own temp
            // file name.
            string guid=Guid.NewGuid().ToString("N");
            string tempFilePath=Path.Combine(AppPaths.CapturesFolder,guid+".tmp");

            CaptureSession session=new CaptureSession
            {
                Job=job,
                TempFilePath=tempFilePath,
                Cts=new CancellationTokenSource()
            };
            activeSessions[key]=session;

            RaiseMessage("Capturing "+job.CaptureTune+" to "+Path.GetFileName(tempFilePath));
            // Not awaited, so StartCapture returns at once; RunAndFinalizeAsync catches its own
            // exceptions because an async void has no caller to receive them.
            RunAndFinalizeAsync(key,session);
        }

        public void CancelAll()
        {
            // Cancel only signals the downloads; the sessions are cleared here, so each
            // finalizer's later Remove is a no-op and it exits on the cancellation flag.
            foreach(CaptureSession session in activeSessions.Values)
            {
                session.Cts.Cancel();
            }
            activeSessions.Clear();
        }

        public static int DeleteLeftoverTempFiles()
        {
            int deletedCount=0;
            // A folder-level IO or access error stops the sweep and returns the count of files
            // deleted so far.
            try
            {
                if(!Directory.Exists(AppPaths.CapturesFolder))
                {
                    return 0;
                }

                string[] tempFiles=Directory.GetFiles(AppPaths.CapturesFolder,"*.tmp");
                foreach(string tempFile in tempFiles)
                {
                    // A .tmp with a matching sidecar is a completed capture and is kept; e.g.
                    // abc.tmp stays if abc.json exists.
                    string sidecarPath=Path.ChangeExtension(tempFile,".json");
                    if(File.Exists(sidecarPath))
                    {
                        continue;
                    }
                    // Files that can't be deleted, such as ones still open, are skipped and not
                    // counted.
                    try
                    {
                        File.Delete(tempFile);
                        deletedCount++;
                    }
                    catch(Exception ex) when(ex is IOException||ex is UnauthorizedAccessException)
                    {
                    }
                }
            }
            catch(Exception ex) when(ex is IOException||ex is UnauthorizedAccessException)
            {
            }
            return deletedCount;
        }

        async void RunAndFinalizeAsync(string key,CaptureSession session)
        {
            try
            {
                await RunCaptureAsync(session);
                // Removed before any reporting, so HasActiveCaptures turns false as soon as the
                // download ends.
                activeSessions.Remove(key);
                // Read before the token source is disposed; a cancelled capture gets no message,
                // and its partial .tmp is left without a sidecar.
                bool cancelled=session.Cts.IsCancellationRequested;
                session.Cts.Dispose();

                if(cancelled)
                {
                    return;
                }

                if(session.ErrorMessage!=null)
                {
                    RaiseMessage("Capture failed: "+session.Job.CaptureTune+" ("+session.ErrorMessage+"). Partial data (if any) left at: "+session.TempFilePath);
                    return;
                }

                // Reached when the download ended with no error and no cancellation but never
                // created the file. A zero-byte file still exists here and goes on to get a
                // sidecar.
                if(!File.Exists(session.TempFilePath))
                {
                    RaiseMessage("Capture for "+session.Job.CaptureTune+" produced no data - nothing to save.");
                    return;
                }

                WriteSidecar(session);
            }
            catch(Exception ex)
            {
                // Removing again covers failures before the first Remove; removing a missing key
                // does nothing.
                activeSessions.Remove(key);
                RaiseMessage("Unexpected error finishing capture for "+session.Job.CaptureTune+": "+ex.Message);
            }
        }

        async Task RunCaptureAsync(CaptureSession session)
        {
            Operation job=session.Job;
            CancellationToken token=session.Cts.Token;
            // Cancellation is swallowed with ErrorMessage left null, while HTTP and IO failures
            // store their message. Other exception types propagate to RunAndFinalizeAsync's catch.
            try
            {
                // ResponseHeadersRead returns once headers arrive, so the body streams to disk
                // instead of being buffered in memory first.
                using(HttpResponseMessage response=await httpClient.GetAsync(job.CaptureTune,HttpCompletionOption.ResponseHeadersRead,token))
                {
                    if(!response.IsSuccessStatusCode)
                    {
                        session.ErrorMessage=string.Format("server returned {0} {1}",(int)response.StatusCode,response.ReasonPhrase);
                        return;
                    }

                    // The file is opened with FileMode.Create, which overwrites any file at that
                    // path, and with asynchronous IO for the awaited writes.
                    using(Stream responseStream=await response.Content.ReadAsStreamAsync())
                    using(FileStream fileStream=new FileStream(session.TempFilePath,FileMode.Create,FileAccess.Write,FileShare.None,81920,true))
                    {
                        byte[] buffer=new byte[81920];
                        int bytesRead;
                        // Copies until a read returns 0 at the end of the body; the token lets
                        // cancellation stop both reads and writes.
                        while((bytesRead=await responseStream.ReadAsync(buffer,0,buffer.Length,token))>0)
                        {
                            await fileStream.WriteAsync(buffer,0,bytesRead,token);
                        }
                    }
                }
            }
            catch(OperationCanceledException)
            {
            }
            catch(HttpRequestException ex)
            {
                session.ErrorMessage=ex.Message;
            }
            catch(IOException ex)
            {
                session.ErrorMessage=ex.Message;
            }
        }

        void WriteSidecar(CaptureSession session)
        {
            Operation job=session.Job;
            CaptureSidecar sidecar=new CaptureSidecar
            {
                CaptureTune=job.CaptureTune,
                CaptureTime=job.CaptureTime,
                UploadPut=job.UploadPut,
                UploadDelay=job.UploadDelay,
                CompletedPCUtc=DateTime.UtcNow
            };

            // The sidecar takes the temp file's name with .json, e.g. abc.tmp gets abc.json, which
            // marks the capture as complete.
            string sidecarPath=Path.ChangeExtension(session.TempFilePath,".json");
            JavaScriptSerializer serializer=new JavaScriptSerializer();
            string json=serializer.Serialize(sidecar);
            File.WriteAllText(sidecarPath,json);

            // Upload time is completion time on the PC clock plus UploadDelay seconds; e.g. a
            // capture completed at 14:00:00 UTC with a delay of 90 gives 14:01:30 UTC, shown in
            // local time.
            DateTime uploadTimeUtc=DateTime.SpecifyKind(sidecar.CompletedPCUtc.AddSeconds(sidecar.UploadDelay),DateTimeKind.Utc);
            RaiseMessage(string.Format("Upload to run at {0:G}",uploadTimeUtc.ToLocalTime()));
        }

        void RaiseMessage(string message)
        {
            StatusMessage?.Invoke(this,message);
        }

        /// <summary>
        /// Per-capture state. The download sets ErrorMessage on failure and the finalizer reads it;
        /// null means no error.
        /// </summary>
        class CaptureSession
        {
            public Operation Job;
            public string TempFilePath;
            public CancellationTokenSource Cts;
            public string ErrorMessage;
        }
    }
}
