using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using OBDAFEN.SiemensPlc;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace System.Runtime.CompilerServices
{
    // net48 lacks the attribute; the compiler only needs its name.
    [AttributeUsage(AttributeTargets.Method)]
    sealed class ModuleInitializerAttribute : Attribute { }
}

static class H
{
    // A control made on a test's pool thread would otherwise put a Windows Forms context in place of
    // xunit's, and xunit's next continuation, posted to a thread that never pumps again, hangs the run.
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void KeepXunitContext() => WindowsFormsSynchronizationContext.AutoInstall = false;

    const BindingFlags Any = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance;

    public static T F<T>(object o, string field) => (T)o.GetType().GetField(field, Any).GetValue(o);

    public static object Call(object o, string method, params object[] args) => o.GetType().GetMethod(method, Any).Invoke(o, args);

    // Runs the message loop until the condition holds or the time is up.
    public static bool Pump(Func<bool> done, int ms = 3000)
    {
        Stopwatch w = Stopwatch.StartNew();
        while (!done() && w.ElapsedMilliseconds < ms) { Application.DoEvents(); Thread.Sleep(10); }
        Application.DoEvents();
        return done();
    }

    // A shown form hosting one control, as a host program places it; the caller disposes the form.
    public static vmS7Client Host(Action<vmS7Client> before = null)
    {
        vmS7Client c = new vmS7Client { Name = "vmS7ClientTest", Dock = DockStyle.Fill };
        before?.Invoke(c);
        Form f = new Form();
        f.Controls.Add(c);
        f.Show();
        Pump(() => false, 200);
        return c;
    }

    public static void Close(vmS7Client c) => c.FindForm().Dispose();

    static PlcSim.PlcServer sim;

    // The PLC stand-in on 127.0.0.1:102 with DB1 (64 bytes) and DB2 (16 bytes).
    public static PlcSim.PlcServer Sim
    {
        get
        {
            if (sim == null)
            {
                sim = new PlcSim.PlcServer(IPAddress.Loopback, new Dictionary<int, int> { { 1, 64 }, { 2, 16 } });
                sim.Start();
            }
            return sim;
        }
    }
}
