/*
 * Builds the check-in request body from this machine's name, its OS version string and this
 * assembly's version, passing the caller's lineup list through as the same reference.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using EACapture.Models;

namespace EACapture.Services
{
    static class SystemInfoCollector
    {
        public static SystemInfoPayload Collect(List<JsonObject> lineup)
        {
            return new SystemInfoPayload
            {
                MachineName=Environment.MachineName,
                OSVersion=Environment.OSVersion.VersionString,
                AppVersion=typeof(SystemInfoCollector).Assembly.GetName().Version.ToString(),
                Lineup=lineup
            };
        }
    }
}
