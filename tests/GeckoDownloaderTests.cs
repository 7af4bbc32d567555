/*
 * Tests the single shared downloader through its public calls. A source that ends is saved and
 * reported finished. A source that never ends is timed out and its partial file removed. Bad
 * requests are refused without a started event. The finish and timeout checks pump this thread's
 * messages, because the downloader's timer only ticks while they are processed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Gecko.Tests
{
    // One class, since the downloader is one instance: its tests run one at a time.
    public class GeckoDownloaderTests
    {
        /// <summary>
        /// Every test gets the same instance, so handlers and the pending count carry over from one
        /// test to the next.
        /// </summary>
        private readonly GeckoDownloader _downloader = GeckoDownloader.Instance;

        private static Download NewDownload(Stream source, int secondsLeft)
        {
            // A fresh GUID name in the temp folder keeps tests from sharing or overwriting each
            // other's files.
            string fileName = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".bin");
            return new Download { FileName = fileName, EndTime = DateTime.Now.AddSeconds(secondsLeft), Launcher = new StreamHelperAppLauncher(source) };
        }

        // Pumps this thread's messages, so the timer ticks, until done or 10 s have passed.
        private void PumpUntilNonePending(Func<bool> done)
        {
            var watch = Stopwatch.StartNew();
            // Both the test's condition and an empty pending count are needed, so a finish seen
            // while 1 download is still pending keeps the pump going.
            while (!(done() && _downloader.GetDownloadNum == 0) && watch.Elapsed.TotalSeconds < 10)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
            Assert.True(done());
            Assert.Equal(0, _downloader.GetDownloadNum);
        }

        private static void Throw(object sender, GeckoDownloaderEventArgs e) => throw new InvalidOperationException("handler failed");

        [Fact]
        public void DownloadOfEndingSourceIsSavedAndReportedFinishedThoughHandlersThrow()
        {
            byte[] bytes = Encoding.ASCII.GetBytes("downloaded bytes");
            Download download = NewDownload(new MemoryStream(bytes), 30), started = null, finished = null;
            _downloader.DownloadStarted += (s, e) => started = e.Download;
            _downloader.DownloadFinished += (s, e) => finished = e.Download;
            // Throw is added after the recording handlers, so started and finished are set even if
            // a throw stops later handlers. The test then expects DownloadFile to succeed anyway.
            _downloader.DownloadStarted += Throw;
            _downloader.DownloadFinished += Throw;
            string msg = null;

            Assert.True(_downloader.DownloadFile(download, ref msg));
            // DownloadStarted is raised within DownloadFile itself, before it returns.
            Assert.Same(download, started);
            Assert.Equal(1, _downloader.GetDownloadNum);
            PumpUntilNonePending(() => finished != null);
            Assert.Same(download, finished);
            Assert.Equal(bytes, File.ReadAllBytes(download.FileName));
            Assert.False(File.Exists(download.FileName + ".part"));
            _downloader.DownloadStarted -= Throw;
            _downloader.DownloadFinished -= Throw;
        }

        [Fact]
        public void DownloadPastEndTimeIsReportedTimedOutAndPartDeletedThoughHandlerThrows()
        {
            using (var pipe = new AnonymousPipeServerStream(PipeDirection.Out))
            {
                // EndTime is one second in the past, so the first timer tick times it out; the
                // pipe's writer never writes, so the copy blocks in Read until then.
                Download download = NewDownload(new AnonymousPipeClientStream(PipeDirection.In, pipe.ClientSafePipeHandle), -1), timedOut = null;
                _downloader.DownloadTimeOut += (s, e) => timedOut = e.Download;
                _downloader.DownloadTimeOut += Throw;
                string msg = null;

                Assert.True(_downloader.DownloadFile(download, ref msg));
                // The part file already exists here because SaveToDisk creates it before the copy
                // thread starts.
                Assert.True(File.Exists(download.FileName + ".part"));
                PumpUntilNonePending(() => timedOut != null);
                Assert.Same(download, timedOut);
                Assert.False(File.Exists(download.FileName + ".part"));
                _downloader.DownloadTimeOut -= Throw;
            }
        }

        [Fact]
        public void DownloadFileRefusesRelativePathMissingFolderAndMissingLauncher()
        {
            Download relative = NewDownload(new MemoryStream(), 30), noFolder = NewDownload(new MemoryStream(), 30), noLauncher = NewDownload(null, 30);
            relative.FileName = "relative.bin";
            // The GUID folder under the temp path does not exist, so the target's folder is
            // missing.
            noFolder.FileName = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString(), "a.bin");
            noLauncher.Launcher = null;
            string msg = null;
            bool started = false;
            _downloader.DownloadStarted += (s, e) => started = true;

            Assert.False(_downloader.DownloadFile(relative, ref msg));
            Assert.False(string.IsNullOrEmpty(msg));
            msg = null;
            Assert.False(_downloader.DownloadFile(noFolder, ref msg));
            Assert.False(string.IsNullOrEmpty(msg));
            msg = null;
            Assert.False(_downloader.DownloadFile(noLauncher, ref msg));
            // A missing launcher is refused with msg left null, unlike the two path refusals.
            Assert.Null(msg);
            // No refusal raised DownloadStarted or was counted as pending.
            Assert.False(started);
            Assert.Equal(0, _downloader.GetDownloadNum);
        }
    }
}
