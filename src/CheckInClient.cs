/*
 * Sends one check-in to the configured server for a chosen HDHomeRun device and turns the reply
 * into a CheckInResult. The device's lineup feeds a system-info JSON body, and its DeviceAuth goes
 * into the query string. A successful reply is decoded into a CheckInConfig, stamped with the PC
 * clock offset and device details, saved to disk and made the current config. Timeouts, HTTP
 * errors and non-success statuses come back as failed results rather than exceptions. A reply that
 * arrives but can't be decoded still counts as success, carrying a decode error.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using EACapture.Models;
using SiliconDust.HDHomeRun.Discover;

namespace EACapture.Services
{
    class CheckInClient
    {
        static readonly HttpClient httpClient=CreateHttpClient();

        readonly string serverUrl;

        public CheckInClient(string serverUrl)
        {
            this.serverUrl=serverUrl;
        }

        static HttpClient CreateHttpClient()
        {
            ServicePointManager.SecurityProtocol|=SecurityProtocolType.Tls12;
            // A check-in gives up after 30 seconds; the resulting cancellation is reported as a
            // timeout below.
            return new HttpClient{Timeout=TimeSpan.FromSeconds(30)};
        }

        public async Task<CheckInResult> SendCheckInAsync(HDHomeRunDiscover.DeviceInfo suitableDevice,bool lineupUpdated)
        {
            CheckInResult result=new CheckInResult();

            // A blank URL, or one still containing the text REPLACE_WITH in any case, is rejected
            // before any data is collected or sent.
            if(string.IsNullOrWhiteSpace(serverUrl)||serverUrl.IndexOf("REPLACE_WITH",StringComparison.OrdinalIgnoreCase)>=0)
            {
                result.Success=false;
                result.ErrorMessage="No check-in server URL has been configured (see CheckInServerUrl in App.config).";
                return result;
            }

            SystemInfoPayload payload=SystemInfoCollector.Collect(suitableDevice.Lineup);
            string json=JsonSerializer.Serialize(payload);
            string url=BuildRequestUrl(suitableDevice.DeviceAuth);

            try
            {
                using(StringContent content=new StringContent(json,Encoding.UTF8,"application/json"))
                using(HttpResponseMessage response=await httpClient.PostAsync(url,content))
                {
                    string body=await response.Content.ReadAsStringAsync();

                    if(!response.IsSuccessStatusCode)
                    {
                        result.Success=false;
                        result.ErrorMessage=string.Format("Server returned {0} {1}",(int)response.StatusCode,response.ReasonPhrase);
                        // The body is kept on failure as well as on success.
                        result.ResponseJson=body;
                        return result;
                    }

                    result.ResponseJson=body;
                    // Success reflects only the HTTP status; a decode failure leaves Config null
                    // and sets DecodeErrorMessage instead.
                    result.Success=true;

                    try
                    {
                        result.Config=CheckInConfigDecoder.Decode(body);
                        DateTime pcUtc=DateTime.UtcNow;
                        result.Config.PCUtc=pcUtc;
                        // The offset is server time minus PC time at receipt; e.g. server
                        // CurrentTime 12:00:30 received at PC 12:00:00 gives +30 s, which the
                        // capture scheduler adds to the PC clock.
                        result.Config.DeltaUtc=result.Config.CurrentTime-pcUtc;
                        result.Config.DeviceID=suitableDevice.DeviceID;
                        result.Config.LineupUpdated=lineupUpdated?1:0;
                        // Saved before it is published, so the file on disk matches the config the
                        // schedulers start reading.
                        CheckInStateStore.Save(result.Config);
                        CurrentCheckInConfig.Set(result.Config);
                    }
                    catch(CheckInConfigParseException ex)
                    {
                        result.DecodeErrorMessage=ex.Message;
                    }

                    return result;
                }
            }
            catch(TaskCanceledException)
            {
                // No cancellation token is passed, so a TaskCanceledException here comes from the
                // 30-second client timeout.
                result.Success=false;
                result.ErrorMessage="The request timed out.";
                return result;
            }
            catch(HttpRequestException ex)
            {
                result.Success=false;
                result.ErrorMessage=ex.Message;
                return result;
            }
        }

        string BuildRequestUrl(string deviceAuth)
        {
            // Joins with & when the URL already has a query string, else with ?. E.g. a URL ending
            // in ?x=1 gets &DeviceAuth=..., while one with no ? gets ?DeviceAuth=...; the value is
            // escaped first.
            char separator=serverUrl.IndexOf('?')>=0?'&':'?';
            return serverUrl+separator+"DeviceAuth="+Uri.EscapeDataString(deviceAuth);
        }
    }
}
