using OBRENEX.Helpers;

namespace OBRENEX.Models
{
    /// <summary>
    /// Hardware details through WMI (DeviceFingerprintHelper); empty where WMI is not there.
    /// </summary>
    public partial class PCSystemInfo
    {
        private static string GetProcessorInfo() => DeviceFingerprintHelper.GetProcessor();

        private static string GetRamInfo() => DeviceFingerprintHelper.GetRam();

        private static string GetDiskSerialInfo() => DeviceFingerprintHelper.GetDiskSerial();
    }
}
