// Stand-ins for two outside devices and services of the licence check: the USB dongle (never
// present here) and the licence server (it always refuses an activation).
namespace StandIns
{
    public static class UsbDongle
    {
        public static bool IsPresent => false;

        public static void Close() { }
    }

    public static class LicenseServer
    {
        public static bool Activate(string machineCode, string key) => false;
    }
}
