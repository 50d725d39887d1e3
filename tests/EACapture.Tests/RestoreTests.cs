/*
 * Checks the round trip from CheckInStateStore.Save to CurrentCheckInConfig.LoadFromDisk, field by
 * field, including the Kind of each capture time. A missing state file and an unreadable one must
 * both make LoadFromDisk return false and leave the current config as it was. Each test starts
 * from DataFolder's empty folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using EACapture.Models;
using EACapture.Services;
using Xunit;

namespace EACapture.Tests
{
    /// <summary>
    /// The restore at start: what a check-in saved comes back through LoadFromDisk.
    /// </summary>
    public class RestoreTests : DataFolder
    {
        /// <summary>
        /// Job i gets tune and upload strings ending in i, a capture time i minutes into a fixed
        /// UTC hour, and an upload delay of i. For example, job 1 has UploadDelay 1.
        /// </summary>
        static CheckInConfig Config(string deviceId,int jobs)
        {
            CheckInConfig config=new CheckInConfig{CurrentTime=DateTime.UtcNow,DeviceID=deviceId,Operations=new List<Operation>()};
            for(int i=0;i<jobs;i++)
            {
                config.Operations.Add(new Operation{CaptureTune="http://t/"+i,CaptureTime=new DateTime(2030,1,1,0,i,0,DateTimeKind.Utc),UploadPut="http://u/"+i,UploadDelay=i});
            }
            return config;
        }

        [Fact]
        public void SavedCheckInIsLoadedAsCurrent()
        {
            CheckInConfig saved=Config("1040ABCD",2);
            // A negative, fractional delta checks that the sign and the sub-second part both
            // survive saving.
            saved.DeltaUtc=TimeSpan.FromSeconds(-4.5);
            saved.LineupUpdated=1;
            CheckInStateStore.Save(saved);
            // A different current config is installed, so a successful load has to replace it.
            CurrentCheckInConfig.Set(Config("other",0));

            Assert.True(CurrentCheckInConfig.LoadFromDisk());

            CheckInConfig loaded=CurrentCheckInConfig.Current;
            Assert.Equal("1040ABCD",loaded.DeviceID);
            Assert.Equal(1,loaded.LineupUpdated);
            Assert.Equal(TimeSpan.FromSeconds(-4.5),loaded.DeltaUtc);
            Assert.Equal(2,loaded.Operations.Count);
            Assert.Equal("http://t/1",loaded.Operations[1].CaptureTune);
            Assert.Equal(saved.Operations[1].CaptureTime,loaded.Operations[1].CaptureTime);
            // Checked on its own because DateTime equality compares ticks and ignores Kind.
            Assert.Equal(DateTimeKind.Utc,loaded.Operations[1].CaptureTime.Kind);
            Assert.Equal("http://u/1",loaded.Operations[1].UploadPut);
            Assert.Equal(1,loaded.Operations[1].UploadDelay);
        }

        /// <summary>
        /// Null means no file is written; the other case writes text that is not valid JSON.
        /// </summary>
        [Theory]
        [InlineData(null)]
        [InlineData("{ this is not json")]
        public void MissingOrUnreadableStateKeepsTheCurrentConfig(string fileContent)
        {
            if(fileContent!=null)
            {
                // The data folder does not exist yet under a fresh root, so it is created before
                // the write.
                Directory.CreateDirectory(AppPaths.DataFolder);
                File.WriteAllText(AppPaths.CheckInStateFilePath,fileContent);
            }
            CheckInConfig current=Config("current",1);
            CurrentCheckInConfig.Set(current);

            Assert.False(CurrentCheckInConfig.LoadFromDisk());
            // Same: a failed load must keep the very object, not a copy.
            Assert.Same(current,CurrentCheckInConfig.Current);
        }
    }
}
