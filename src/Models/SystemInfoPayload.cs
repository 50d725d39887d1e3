using System.Collections.Generic;
using System.Text.Json.Nodes;

namespace EACapture.Models
{
    /// <summary>
    /// The body of the check-in POST.
    /// </summary>
    public class SystemInfoPayload
    {
        public string MachineName {get;set;}
        public string OSVersion {get;set;}
        public string AppVersion {get;set;}
        public List<JsonObject> Lineup {get;set;}
    }
}
