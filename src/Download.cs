using System;

namespace Gecko
{
    /// <summary>
    ///  One tracked download: the target file, when it times out, and Gecko's launcher for it
    /// </summary>
    public class Download
    {
        public string FileName { get; set; }

        public DateTime EndTime { get; set; }

        public nsIHelperAppLauncher Launcher { get; set; }
    }
}
