using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Web.Script.Serialization;
using EACapture.Models;
using EACapture.Services;
using StandIns;
using Xunit;

namespace EACapture.Tests
{
    /// <summary>
    /// Capture, upload, keep-awake and the cleanup at start, through the tuner and server stand-ins.
    /// </summary>
    public class CaptureTests : DataFolder
    {
        /// <summary>
        /// Every status line the scheduler under test raises, in order; they are joined into the
        /// failure text when a wait times out.
        /// </summary>
        readonly List<string> messages=new List<string>();

        /// <summary>
        /// Win32 call that returns the calling thread's previous execution state; the tests pass 0
        /// only to read it. 0x80000000 is ES_CONTINUOUS alone, which lets the PC sleep, and
        /// 0x80000001 adds ES_SYSTEM_REQUIRED, which keeps it awake. The state is per thread, so
        /// the assertions rely on the scheduler having set it on this pumping thread.
        /// </summary>
        [DllImport("kernel32.dll")]
        static extern uint SetThreadExecutionState(uint esFlags);

        /// <summary>
        /// Replaces the current check-in config with one holding exactly these jobs; called with
        /// none, it clears every job.
        /// </summary>
        static void SetJobs(params Operation[] jobs)
        {
            CurrentCheckInConfig.Set(new CheckInConfig{CurrentTime=DateTime.UtcNow,Operations=new List<Operation>(jobs)});
        }

        static Operation Job(string tune,double secondsFromNow)
        {
            return new Operation{CaptureTune=tune,CaptureTime=DateTime.UtcNow.AddSeconds(secondsFromNow),UploadPut=Hosts.ServerUrl+"upload/job.ts",UploadDelay=10};
        }

        string[] Files(string pattern)
        {
            // A missing folder counts as no files rather than throwing.
            return Directory.Exists(AppPaths.CapturesFolder)?Directory.GetFiles(AppPaths.CapturesFolder,pattern):new string[0];
        }

        void RunCapture(string tune,Func<bool> done)
        {
            // Due 2.5 seconds from now, well inside the 20-second wait below.
            SetJobs(Job(tune,2.5));
            using(new Hosts())
            using(CaptureCheckScheduler scheduler=new CaptureCheckScheduler())
            {
                scheduler.JobStatusChanged+=(s,message)=>messages.Add(message);
                StartTimers(scheduler.Start);
                Assert.True(PumpUntil(done,20),string.Join("\n",messages));
            }
        }

        [Fact]
        public void DueJobIsStreamedToATempFileWithItsSidecar()
        {
            RunCapture(Hosts.TunerUrl+"auto/v5.1?duration=1",()=>Files("*.json").Length==1);

            string sidecarPath=Files("*.json")[0];
            CaptureSidecar sidecar=new JavaScriptSerializer().Deserialize<CaptureSidecar>(File.ReadAllText(sidecarPath));
            Assert.Equal(Hosts.TunerUrl+"auto/v5.1?duration=1",sidecar.CaptureTune);
            Assert.Equal(Hosts.ServerUrl+"upload/job.ts",sidecar.UploadPut);
            // The data stays as a .tmp beside its sidecar, named the same but for the extension,
            // and must hold the streamed bytes.
            Assert.True(new FileInfo(Path.ChangeExtension(sidecarPath,".tmp")).Length>0);
            Assert.Contains(messages,m=>m.StartsWith("Next capture to run at"));
            Assert.Contains(messages,m=>m.StartsWith("Upload to run at"));
        }

        [Fact]
        public void StreamThatAnswers404FailsWithoutSidecar()
        {
            RunCapture(Hosts.TunerUrl+"auto/v99.9?duration=1",()=>messages.Exists(m=>m.StartsWith("Capture failed")));

            Assert.Contains(messages,m=>m.Contains("server returned 404"));
            // A failed capture leaves no sidecar, so it is never marked complete.
            Assert.Empty(Files("*.json"));
        }

        [Fact]
        public void CaptureThatCannotStartEndsAndLetsThePcSleep()
        {
            SetJobs(Job("not a url",2.5));
            using(CaptureCheckScheduler scheduler=new CaptureCheckScheduler())
            {
                scheduler.JobStatusChanged+=(s,message)=>messages.Add(message);
                StartTimers(scheduler.Start);
                Assert.True(PumpUntil(()=>messages.Exists(m=>m.StartsWith("Unexpected error")),20));
                // Gives the scheduler two more seconds to release the keep-awake state after the
                // error.
                PumpUntil(()=>false,2);
                Assert.Equal(0x80000000u,SetThreadExecutionState(0));
            }
        }

        [Fact]
        public void PcIsKeptAwakeWhileACaptureIsDueAndLetGoAfter()
        {
            // A job a full hour away is already enough to keep the PC awake.
            SetJobs(Job(Hosts.TunerUrl+"auto/v5.1?duration=1",3600));
            using(CaptureCheckScheduler scheduler=new CaptureCheckScheduler())
            {
                StartTimers(scheduler.Start);
                PumpUntil(()=>false,2);
                Assert.Equal(0x80000001u,SetThreadExecutionState(0));
                // Clearing every job must drop the state back to ES_CONTINUOUS alone within the
                // next two seconds.
                SetJobs();
                PumpUntil(()=>false,2);
                Assert.Equal(0x80000000u,SetThreadExecutionState(0));
            }
        }

        /// <summary>
        /// Writes a finished capture by hand: a .tmp of the given number of zero bytes, plus a
        /// sidecar with a 10-second upload delay and CompletedPCUtc back-dated by
        /// secondsSinceCompleted.
        /// </summary>
        string WriteCapture(string name,int bytes,double secondsSinceCompleted)
        {
            Directory.CreateDirectory(AppPaths.CapturesFolder);
            string dataPath=Path.Combine(AppPaths.CapturesFolder,name+".tmp");
            File.WriteAllBytes(dataPath,new byte[bytes]);
            CaptureSidecar sidecar=new CaptureSidecar{CaptureTune="http://t",UploadPut=Hosts.ServerUrl+"upload/"+name+".ts",UploadDelay=10,CompletedPCUtc=DateTime.UtcNow.AddSeconds(-secondsSinceCompleted)};
            File.WriteAllText(Path.ChangeExtension(dataPath,".json"),new JavaScriptSerializer().Serialize(sidecar));
            return dataPath;
        }

        void RunPush(string flag,Func<bool> done)
        {
            using(new Hosts(flag))
            using(PushCaptureScheduler scheduler=new PushCaptureScheduler(TimeSpan.FromSeconds(1)))
            {
                scheduler.StatusMessage+=(s,message)=>messages.Add(message);
                StartTimers(scheduler.Start);
                Assert.True(PumpUntil(done,10),string.Join("\n",messages));
            }
        }

        [Fact]
        public void ReadyCaptureIsUploadedAndRemovedWhileAWaitingOneStays()
        {
            // ready completed 11 seconds ago against a 10-second delay, so it is already due;
            // waiting completed just now, so it is not yet due.
            string ready=WriteCapture("ready",5000,11);
            string waiting=WriteCapture("waiting",10,0);
            string received=Path.Combine(Hosts.UploadFolder,"ready.ts");
            // Removes a copy left by an earlier run, so the size check below can only see this
            // upload.
            File.Delete(received);

            // The push counts as done once ready's sidecar is gone; its .tmp must be gone as well.
            RunPush("",()=>!File.Exists(Path.ChangeExtension(ready,".json")));

            Assert.False(File.Exists(ready));
            Assert.Equal(5000,new FileInfo(received).Length);
            Assert.True(File.Exists(waiting)&&File.Exists(Path.ChangeExtension(waiting,".json")));
        }

        [Fact]
        public void FailedUploadIsCountedKeptAndThenAbandoned()
        {
            string dataPath=WriteCapture("failing",100,60);
            string sidecarPath=Path.ChangeExtension(dataPath,".json");

            RunPush("--fail-uploads",()=>messages.Exists(m=>m.StartsWith("Push failed")));

            Assert.Contains(messages,m=>m.Contains("server returned 500"));
            CaptureSidecar sidecar=new JavaScriptSerializer().Deserialize<CaptureSidecar>(File.ReadAllText(sidecarPath));
            Assert.Equal(1,sidecar.UploadFailures);
            // The failed attempt moves CompletedPCUtc from 60 seconds ago to about now, so the
            // next try waits out the delay again.
            Assert.True(sidecar.CompletedPCUtc>DateTime.UtcNow.AddSeconds(-10));
            Assert.True(File.Exists(dataPath));

            // Called directly with a message sink; a single recorded failure is already enough for
            // it to delete both files.
            PushCaptureScheduler.AbandonFailedUploads(messages.Add);
            Assert.False(File.Exists(dataPath)||File.Exists(sidecarPath));
            Assert.Contains("Upload abandoned after 1 failed attempt(s): failing.tmp",messages);
        }

        [Fact]
        public void SidecarWithoutDataIsRemoved()
        {
            string sidecarPath=Path.ChangeExtension(WriteCapture("orphan",1,60),".json");
            // Only the sidecar remains, and a push pass must delete it.
            File.Delete(Path.ChangeExtension(sidecarPath,".tmp"));

            RunPush("",()=>!File.Exists(sidecarPath));

            Assert.Contains(messages,m=>m.StartsWith("Deleted orphaned sidecar orphan.json"));
        }

        [Fact]
        public void LeftoverTempFilesWithoutSidecarAreDeletedAtStart()
        {
            string finished=WriteCapture("finished",1,0);
            // A .tmp with no sidecar beside it is a partial capture.
            File.WriteAllBytes(Path.Combine(AppPaths.CapturesFolder,"partial.tmp"),new byte[1]);

            // Only partial.tmp goes; finished.tmp stays because its sidecar exists.
            Assert.Equal(1,CaptureJobManager.DeleteLeftoverTempFiles());
            Assert.Equal(new[]{finished},Files("*.tmp"));
        }
    }
}
