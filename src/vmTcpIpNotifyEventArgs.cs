using System;

namespace OBDAFEN.SiemensPlc
{
    /// <summary>
    /// Event data of onLineStateChanged; it carries nothing beyond the event itself.
    /// </summary>
    public class vmTcpIpNotifyEventArgs : EventArgs
    {
    }
}
