using System;

namespace EACapture.Models
{
    /// <summary>
    /// Written beside a finished capture's .tmp file; its presence marks the capture as complete.
    /// </summary>
    public class CaptureSidecar
    {
        public string CaptureTune {get;set;}
        public DateTime CaptureTime {get;set;}
        public string UploadPut {get;set;}
        public int UploadDelay {get;set;}
        public DateTime CompletedPCUtc {get;set;}
        public int UploadFailures {get;set;}
    }
}
