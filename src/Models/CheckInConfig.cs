using System;
using System.Collections.Generic;

namespace EACapture.Models
{
    /// <summary>
    /// The server's check-in reply, with the PC-side fields the client adds before saving it.
    /// </summary>
    public class CheckInConfig
    {
        public DateTime CurrentTime {get;set;}
        public string HostID {get;set;}
        public string UserMessage {get;set;}
        public List<Operation> Operations {get;set;}
        public DateTime? PCUtc {get;set;}
        public TimeSpan? DeltaUtc {get;set;}
        public string DeviceID {get;set;}
        public int LineupUpdated {get;set;}
    }
}
