/*
 * Turns the check-in server's JSON reply into a CheckInConfig, rejecting replies that don't fit.
 * The text is mapped onto the Raw classes and required fields are checked. Unix-second timestamps
 * become UTC DateTimes, and operations are sorted by capture time. Each failure reaches the caller
 * as a CheckInConfigParseException, which CheckInClient catches to report a decode error without
 * failing the check-in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Script.Serialization;
using EACapture.Models;

namespace EACapture.Services
{
    /// <summary>
    /// The one exception type for decode failures; it keeps the underlying exception as inner when
    /// one caused it.
    /// </summary>
    public class CheckInConfigParseException:Exception
    {
        public CheckInConfigParseException(string message):base(message)
        {
        }

        public CheckInConfigParseException(string message,Exception innerException):base(message,innerException)
        {
        }
    }

    static class CheckInConfigDecoder
    {
        public static CheckInConfig Decode(string json)
        {
            if(string.IsNullOrWhiteSpace(json))
            {
                throw new CheckInConfigParseException("Response JSON was empty.");
            }

            RawCheckInConfig raw;
            try
            {
                JavaScriptSerializer serializer=new JavaScriptSerializer();
                // Properties are matched by name onto RawCheckInConfig; absent numbers stay 0 and
                // absent strings stay null.
                raw=serializer.Deserialize<RawCheckInConfig>(json);
            }
            catch(Exception ex)
            {
                throw new CheckInConfigParseException("Response was not valid JSON, or didn't match the expected shape.",ex);
            }

            // Input such as the JSON literal null deserializes without error to a null object, so
            // it is caught here.
            if(raw==null)
            {
                throw new CheckInConfigParseException("Expected the response to be a JSON object.");
            }

            if(raw.Operations==null)
            {
                throw new CheckInConfigParseException("Missing required field 'Operations'.");
            }

            CheckInConfig result=new CheckInConfig();
            // A missing CurrentTime reads as 0 and becomes the Unix epoch rather than an error.
            result.CurrentTime=ToUtcDateTime(raw.CurrentTime,"CurrentTime");
            result.HostID=raw.HostID;
            result.UserMessage=raw.UserMessage;
            // OrderBy is stable, so operations with equal capture times keep their server order.
            // An empty list is accepted, and any bad entry aborts the whole decode.
            result.Operations=raw.Operations.Select(ToOperation).OrderBy(c=>c.CaptureTime).ToList();

            return result;
        }

        static Operation ToOperation(RawOperation raw)
        {
            // Only the two strings are required; an absent UploadDelay becomes 0 and an absent
            // CaptureTime becomes the epoch.
            if(string.IsNullOrEmpty(raw.CaptureTune))
            {
                throw new CheckInConfigParseException("Missing required field 'CaptureTune' in an Operations entry.");
            }
            if(string.IsNullOrEmpty(raw.UploadPut))
            {
                throw new CheckInConfigParseException("Missing required field 'UploadPut' in an Operations entry.");
            }

            Operation operation=new Operation();
            operation.CaptureTune=raw.CaptureTune;
            operation.CaptureTime=ToUtcDateTime(raw.CaptureTime,"CaptureTime");
            operation.UploadPut=raw.UploadPut;
            operation.UploadDelay=raw.UploadDelay;

            return operation;
        }

        static DateTime ToUtcDateTime(long unixSeconds,string fieldName)
        {
            try
            {
                // Values outside the range DateTimeOffset can hold throw
                // ArgumentOutOfRangeException, which is rewrapped naming the field and its value.
                return DateTimeOffset.FromUnixTimeSeconds(unixSeconds).UtcDateTime;
            }
            catch(ArgumentOutOfRangeException ex)
            {
                throw new CheckInConfigParseException(string.Format("Field '{0}' ({1}) is out of range for a Unix timestamp.",fieldName,unixSeconds),ex);
            }
        }
    }

    /// <summary>
    /// Shape of the server reply as it arrives, with timestamps still in Unix seconds; Decode
    /// converts it.
    /// </summary>
    public class RawCheckInConfig
    {
        public long CurrentTime {get;set;}
        public string HostID {get;set;}
        public string UserMessage {get;set;}
        public List<RawOperation> Operations {get;set;}
    }

    public class RawOperation
    {
        public string CaptureTune {get;set;}
        public long CaptureTime {get;set;}
        public string UploadPut {get;set;}
        public int UploadDelay {get;set;}
    }
}
