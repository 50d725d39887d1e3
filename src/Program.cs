using System;
using System.Threading;
using System.Windows.Forms;
using EACapture.Services;

namespace EACapture
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Mutex mutex=SingleInstance.TryAcquire();
            // Another copy holds the mutex: it is asked to show its window, and this one exits.
            if(mutex==null)
            {
                SingleInstance.PokeExisting();
                return;
            }
            // The using keeps the mutex alive, and so held, until the window closes.
            using(mutex)
            {
                Application.EnableVisualStyles();
                Application.Run(new MainForm());
            }
        }
    }
}
