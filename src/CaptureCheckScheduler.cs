/*
 * Drives captures from the shared check-in config on a one-second WinForms timer. Each tick shifts
 * the PC clock by the server's offset and works out every operation's state. It remembers that
 * state under a key built from tune, time and upload target, and hands a job to the capture
 * manager when its state changes to InProgress. Keys no longer in the config are dropped. The next
 * future capture time is logged when it changes and nothing is busy, and the system is kept awake
 * while a capture is scheduled, running or waiting to upload. Start must be called before any tick
 * runs, and Dispose stops the timer and cancels captures.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using EACapture.Models;

namespace EACapture.Services
{
    /// <summary>
    /// Polls the current check-in config once a second and starts a capture when a job's state
    /// changes to InProgress.
    /// </summary>
    class CaptureCheckScheduler : IDisposable
    {
        public event EventHandler<string> JobStatusChanged;

        readonly Timer timer;
        readonly CaptureJobManager captureJobManager=new CaptureJobManager();
        /// <summary>
        /// State seen on an earlier tick for each job key; a job missing from here is handled as a
        /// first sighting rather than a transition.
        /// </summary>
        readonly Dictionary<string,CaptureJobState> lastKnownStates=new Dictionary<string,CaptureJobState>();
        /// <summary>
        /// Last next-capture time reported, so the message is raised only when the value changes;
        /// null also stands for no future capture.
        /// </summary>
        DateTime? lastLoggedNextCaptureTime;
        /// <summary>
        /// Mirrors the last value passed to PowerManager, so the Win32 call is made only when the
        /// wanted state changes.
        /// </summary>
        bool keepingAwake;

        public CaptureCheckScheduler()
        {
            timer=new Timer();
            timer.Interval=1000;
            timer.Tick+=(s,e)=>CheckCaptureJobs();
            // Forwards the manager's messages through this class's own event, so subscribers need
            // only one source.
            captureJobManager.StatusMessage+=(s,message)=>JobStatusChanged?.Invoke(this,message);
        }

        public void Start()
        {
            timer.Start();
        }

        void CheckCaptureJobs()
        {
            CheckInConfig config=CurrentCheckInConfig.Current;
            // now is server time: PC UTC plus DeltaUtc, which is server CurrentTime minus PC UTC
            // at check-in. E.g. a PC at 12:00:00 with a delta of +30 s gives 12:00:30, so a job at
            // 12:00:20 is already InProgress.
            DateTime now=DateTime.UtcNow+(config.DeltaUtc??TimeSpan.Zero);
            HashSet<string> seenKeys=new HashSet<string>();
            DateTime? nextCaptureTime=null;

            foreach(Operation job in config.Operations)
            {
                string key=GetJobKey(job);
                seenKeys.Add(key);

                // Tracks the earliest capture time still in the future; jobs at or before now
                // don't count toward it.
                if(job.CaptureTime>now&&(nextCaptureTime==null||job.CaptureTime<nextCaptureTime.Value))
                {
                    nextCaptureTime=job.CaptureTime;
                }

                CaptureJobState currentState=GetState(job,now);
                CaptureJobState lastState;
                // A job seen on an earlier tick starts only when its state flips from NotStarted to
                // InProgress at its capture time.
                if(lastKnownStates.TryGetValue(key,out lastState))
                {
                    if(currentState!=lastState)
                    {
                        if(currentState==CaptureJobState.InProgress)
                        {
                            captureJobManager.StartCapture(key,job);
                        }
                        lastKnownStates[key]=currentState;
                    }
                }
                else
                {
                    // On a first sighting nothing is started: an already-running job is only
                    // reported, and its state is stored so the next tick sees no change and
                    // doesn't start it either.
                    RaiseInitialSighting(job,currentState);
                    lastKnownStates[key]=currentState;
                }
            }

            // After the loop, seenKeys is a subset of the dictionary's keys, because every seen
            // key was added above, so a larger dictionary means stale entries exist.
            if(lastKnownStates.Count>seenKeys.Count)
            {
                // Keys are collected first because removing from a Dictionary while enumerating
                // its Keys throws.
                List<string> removedKeys=new List<string>();
                foreach(string key in lastKnownStates.Keys)
                {
                    if(!seenKeys.Contains(key))
                    {
                        removedKeys.Add(key);
                    }
                }
                foreach(string key in removedKeys)
                {
                    lastKnownStates.Remove(key);
                }
            }

            // Busy while any capture session is active or uploads are pending; the next-capture
            // message is held back then.
            bool busy=captureJobManager.HasActiveCaptures||PushCaptureScheduler.HasPendingUploads();
            if(!busy)
            {
                LogNextCaptureIfChanged(nextCaptureTime,config.DeltaUtc);
            }

            // Keep-awake holds while a future capture exists or work is under way, and is released
            // once neither is true.
            bool wantKeepAwake=nextCaptureTime!=null||busy;
            if(wantKeepAwake!=keepingAwake)
            {
                keepingAwake=wantKeepAwake;
                PowerManager.SetKeepAwake(wantKeepAwake);
            }
        }

        void LogNextCaptureIfChanged(DateTime? nextCaptureTime,TimeSpan? deltaUtc)
        {
            // Nullable comparison is equal when both are null or both hold the same time, so
            // repeated ticks stay quiet.
            if(nextCaptureTime==lastLoggedNextCaptureTime)
            {
                return;
            }
            lastLoggedNextCaptureTime=nextCaptureTime;
            if(nextCaptureTime!=null)
            {
                // Converts from server time back to PC time by subtracting the delta, then to
                // local time for display.
                DateTime localTime=DateTime.SpecifyKind(nextCaptureTime.Value-(deltaUtc??TimeSpan.Zero),DateTimeKind.Utc);
                JobStatusChanged?.Invoke(this,string.Format("Next capture to run at {0:G}",localTime.ToLocalTime()));
            }
        }

        void RaiseInitialSighting(Operation job,CaptureJobState state)
        {
            if(state!=CaptureJobState.InProgress)
            {
                return;
            }
            JobStatusChanged?.Invoke(this,string.Format(
                "Capture already in progress: {0} (started {1:u}, upload as {2})",
                job.CaptureTune,job.CaptureTime,job.UploadPut));
        }

        /// <summary>
        /// A job is InProgress from its capture time onward, with no end time; it is NotStarted
        /// only before that time.
        /// </summary>
        static CaptureJobState GetState(Operation job,DateTime now)
        {
            if(now>=job.CaptureTime)
            {
                return CaptureJobState.InProgress;
            }

            return CaptureJobState.NotStarted;
        }

        static string GetJobKey(Operation job)
        {
            // Ticks give an exact time in the key, so operations differing in any of the three
            // fields are tracked separately, while identical ones collapse into one entry.
            return string.Format("{0}|{1}|{2}",job.CaptureTune,job.CaptureTime.Ticks,job.UploadPut);
        }

        public void Dispose()
        {
            timer.Stop();
            timer.Dispose();
            // Cancels running downloads and forgets their sessions, so their finalization exits on
            // the cancellation flag without reporting.
            captureJobManager.CancelAll();
        }
    }
}
