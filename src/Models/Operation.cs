using System;

namespace EACapture.Models
{
    /// <summary>
    /// One capture job; CaptureTime is in server time (UTC) and UploadDelay in seconds.
    /// </summary>
    public class Operation
    {
        public string CaptureTune {get;set;}
        public DateTime CaptureTime {get;set;}
        public string UploadPut {get;set;}
        public int UploadDelay {get;set;}
    }
}
