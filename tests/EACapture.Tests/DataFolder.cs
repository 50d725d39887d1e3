using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using EACapture.Models;
using EACapture.Services;
using Xunit;

// The stand-ins' ports and the current config are shared, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization=true)]

namespace EACapture.Tests
{
    /// <summary>
    /// Gives each test an empty data folder (Mono's LocalApplicationData follows XDG_DATA_HOME) and
    /// an empty current config, and keeps discovery on this machine.
    /// </summary>
    public abstract class DataFolder : IDisposable
    {
        protected readonly string Root=Path.Combine(Path.GetTempPath(),"EACaptureTests-"+Guid.NewGuid().ToString("N"));

        protected DataFolder()
        {
            Directory.CreateDirectory(Root);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME",Root);
            Environment.SetEnvironmentVariable("HDHOMERUN_DISCOVER_ADDRESS","127.0.0.1");
            CurrentCheckInConfig.Set(new CheckInConfig{CurrentTime=DateTime.UtcNow,Operations=new List<Operation>()});
        }

        /// <summary>
        /// Mono drops a WinForms timer started on a thread that has no message queue yet; DoEvents
        /// makes one, as the window's creation does in the program.
        /// </summary>
        protected static void StartTimers(Action start)
        {
            Application.DoEvents();
            start();
        }

        /// <summary>
        /// Runs the message loop, as the window would, until done() or the time is up.
        /// </summary>
        protected static bool PumpUntil(Func<bool> done,int seconds)
        {
            Stopwatch watch=Stopwatch.StartNew();
            while(!done())
            {
                if(watch.Elapsed.TotalSeconds>seconds)
                {
                    return false;
                }
                Application.DoEvents();
                Thread.Sleep(20);
            }
            return true;
        }

        public virtual void Dispose()
        {
            Directory.Delete(Root,true);
        }
    }
}
