/*
 * Defines a generic event callback whose sender is always a vmS7Client.
 */
using System;

namespace OBDAFEN.SiemensPlc
{
    /// <summary>
    /// TEventArgs must derive from EventArgs.
    /// </summary>
    public delegate void vmS7PlcEventHandler<TEventArgs>(vmS7Client sender, TEventArgs e) where TEventArgs : EventArgs;
}
