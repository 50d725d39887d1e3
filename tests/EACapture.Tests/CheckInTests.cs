/*
 * Runs the check-in job against the local tuner and server from Hosts, collecting the scheduler's
 * status lines and its completed result while pumping the message loop. The passing case checks
 * that jobs come from the lineup, that the result becomes the current config, and that it can be
 * reloaded from disk. The failing cases are device errors selected by Hosts flags, a placeholder
 * server URL, and a request the server refuses. Hosts is disposed before any assertion runs.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using EACapture.Models;
using EACapture.Services;
using SiliconDust.HDHomeRun.Discover;
using StandIns;
using Xunit;

namespace EACapture.Tests
{
    /// <summary>
    /// The check-in job through the tuner and server stand-ins.
    /// </summary>
    public class CheckInTests : DataFolder
    {
        const string ServerUrl=Hosts.ServerUrl+"checkin";

        /// <summary>
        /// xUnit builds a new test-class instance for each test, so this list starts empty every
        /// time.
        /// </summary>
        readonly List<string> messages=new List<string>();

        /// <summary>
        /// Handlers are attached before Start so that nothing from the first run is missed; the
        /// scheduler is disposed before the result is returned.
        /// </summary>
        CheckInResult CheckIn(string serverUrl)
        {
            CheckInResult result=null;
            using(CheckInScheduler scheduler=new CheckInScheduler(serverUrl,System.TimeSpan.FromMinutes(60)))
            {
                scheduler.StatusMessage+=(s,message)=>messages.Add(message);
                scheduler.CheckInCompleted+=(s,completed)=>result=completed;
                scheduler.Start();
                // If nothing completes within 30 seconds, the test fails here and result would
                // still be null.
                Assert.True(PumpUntil(()=>result!=null,30),"no check-in completed");
            }
            return result;
        }

        [Fact]
        public void CheckInGivesJobsFromTheLineupAndSavesThem()
        {
            CheckInResult result;
            using(new Hosts())
            {
                result=CheckIn(ServerUrl);
            }

            Assert.True(result.Success,result.ErrorMessage);
            Assert.Contains("Chosen: "+Hosts.DeviceID,messages);
            // Both jobs capture for 5 seconds, and the expected order is the order the tests
            // compare against.
            Assert.Equal(new[]{Hosts.TunerUrl+"auto/v5.1?duration=5",Hosts.TunerUrl+"auto/v7.1?duration=5"},
                result.Config.Operations.ConvertAll(o=>o.CaptureTune));
            Assert.Equal(Hosts.DeviceID,result.Config.DeviceID);
            Assert.Equal(1,result.Config.LineupUpdated);
            // Same, not Equal: the scheduler must install the very object it returned.
            Assert.Same(result.Config,CurrentCheckInConfig.Current);

            // The current config is replaced with an empty one, so that matching the second job's
            // UploadPut can only come from the file the check-in saved.
            CurrentCheckInConfig.Set(new CheckInConfig{Operations=new List<Operation>()});
            Assert.True(CurrentCheckInConfig.LoadFromDisk());
            Assert.Equal(result.Config.Operations[1].UploadPut,CurrentCheckInConfig.Current.Operations[1].UploadPut);
        }

        /// <summary>
        /// Each flag makes Hosts report one device problem, whose text must appear in an "ERROR: "
        /// status line.
        /// </summary>
        [Theory]
        [InlineData("--old-firmware","not running latest firmware")]
        [InlineData("--no-auth","requires internet access")]
        [InlineData("--no-signal","Please run a new channel scan")]
        public void DeviceErrorBlocksTheCheckIn(string flag,string error)
        {
            CheckInResult result;
            using(new Hosts(flag))
            {
                result=CheckIn(ServerUrl);
            }

            Assert.False(result.Success);
            Assert.Contains("failed 1 check(s)",result.ErrorMessage);
            Assert.Contains(messages,m=>m.StartsWith("ERROR: ")&&m.Contains(error));
            // A failed check-in must leave the fresh data folder without a state file.
            Assert.False(File.Exists(AppPaths.CheckInStateFilePath));
        }

        [Fact]
        public void PlaceholderServerUrlIsNotConfigured()
        {
            CheckInResult result;
            using(new Hosts())
            {
                result=CheckIn("https://REPLACE_WITH_CHECKIN_SERVER/checkin");
            }

            Assert.False(result.Success);
            Assert.Contains("No check-in server URL has been configured",result.ErrorMessage);
        }

        [Fact]
        public async Task RefusedCheckInReportsTheServerStatus()
        {
            CheckInResult result;
            using(new Hosts())
            {
                // An empty DeviceAuth is sent straight through CheckInClient, without the
                // scheduler, so the server's refusal is what gets reported.
                HDHomeRunDiscover.DeviceInfo device=new HDHomeRunDiscover.DeviceInfo{DeviceID=Hosts.DeviceID,DeviceAuth=""};
                result=await new CheckInClient(ServerUrl).SendCheckInAsync(device,true);
            }

            Assert.False(result.Success);
            Assert.StartsWith("Server returned 403",result.ErrorMessage);
            Assert.Null(result.Config);
        }
    }
}
