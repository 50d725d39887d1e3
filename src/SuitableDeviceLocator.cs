/*
 * Picks one HDHomeRun device from a discovered list and checks whether it is ready for ATSC 3.0
 * capture. For each device it fetches /discover.json from the device's base URL. It skips devices
 * with no lineup URL or whose firmware name lacks "atsc3", and keeps the first one that qualifies
 * unless a later one matches the preferred device ID. The chosen device's auth, firmware version
 * and lineup are then checked, and each failed check adds a message instead of rejecting the
 * device. HTTP failures, timeouts and malformed JSON come back as null rather than exceptions, so
 * an unreachable device is simply skipped.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using SiliconDust.HDHomeRun.Discover;

namespace EACapture.Services
{
    /// <summary>
    /// Outcome of <see cref="SuitableDeviceLocator.FindAsync"/>.
    /// </summary>
    internal class ChosenDevice
    {
        /// <summary>
        /// The chosen device; FindAsync also sets its Lineup, which is null if the lineup fetch or
        /// parse failed.
        /// </summary>
        public HDHomeRunDiscover.DeviceInfo Device;
        /// <summary>
        /// True when the lineup carries signal data, or when the previous run reported an updated
        /// lineup for this same preferred device.
        /// </summary>
        public bool LineupUpdated;
        /// <summary>
        /// One message per failed check; an empty list means every check passed.
        /// </summary>
        public List<string> Errors = new List<string>();
    }

    /// <summary>
    /// Finds a usable HDHomeRun ATSC 3.0 device on the LAN. HDHomeRunDiscover supplies the
    /// discovered devices; /discover.json and the lineup are fetched with HttpClient below.
    /// </summary>
    internal class SuitableDeviceLocator
    {
        /// <summary>
        /// Compared with CompareOrdinal, so equal-length digit strings order as numbers: "20261106"
        /// fails the check and "20261107" passes.
        /// </summary>
        private const string MinimumFirmwareVersion = "20261107";

        private static readonly HttpClient httpClient = CreateHttpClient();

        private static HttpClient CreateHttpClient()
        {
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            // A request that runs past 10 seconds surfaces as TaskCanceledException, which
            // GetStringAsync turns into null.
            return new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        }

        /// <summary>
        /// Returns null if no usable device was found.
        /// </summary>
        public async Task<ChosenDevice> FindAsync(List<HDHomeRunDiscover.DeviceInfo> devices, string preferredDeviceId, bool previousLineupUpdated, Action<string> log)
        {
            HDHomeRunDiscover.DeviceInfo chosen = null;
            DiscoverJsonFields chosenDiscoverJson = null;

            foreach (HDHomeRunDiscover.DeviceInfo device in devices)
            {
                DiscoverJsonFields discoverJson = await GetDiscoverJsonAsync(device);
                if (discoverJson == null || string.IsNullOrEmpty(discoverJson.LineupURL))
                    continue;

                log?.Invoke("Found: " + discoverJson.FriendlyName + " " + device.DeviceID);

                // The match is ordinal and case-sensitive, so a firmware name containing only
                // "ATSC3" is skipped.
                if (discoverJson.FirmwareName == null || discoverJson.FirmwareName.IndexOf("atsc3", StringComparison.Ordinal) < 0)
                    continue;

                bool isPreferredRunDevice = !string.IsNullOrEmpty(preferredDeviceId)
                    && string.Equals(device.DeviceID, preferredDeviceId, StringComparison.OrdinalIgnoreCase);

                // With devices A, B and C all qualifying and B preferred, A is taken first and
                // then replaced by B; C does not replace B because it is neither first nor
                // preferred.
                if (chosen == null || isPreferredRunDevice)
                {
                    chosen = device;
                    chosenDiscoverJson = discoverJson;
                }
            }

            if (chosen == null)
                return null;

            ChosenDevice result = new ChosenDevice { Device = chosen };

            // The device is still returned; the caller decides what to do with the error.
            if (string.IsNullOrEmpty(chosen.DeviceAuth))
            {
                result.Errors.Add("ERROR: HDHomeRun " + chosen.DeviceID + " requires internet access");
            }

            // A missing FirmwareVersion counts as older than the minimum.
            if (chosenDiscoverJson.FirmwareVersion == null || string.CompareOrdinal(chosenDiscoverJson.FirmwareVersion, MinimumFirmwareVersion) < 0)
            {
                result.Errors.Add("ERROR: HDHomeRun " + chosen.DeviceID + " not running latest firmware - please run HDHomeRun app to upgrade the firmware");
            }

            List<JsonObject> lineup = await GetLineupAsync(chosenDiscoverJson.LineupURL);
            // Overwrites any earlier lineup, even with null.
            chosen.Lineup = lineup;

            bool lineupHasSignalData;
            if (!HasAtsc3Channel(lineup, out lineupHasSignalData))
            {
                result.Errors.Add("ERROR: No ATSC 3.0 channels detected");
            }

            // The previous run's result is carried over only when the chosen device is the
            // preferred one, so switching devices forces a fresh check.
            bool lineupUpdatedOnPreviousRun = previousLineupUpdated
                && !string.IsNullOrEmpty(preferredDeviceId)
                && string.Equals(chosen.DeviceID, preferredDeviceId, StringComparison.OrdinalIgnoreCase);

            result.LineupUpdated = lineupHasSignalData || lineupUpdatedOnPreviousRun;

            if (!result.LineupUpdated)
            {
                result.Errors.Add("ERROR: Please run a new channel scan in the HDHomeRun app: Settings menu, Channels");
            }

            return result;
        }

        /// <summary>
        /// Returns true at the first channel whose Modulation is exactly the string "atsc3".
        /// hasSignalStrength reflects only whether that one channel has a SignalStrength key. Null
        /// entries and non-string Modulation values are passed over.
        /// </summary>
        private static bool HasAtsc3Channel(List<JsonObject> lineup, out bool hasSignalStrength)
        {
            hasSignalStrength = false;
            if (lineup == null)
                return false;

            foreach (JsonObject channel in lineup)
            {
                JsonNode modulationNode;
                if (channel != null && channel.TryGetPropertyValue("Modulation", out modulationNode))
                {
                    JsonValue modulationValue = modulationNode as JsonValue;
                    string modulation;
                    if (modulationValue != null && modulationValue.TryGetValue<string>(out modulation)
                        && string.Equals(modulation, "atsc3", StringComparison.Ordinal))
                    {
                        hasSignalStrength = channel.ContainsKey("SignalStrength");
                        return true;
                    }
                }
            }

            return false;
        }

        private async Task<DiscoverJsonFields> GetDiscoverJsonAsync(HDHomeRunDiscover.DeviceInfo device)
        {
            if (string.IsNullOrEmpty(device.BaseURL))
                return null;

            string url = device.BaseURL.TrimEnd('/') + "/discover.json";
            string json = await GetStringAsync(url).ConfigureAwait(false);
            if (json == null)
                return null;

            JavaScriptSerializer serializer = new JavaScriptSerializer();
            Dictionary<string, object> dictionary;
            try
            {
                // Malformed or non-object JSON makes the device unusable here rather than failing
                // the whole search.
                dictionary = serializer.Deserialize<Dictionary<string, object>>(json);
            }
            catch (ArgumentException)
            {
                return null;
            }
            catch (InvalidOperationException)
            {
                return null;
            }

            if (dictionary == null)
                return null;

            object friendlyName, firmwareName, firmwareVersion, lineupUrl;
            dictionary.TryGetValue("FriendlyName", out friendlyName);
            dictionary.TryGetValue("FirmwareName", out firmwareName);
            dictionary.TryGetValue("FirmwareVersion", out firmwareVersion);
            dictionary.TryGetValue("LineupURL", out lineupUrl);

            // The "as string" casts turn a missing key or a non-string value into null. For
            // example, a numeric FirmwareVersion becomes null and then fails the firmware check.
            return new DiscoverJsonFields
            {
                FriendlyName = friendlyName as string,
                FirmwareName = firmwareName as string,
                FirmwareVersion = firmwareVersion as string,
                LineupURL = lineupUrl as string
            };
        }

        private async Task<List<JsonObject>> GetLineupAsync(string lineupUrl)
        {
            string url = lineupUrl + "?tuning&show=all";
            string json = await GetStringAsync(url).ConfigureAwait(false);
            // A blank body, a failed request or invalid JSON all give null, which HasAtsc3Channel
            // treats as having no ATSC 3.0 channel.
            if (string.IsNullOrWhiteSpace(json))
                return null;

            try
            {
                return JsonSerializer.Deserialize<List<JsonObject>>(json);
            }
            catch (JsonException)
            {
                return null;
            }
        }

        private async Task<string> GetStringAsync(string requestUrl)
        {
            try
            {
                using (HttpResponseMessage response = await httpClient.GetAsync(requestUrl).ConfigureAwait(false))
                {
                    if (!response.IsSuccessStatusCode)
                        return null;

                    System.Net.Http.Headers.MediaTypeHeaderValue contentType = response.Content.Headers.ContentType;
                    // Strips quotes from a charset such as "utf-8" so that ReadAsStringAsync can
                    // resolve it to an encoding.
                    if (contentType != null && contentType.CharSet != null)
                        contentType.CharSet = contentType.CharSet.Trim('"');

                    return await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                }
            }
            catch (HttpRequestException)
            {
                return null; // Unreachable/garbage URL - skip this device
            }
            catch (TaskCanceledException)
            {
                return null; // HttpClient surfaces a timeout as TaskCanceledException
            }
            catch (InvalidOperationException)
            {
                return null;
            }
        }

        /// <summary>
        /// Only the four discover.json values FindAsync needs; any value that is missing or not a
        /// string stays null.
        /// </summary>
        private class DiscoverJsonFields
        {
            public string FriendlyName;
            public string FirmwareName;
            public string FirmwareVersion;
            public string LineupURL;
        }
    }
}
