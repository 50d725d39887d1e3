/*
 * Keeps one running instance per machine with a named mutex in the Global namespace, and lets a
 * later instance ask the first to show its window. TryAcquire returns the owned mutex to the first
 * instance and null to any other. PokeExisting broadcasts a registered window message to top-level
 * windows after letting any process take the foreground.
 */
using System;
using System.Threading;
using System.Runtime.InteropServices;

namespace EACapture.Services
{
    static class SingleInstance
    {
        public const string MutexName="Global\\EACapture-3F7B2C1E-9A4D-4E8B-B6F0-5D2A7C9E1B34";

        static readonly IntPtr HWND_BROADCAST=new IntPtr(0xFFFF);
        const int ASFW_ANY=-1;

        /// <summary>
        /// Every process registering the same string gets the same message number, which is how the
        /// running instance recognizes the broadcast.
        /// </summary>
        public static readonly int ShowWindowMessage=RegisterWindowMessage(
            "EACapture-ShowWindow-3F7B2C1E-9A4D-4E8B-B6F0-5D2A7C9E1B34");

        [DllImport("user32.dll",SetLastError=true,CharSet=CharSet.Unicode)]
        static extern int RegisterWindowMessage(string message);

        [DllImport("user32.dll",SetLastError=true)]
        [return:MarshalAs(UnmanagedType.Bool)]
        static extern bool PostMessage(IntPtr hWnd,int msg,IntPtr wParam,IntPtr lParam);

        [DllImport("user32.dll",SetLastError=true)]
        [return:MarshalAs(UnmanagedType.Bool)]
        static extern bool AllowSetForegroundWindow(int processId);

        /// <summary>
        /// Holding the returned mutex marks this process as the running instance; an
        /// UnauthorizedAccessException, raised when an existing mutex denies access, is treated
        /// like another instance running.
        /// </summary>
        public static Mutex TryAcquire()
        {
            try
            {
                bool createdNew;
                Mutex mutex=new Mutex(true,MutexName,out createdNew);
                if(createdNew)
                {
                    return mutex;
                }
                mutex.Dispose();
                return null;
            }
            catch(UnauthorizedAccessException)
            {
                return null;
            }
        }

        public static void PokeExisting()
        {
            // Lets the process that receives the message bring its window to the foreground, which
            // Windows would otherwise restrict.
            AllowSetForegroundWindow(ASFW_ANY);
            PostMessage(HWND_BROADCAST,ShowWindowMessage,IntPtr.Zero,IntPtr.Zero);
        }
    }
}
