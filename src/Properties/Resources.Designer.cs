namespace OBDAFEN.SiemensPlc.Properties
{
    /// <summary>
    /// Strongly typed access to Properties/Resources.resx.
    /// </summary>
    internal static class Resources
    {
        static System.Resources.ResourceManager resourceMan;

        internal static System.Resources.ResourceManager ResourceManager =>
            resourceMan ?? (resourceMan = new System.Resources.ResourceManager("OBDAFEN.SiemensPlc.Properties.Resources", typeof(Resources).Assembly));

        internal static string btn_Disconnect => ResourceManager.GetString("btn_Disconnect");
        internal static string btn_ConnectNew => ResourceManager.GetString("btn_ConnectNew");
        internal static string connect_pending => ResourceManager.GetString("connect_pending");
        internal static string ready_NotConnected => ResourceManager.GetString("ready_NotConnected");
    }
}
