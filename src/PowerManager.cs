/*
 * Tells Windows whether to keep the system from sleeping, through SetThreadExecutionState with
 * ES_CONTINUOUS so each setting lasts until the next call.
 */
using System.Runtime.InteropServices;

namespace EACapture.Services
{
    static class PowerManager
    {
        const uint ES_CONTINUOUS=0x80000000;
        const uint ES_SYSTEM_REQUIRED=0x00000001;

        [DllImport("kernel32.dll",SetLastError=true)]
        static extern uint SetThreadExecutionState(uint esFlags);

        public static void SetKeepAwake(bool keepAwake)
        {
            if(keepAwake)
            {
                SetThreadExecutionState(ES_CONTINUOUS|ES_SYSTEM_REQUIRED);
            }
            else
            {
                // ES_CONTINUOUS alone clears the earlier system-required request.
                SetThreadExecutionState(ES_CONTINUOUS);
            }
        }
    }
}
