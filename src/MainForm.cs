/*
 * Runs the app's only window. On load it restores the saved check-in and deletes partial capture
 * files. It then creates and starts three schedulers: capture checks, upload pushes on a 30-second
 * interval, and check-ins on a 60-minute interval. Every status message they raise is written with
 * a timestamp into a read-only log box. Each check-in result is logged by its outcome and then
 * calls StartRepeating. A window message from a second copy brings this window forward, and
 * closing the window disposes whichever schedulers exist.
 */
using System;
using System.Configuration;
using System.Drawing;
using System.Windows.Forms;
using EACapture.Models;
using EACapture.Services;

namespace EACapture
{
    /// <summary>
    /// The status window: starts the schedulers and shows every line they report.
    /// </summary>
    class MainForm : Form
    {
        /// <summary>
        /// Fills the whole client area; ReadOnly only stops typing, so AppendText in Log still adds
        /// lines.
        /// </summary>
        readonly TextBox logBox=new TextBox{Multiline=true,ReadOnly=true,ScrollBars=ScrollBars.Vertical,Dock=DockStyle.Fill};
        CaptureCheckScheduler captureCheckScheduler;
        PushCaptureScheduler pushCaptureScheduler;
        CheckInScheduler checkInScheduler;

        public MainForm()
        {
            Text="EACapture";
            ClientSize=new Size(900,500);
            Controls.Add(logBox);
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // The saved check-in is loaded before the schedulers start, so its jobs survive a restart.
            if(CurrentCheckInConfig.LoadFromDisk())
            {
                Log(string.Format("Loaded the last check-in: {0} job(s)",CurrentCheckInConfig.Current.Operations.Count));
            }
            // Runs before any scheduler below is created, so none of them can yet be writing a
            // capture file.
            int deleted=CaptureJobManager.DeleteLeftoverTempFiles();
            if(deleted>0)
            {
                Log(string.Format("Deleted {0} partial capture file(s)",deleted));
            }

            captureCheckScheduler=new CaptureCheckScheduler();
            captureCheckScheduler.JobStatusChanged+=(s,message)=>Log(message);
            captureCheckScheduler.Start();

            // The TimeSpan is this scheduler's interval; the tests run it at one second instead.
            pushCaptureScheduler=new PushCaptureScheduler(TimeSpan.FromSeconds(30));
            pushCaptureScheduler.StatusMessage+=(s,message)=>Log(message);
            pushCaptureScheduler.Start();

            // ConfigurationManager.AppSettings gives null when CheckInServerUrl is missing from
            // the config file.
            checkInScheduler=new CheckInScheduler(ConfigurationManager.AppSettings["CheckInServerUrl"],TimeSpan.FromMinutes(60));
            checkInScheduler.StatusMessage+=(s,message)=>Log(message);
            // Subscribed before Start, so a result raised by the very first check-in still reaches
            // OnCheckInCompleted.
            checkInScheduler.CheckInCompleted+=OnCheckInCompleted;
            checkInScheduler.Start();
        }

        void OnCheckInCompleted(object sender,CheckInResult result)
        {
            // Three outcomes: a decoded config means success; Success without a config means the
            // server answered but its reply would not decode; anything else is a failed request.
            if(result.Config!=null)
            {
                Log(string.Format("Check-in succeeded: {0} job(s)",result.Config.Operations.Count));
                if(!string.IsNullOrEmpty(result.Config.UserMessage))
                {
                    Log("Message from the server: "+result.Config.UserMessage);
                }
            }
            else if(result.Success)
            {
                Log("Check-in reply could not be read: "+result.DecodeErrorMessage);
            }
            else
            {
                Log("Check-in failed: "+result.ErrorMessage);
            }
            // The timer starts after the first check-in, which leaves the interval alone; starting
            // a running timer again changes nothing.
            checkInScheduler.StartRepeating();
        }

        void Log(string message)
        {
            // The "G" format is the current culture's short date plus long time; two spaces
            // separate it from the message.
            logBox.AppendText(DateTime.Now.ToString("G")+"  "+message+Environment.NewLine);
        }

        protected override void WndProc(ref Message m)
        {
            // Another copy's PokeExisting asks this window to come forward.
            if(m.Msg==SingleInstance.ShowWindowMessage)
            {
                // Show covers a hidden window, the state change a minimized one, and Activate then
                // brings it to the front.
                Show();
                if(WindowState==FormWindowState.Minimized)
                {
                    WindowState=FormWindowState.Normal;
                }
                Activate();
            }
            // The message is still passed on, so the form's default handling of every message,
            // this one included, is kept.
            base.WndProc(ref m);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // The null checks cover a close before OnLoad has created all three schedulers.
            captureCheckScheduler?.Dispose();
            pushCaptureScheduler?.Dispose();
            checkInScheduler?.Dispose();
            base.OnFormClosed(e);
        }
    }
}
