/*
 * Wraps the Download that a downloader event refers to; both delegate types share this one
 * signature, sender plus these arguments.
 */
using System;

namespace Gecko
{
    public delegate void GeckoDownloaderHandler(object sender, GeckoDownloaderEventArgs e);

    public delegate void GeckoDownloaderTimeoutHandler(object sender, GeckoDownloaderEventArgs e);

    public class GeckoDownloaderEventArgs : EventArgs
    {
        public GeckoDownloaderEventArgs(Download download)
        {
            Download = download;
        }

        public Download Download { get; }
    }
}
