/*
 * Opts the current process out of CPU execution-speed power throttling through the Win32
 * SetProcessInformation call, and swallows any failure.
 */
using System.Runtime.InteropServices;

namespace RenbeNia.Helpers;

internal static class ProcessPerformance
{
    /// <summary>
    /// Information-class value passed to SetProcessInformation to select the power-throttling state
    /// struct below.
    /// </summary>
    private const int ProcessPowerThrottling = 4;

    private const uint PROCESS_POWER_THROTTLING_CURRENT_VERSION = 1u;

    // The execution-speed (CPU frequency) throttling policy bit.
    private const uint PROCESS_POWER_THROTTLING_EXECUTION_SPEED = 0x1u;

    [StructLayout(LayoutKind.Sequential)]
    private struct PROCESS_POWER_THROTTLING_STATE
    {
        public uint Version;
        public uint ControlMask;
        public uint StateMask;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetProcessInformation(
        IntPtr hProcess,
        int processInformationClass,
        ref PROCESS_POWER_THROTTLING_STATE processInformation,
        uint processInformationSize);

    [DllImport("kernel32.dll")]
    private static extern IntPtr GetCurrentProcess();

    /// <summary>
    /// Opts the current process out of execution-speed power throttling.
    /// Silent no-op where the call is unsupported or fails.
    /// </summary>
    public static void DisableBackgroundThrottling()
    {
        try
        {
            // The execution-speed bit is set in ControlMask and cleared in StateMask, which tells
            // Windows this policy is explicitly managed and switched off, so the process keeps
            // full CPU speed.
            var state = new PROCESS_POWER_THROTTLING_STATE
            {
                Version = PROCESS_POWER_THROTTLING_CURRENT_VERSION,
                ControlMask = PROCESS_POWER_THROTTLING_EXECUTION_SPEED,
                StateMask = 0,
            };
            // The returned bool is ignored, so a rejected call fails silently, and the catch
            // absorbs exceptions such as a missing kernel32 entry point on Windows versions
            // without this call.
            SetProcessInformation(
                GetCurrentProcess(),
                ProcessPowerThrottling,
                ref state,
                (uint)Marshal.SizeOf<PROCESS_POWER_THROTTLING_STATE>());
        }
        catch
        {
        }
    }
}
