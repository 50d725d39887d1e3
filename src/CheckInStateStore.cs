/*
 * Saves the current check-in config to a JSON file in the data folder and reads it back. Configs
 * are copied into Persisted classes holding plain values, with the TimeSpan offset stored as
 * seconds. Load returns null when there is no file, when the file holds null, or when reading or
 * mapping fails with one of the handled exception types. It falls back to JavaScriptSerializer
 * when System.Text.Json rejects the text. Save lets its errors reach the caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Web.Script.Serialization;
using EACapture.Models;

namespace EACapture.Services
{
    /// <summary>
    /// Saved form of a config; the offset is kept as a double of seconds, e.g. 30.5 for a
    /// 30.5-second offset.
    /// </summary>
    public class PersistedCheckInConfig
    {
        public DateTime CurrentTime {get;set;}
        public string HostID {get;set;}
        public string UserMessage {get;set;}
        public DateTime? PCUtc {get;set;}
        public double? DeltaUtcSeconds {get;set;}
        public string DeviceID {get;set;}
        public int LineupUpdated {get;set;}
        public List<PersistedOperation> Operations {get;set;}
    }

    public class PersistedOperation
    {
        public string CaptureTune {get;set;}
        public DateTime CaptureTime {get;set;}
        public string UploadPut {get;set;}
        public int UploadDelay {get;set;}
    }

    static class CheckInStateStore
    {
        /// <summary>
        /// Indentation affects only the written file; reading accepts any layout.
        /// </summary>
        static readonly JsonSerializerOptions SaveOptions=new JsonSerializerOptions{WriteIndented=true};

        public static void Save(CheckInConfig config)
        {
            // Creates the data folder on first save; the write then replaces any earlier state
            // file in full.
            Directory.CreateDirectory(AppPaths.DataFolder);
            PersistedCheckInConfig snapshot=ToSnapshot(config);
            string json=JsonSerializer.Serialize(snapshot,SaveOptions);
            File.WriteAllText(AppPaths.CheckInStateFilePath,json);
        }

        public static CheckInConfig Load()
        {
            try
            {
                if(!File.Exists(AppPaths.CheckInStateFilePath))
                {
                    return null;
                }

                string json=File.ReadAllText(AppPaths.CheckInStateFilePath);
                PersistedCheckInConfig snapshot;
                try
                {
                    // On JsonException the same text is tried with JavaScriptSerializer. If that
                    // throws an IOException, InvalidOperationException or ArgumentException, Load
                    // returns null; other exception types propagate.
                    snapshot=JsonSerializer.Deserialize<PersistedCheckInConfig>(json);
                }
                catch(JsonException)
                {
                    JavaScriptSerializer legacySerializer=new JavaScriptSerializer();
                    snapshot=legacySerializer.Deserialize<PersistedCheckInConfig>(json);
                }
                return FromSnapshot(snapshot);
            }
            catch(IOException)
            {
                return null;
            }
            catch(InvalidOperationException)
            {
                return null;
            }
            catch(ArgumentException)
            {
                return null;
            }
        }

        /// <summary>
        /// Copies values only; a null DeltaUtc stays null through the ?. operator rather than
        /// becoming 0.
        /// </summary>
        static PersistedCheckInConfig ToSnapshot(CheckInConfig config)
        {
            return new PersistedCheckInConfig
            {
                CurrentTime=config.CurrentTime,
                HostID=config.HostID,
                UserMessage=config.UserMessage,
                PCUtc=config.PCUtc,
                DeltaUtcSeconds=config.DeltaUtc?.TotalSeconds,
                DeviceID=config.DeviceID,
                LineupUpdated=config.LineupUpdated,
                Operations=config.Operations.Select(o=>new PersistedOperation
                {
                    CaptureTune=o.CaptureTune,
                    CaptureTime=o.CaptureTime,
                    UploadPut=o.UploadPut,
                    UploadDelay=o.UploadDelay
                }).ToList()
            };
        }

        static CheckInConfig FromSnapshot(PersistedCheckInConfig snapshot)
        {
            // A file holding the JSON literal null maps to no config, the same as a missing file.
            if(snapshot==null)
            {
                return null;
            }

            // Missing Operations loads as an empty list, so the capture scheduler can loop over
            // it; DeltaUtc is rebuilt from seconds, e.g. 30.5 becomes 30.5 seconds.
            return new CheckInConfig
            {
                CurrentTime=snapshot.CurrentTime,
                HostID=snapshot.HostID,
                UserMessage=snapshot.UserMessage,
                PCUtc=snapshot.PCUtc,
                DeltaUtc=snapshot.DeltaUtcSeconds==null?(TimeSpan?)null:TimeSpan.FromSeconds(snapshot.DeltaUtcSeconds.Value),
                DeviceID=snapshot.DeviceID,
                LineupUpdated=snapshot.LineupUpdated,
                Operations=(snapshot.Operations??new List<PersistedOperation>()).Select(o=>new Operation
                {
                    CaptureTune=o.CaptureTune,
                    CaptureTime=o.CaptureTime,
                    UploadPut=o.UploadPut,
                    UploadDelay=o.UploadDelay
                }).ToList()
            };
        }
    }
}
