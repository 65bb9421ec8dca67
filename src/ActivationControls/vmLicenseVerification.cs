using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Serialization;
using OBDAFEN.License;

namespace OBDAFEN.ActivationControls
{
    /// <summary>
    /// Reads and writes the licence file beside the assembly and checks it against this machine.
    /// </summary>
    public static class vmLicenseVerification
    {
        static string filePath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "uce.license");
        static readonly XmlSerializer serializer = new XmlSerializer(typeof(LicenseInfo));

        public static string MachineCode
        {
            get
            {
                using (SHA256 sha = SHA256.Create())
                {
                    byte[] h = sha.ComputeHash(Encoding.UTF8.GetBytes(Environment.MachineName + "|" + Environment.ProcessorCount + "|" + Environment.OSVersion));
                    return string.Concat(h.Take(8).Select(b => b.ToString("X2")));
                }
            }
        }

        /// <summary>
        /// The record in the licence file, or null when it is missing or cannot be read.
        /// </summary>
        public static LicenseInfo License
        {
            get
            {
                try
                {
                    using (FileStream f = File.OpenRead(filePath))
                        return (LicenseInfo)serializer.Deserialize(f);
                }
                catch (Exception)
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Starts a trial today for this machine in the given licence file.
        /// </summary>
        public static void ResetLicenseDate(string path)
        {
            filePath = path;
            Write(new LicenseInfo { MachineCode = MachineCode, StartDate = DateTime.Today });
        }

        /// <summary>
        /// 2 for an activation that the licence server confirms, 1 with the days left while the
        /// trial runs, -1 otherwise.
        /// </summary>
        public static int Check(ref int days)
        {
            LicenseInfo l = License;
            if (l == null || l.MachineCode != MachineCode)
                return -1;
            if (l.Activated && StandIns.LicenseServer.Activate(l.MachineCode, l.Key))
                return 2;
            days = l.DaysLeft;
            return days > 0 && days <= LicenseInfo.TrialDays ? 1 : -1;
        }

        /// <summary>
        /// Asks the licence server to activate this machine with the key; records it when granted.
        /// </summary>
        public static bool Activate(string key)
        {
            LicenseInfo l = License;
            if (l == null || !StandIns.LicenseServer.Activate(MachineCode, key))
                return false;
            l.Activated = true;
            l.Key = key;
            Write(l);
            return true;
        }

        static void Write(LicenseInfo l)
        {
            using (FileStream f = File.Create(filePath))
                serializer.Serialize(f, l);
        }
    }
}
