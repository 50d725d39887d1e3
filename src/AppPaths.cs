/*
 * Builds the on-disk locations the services share: a per-user folder under local application data,
 * plus the saved check-in state file and the captures folder inside it.
 */
using System;
using System.IO;

namespace EACapture.Services
{
    static class AppPaths
    {
        public static string DataFolder
        {
            get
            {
                string appData=Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                return Path.Combine(appData,"EACapture");
            }
        }

        public static string CheckInStateFilePath=>Path.Combine(DataFolder,"checkin_state.json");

        public static string CapturesFolder=>Path.Combine(DataFolder,"Captures");
    }
}
