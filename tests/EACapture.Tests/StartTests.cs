/*
 * Checks that a second acquisition of the single-instance mutex fails while the first is held. It
 * then checks that showing MainForm restores the saved job, deletes the partial capture file, and
 * logs both the due capture and a failed check-in in its first control.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using EACapture.Models;
using EACapture.Services;
using Xunit;

namespace EACapture.Tests
{
    /// <summary>
    /// The start: one copy, and the window joining the restore, the cleanup and the schedulers.
    /// </summary>
    public class StartTests : DataFolder
    {
        [Fact]
        public void SecondCopyFindsTheFirstCopysMutex()
        {
            // The mutex is held until the using block disposes it, so the second call inside the
            // block must return null.
            using(Mutex first=SingleInstance.TryAcquire())
            {
                Assert.NotNull(first);
                Assert.Null(SingleInstance.TryAcquire());
            }
        }

        [Fact]
        public void WindowRestoresTheSavedJobsCleansUpAndShowsTheSchedulersLines()
        {
            // The capture time is one minute in the past, so the job is already due when the
            // window starts.
            Operation job=new Operation{CaptureTune="http://127.0.0.1:5004/auto/v5.1",CaptureTime=DateTime.UtcNow.AddMinutes(-1),UploadPut="http://u/a.ts"};
            CheckInStateStore.Save(new CheckInConfig{CurrentTime=DateTime.UtcNow,Operations=new List<Operation>{job}});
            Directory.CreateDirectory(AppPaths.CapturesFolder);
            // This one-byte .tmp file must be counted as exactly one deleted partial capture.
            File.WriteAllBytes(Path.Combine(AppPaths.CapturesFolder,"partial.tmp"),new byte[1]);

            using(MainForm form=new MainForm())
            {
                StartTimers(form.Show);
                string log()=>form.Controls[0].Text;
                // The check-in failure is awaited as the last expected line; with no Hosts running
                // and discovery kept to this machine, no device is found.
                Assert.True(PumpUntil(()=>log().Contains("Check-in failed"),20),log());

                Assert.Contains("Loaded the last check-in: 1 job(s)",log());
                Assert.Contains("Deleted 1 partial capture file(s)",log());
                Assert.Contains("Capture already in progress: "+job.CaptureTune,log());
                Assert.Contains("Check-in failed: No suitable device was found",log());
                form.Close();
            }
        }
    }
}
