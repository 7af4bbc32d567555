/*
 * Copies each source named on the command line into the target folder through the shared
 * downloader, prints each event, and runs a Windows Forms message loop while accepted downloads
 * are still pending. Accepted downloads go into one shared list, and both the finished and the
 * timeout handlers report and remove theirs. The handler that empties the list ends the loop.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using Gecko;

namespace Example
{
    // Plays the calling program: downloads each FILE ("-" for standard input) into FOLDER.
    internal static class Program
    {
        /// <summary>
        /// Holds accepted downloads that have not yet been reported; only Main adds to it and only
        /// Done removes from it.
        /// </summary>
        private static readonly List<Download> _accepted = new List<Download>();

        private static void Done(string what, GeckoDownloaderEventArgs e)
        {
            Console.WriteLine(what + " " + e.Download.FileName);
            // Remove returns false for a download that is not in the list, so a second report of
            // the same download cannot exit the loop early.
            if (_accepted.Remove(e.Download) && _accepted.Count == 0)
            {
                Application.Exit();
            }
        }

        private static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: Example.exe FOLDER FILE...");
                return 2;
            }
            GeckoDownloader downloader = GeckoDownloader.Instance;
            downloader.DownloadStarted += (s, e) => Console.WriteLine("started " + e.Download.FileName);
            downloader.DownloadFinished += (s, e) => Done("finished", e);
            downloader.DownloadTimeOut += (s, e) => Done("timeout", e);

            // args[0] is the folder, so the sources start at index 1.
            for (int i = 1; i < args.Length; i++)
            {
                bool stdin = args[i] == "-";
                var download = new Download
                {
                    FileName = Path.Combine(args[0], stdin ? "stdin" : Path.GetFileName(args[i])),
                    EndTime = DateTime.Now.AddSeconds(5),
                    Launcher = new StreamHelperAppLauncher(stdin ? Console.OpenStandardInput() : File.OpenRead(args[i]))
                };
                string msg = null;
                if (downloader.DownloadFile(download, ref msg))
                {
                    _accepted.Add(download);
                }
                else
                {
                    Console.WriteLine("refused " + args[i] + ": " + msg);
                }
            }
            Console.WriteLine("pending " + downloader.GetDownloadNum);
            // With nothing accepted, no handler could ever call Application.Exit, so Run is
            // skipped rather than waiting forever.
            if (_accepted.Count > 0)
            {
                Application.Run();
            }
            return 0;
        }
    }
}
