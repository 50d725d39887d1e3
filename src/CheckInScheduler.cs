/*
 * Runs check-ins. Each run discovers HDHomeRun devices, picks a suitable one, and sends the
 * check-in only when a device was chosen with no failed checks. Start runs one check-in
 * immediately, and StartRepeating enables a WinForms timer for later runs; a busy flag skips
 * overlapping runs. Each outcome that returns normally passes through Complete. Complete switches
 * the timer between the normal interval and a ten-minute retry interval before raising
 * CheckInCompleted. The chosen device, its errors and its lineup flag are kept in fields between
 * discovery and sending.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Forms;
using EACapture.Models;
using SiliconDust.HDHomeRun.Discover;

namespace EACapture.Services
{
    class CheckInScheduler : IDisposable
    {
        /// <summary>
        /// Ten minutes is 600000 ms, used after any check-in that didn't yield a decoded config.
        /// </summary>
        static readonly int RetryIntervalMs=(int)TimeSpan.FromMinutes(10).TotalMilliseconds;

        readonly Timer timer;
        readonly CheckInClient client;
        readonly HDHomeRunDiscover discover=new HDHomeRunDiscover();
        readonly SuitableDeviceLocator suitableDeviceLocator=new SuitableDeviceLocator();
        /// <summary>
        /// Guards against a tick arriving while an earlier async run is still awaiting discovery or
        /// the server.
        /// </summary>
        bool checkInInProgress;
        /// <summary>
        /// Check failures for the chosen device; any entry blocks sending the check-in.
        /// </summary>
        List<string> chosenDeviceErrors=new List<string>();
        readonly int normalIntervalMs;
        /// <summary>
        /// Lineup flag reported by the locator for the chosen device, sent along with the check-in.
        /// </summary>
        bool chosenLineupUpdated;

        public event EventHandler<CheckInResult> CheckInCompleted;
        public event EventHandler<string> StatusMessage;

        /// <summary>
        /// Last device chosen by discovery, or null when discovery failed or found nothing
        /// suitable.
        /// </summary>
        public HDHomeRunDiscover.DeviceInfo SuitableDeviceFound {get;private set;}

        public CheckInScheduler(string serverUrl,TimeSpan interval)
        {
            client=new CheckInClient(serverUrl);
            // Starting interval of the timer, and the one restored after each successful check-in.
            normalIntervalMs=(int)interval.TotalMilliseconds;

            timer=new Timer();
            timer.Interval=normalIntervalMs;
            // An async lambda on an event becomes async void; the busy flag in RunCheckInAsync
            // keeps ticks from overlapping.
            timer.Tick+=async (s,e)=>await RunCheckInAsync();
        }

        /// <summary>
        /// Runs one check-in without waiting for the timer; later runs happen only after
        /// StartRepeating.
        /// </summary>
        public async void Start()
        {
            await RunCheckInAsync();
        }

        public void StartRepeating()
        {
            timer.Start();
        }

        async Task RunCheckInAsync()
        {
            // A call while a run is awaiting is dropped, not queued.
            if(checkInInProgress)
            {
                return;
            }

            checkInInProgress=true;
            try
            {
                await RunDiscoveryAsync();

                if(SuitableDeviceFound==null)
                {
                    RaiseMessage("Check-in failed: no suitable device was found.");
                    RaiseMessage("Make sure your tuner(s) are connected to the internet.");
                    Complete(new CheckInResult
                    {
                        Success=false,
                        ErrorMessage="No suitable device was found - make sure your tuner(s) are connected to the internet."
                    });
                    return;
                }

                if(chosenDeviceErrors.Count>0)
                {
                    Complete(new CheckInResult
                    {
                        Success=false,
                        ErrorMessage=string.Format("HDHomeRun {0} failed {1} check(s) - see the errors above.",SuitableDeviceFound.DeviceID,chosenDeviceErrors.Count)
                    });
                    return;
                }

                CheckInResult result=await client.SendCheckInAsync(SuitableDeviceFound,chosenLineupUpdated);
                Complete(result);
            }
            finally
            {
                // Cleared in finally, so an exception from discovery handling or sending still
                // lets later runs start.
                checkInInProgress=false;
            }
        }

        async Task RunDiscoveryAsync()
        {
            HDHomeRunDiscover.DiscoverResult discovered;
            try
            {
                discovered=await discover.DiscoverAsync();
            }
            catch(Exception ex)
            {
                RaiseMessage("Device discovery failed: "+ex.Message);
                SuitableDeviceFound=null;
                // Each failure path resets all three fields together, so the run never sends with
                // a device from an earlier discovery.
                chosenDeviceErrors=new List<string>();
                chosenLineupUpdated=false;
                return;
            }

            if(discovered.DiscoverData.Count==0)
            {
                RaiseMessage("Device discovery found no devices.");
                SuitableDeviceFound=null;
                chosenDeviceErrors=new List<string>();
                chosenLineupUpdated=false;
                return;
            }

            // The locator gets the device ID and lineup flag saved in the current config, plus
            // RaiseMessage for its own messages.
            ChosenDevice chosen=await suitableDeviceLocator.FindAsync(discovered.DiscoverData,CurrentCheckInConfig.Current.DeviceID,CurrentCheckInConfig.Current.LineupUpdated==1,RaiseMessage);
            if(chosen==null)
            {
                SuitableDeviceFound=null;
                chosenDeviceErrors=new List<string>();
                chosenLineupUpdated=false;
                RaiseMessage("No suitable device found among the discovered devices.");
                return;
            }

            SuitableDeviceFound=chosen.Device;
            chosenDeviceErrors=chosen.Errors;
            chosenLineupUpdated=chosen.LineupUpdated;

            RaiseMessage("Chosen: "+chosen.Device.DeviceID);
            foreach(string error in chosen.Errors)
            {
                RaiseMessage(error);
            }
        }

        void Complete(CheckInResult result)
        {
            bool shouldRetry=false;
            // Interval switching only applies once the timer is running, so the first run from
            // Start changes nothing and never shows the retry notice.
            if(timer.Enabled)
            {
                // Only a success with a decoded config counts as normal; a success whose reply
                // failed to decode also switches to retrying. E.g. a 30-minute interval becomes
                // 600000 ms after a failure and goes back after the next good check-in.
                bool normalInterval=result.Success&&result.Config!=null;
                int desiredInterval=normalInterval?normalIntervalMs:RetryIntervalMs;
                if(timer.Interval!=desiredInterval)
                {
                    timer.Interval=desiredInterval;
                }
                shouldRetry=!normalInterval;
            }

            // Subscribers get the result before the retry notice is raised.
            CheckInCompleted?.Invoke(this,result);

            if(shouldRetry)
            {
                RaiseMessage("Will retry check-in in 10 minutes.");
            }
        }

        void RaiseMessage(string message)
        {
            StatusMessage?.Invoke(this,message);
        }

        public void Dispose()
        {
            timer.Stop();
            timer.Dispose();
        }
    }
}
