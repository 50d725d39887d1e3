/*
 * Holds the one config that the schedulers read and the check-in client replaces, starting from a
 * default with the current time and no operations. Reads and writes swap the reference under a
 * lock, and callers get the object itself, not a copy. LoadFromDisk replaces the default with the
 * saved config when one can be read.
 */
using System;
using System.Collections.Generic;
using EACapture.Models;

namespace EACapture.Services
{
    static class CurrentCheckInConfig
    {
        static readonly object SyncRoot=new object();
        static CheckInConfig current=CreateDefault();

        static CheckInConfig CreateDefault()
        {
            CheckInConfig config=new CheckInConfig();
            config.CurrentTime=DateTime.UtcNow;
            // A non-null empty list lets the capture scheduler's loop run before any check-in.
            config.Operations=new List<Operation>();
            return config;
        }

        public static CheckInConfig Current
        {
            get
            {
                lock(SyncRoot)
                {
                    return current;
                }
            }
        }

        public static void Set(CheckInConfig config)
        {
            lock(SyncRoot)
            {
                current=config;
            }
        }
        
        public static bool LoadFromDisk()
        {
            CheckInConfig saved=CheckInStateStore.Load();
            if(saved==null)
            {
                return false;
            }
            Set(saved);
            return true;
        }
    }
}
