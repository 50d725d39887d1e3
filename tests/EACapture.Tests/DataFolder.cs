using System;
using System.IO;
using Xunit;

// The stand-ins and Captures folders are shared, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization=true)]

namespace EACapture.Tests
{
    /// <summary>
    /// Gives each test an empty data folder: Mono's LocalApplicationData follows XDG_DATA_HOME.
    /// </summary>
    public abstract class DataFolder : IDisposable
    {
        protected readonly string Root=Path.Combine(Path.GetTempPath(),"EACaptureTests-"+Guid.NewGuid().ToString("N"));

        protected DataFolder()
        {
            Directory.CreateDirectory(Root);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME",Root);
        }

        public virtual void Dispose()
        {
            Directory.Delete(Root,true);
        }
    }
}
