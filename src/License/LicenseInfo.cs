using System;

namespace OBDAFEN.License
{
    /// <summary>
    /// The licence record kept in uce.license: this machine's code, the trial's first day and the
    /// activation, if any.
    /// </summary>
    public class LicenseInfo
    {
        public const int TrialDays = 30;

        public string MachineCode;
        public DateTime StartDate;
        public bool Activated;
        public string Key;

        public int DaysLeft => TrialDays - (DateTime.Today - StartDate.Date).Days;
    }
}
