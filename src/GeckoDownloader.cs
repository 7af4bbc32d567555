/*
 * Tracks Gecko downloads through one shared instance, polling on a WinForms timer until each item
 * either appears on disk or passes its end time. DownloadFile asks the item's launcher to save to
 * the target file, records the item and starts the timer. Each tick then raises DownloadFinished
 * or DownloadTimeOut for settled items, deletes any leftover ".part" file and drops them from the
 * pending list. The instance itself is the lock guarding that list, and the timer stops once the
 * list is empty until the next DownloadFile call restarts it.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace Gecko
{
    /// <summary>
    ///  文件下载管理，因FileName是唯一键，所以下载不能设置相同的名称，否则文件可能会损坏
    /// </summary>
    public class GeckoDownloader
    {
        /// <summary>
        /// A Forms timer raises Tick through the message loop of the thread that created it, so
        /// polling runs there rather than on a pool thread.
        /// </summary>
        private readonly System.Windows.Forms.Timer _timer;

        private static readonly Lazy<GeckoDownloader> lazy = new Lazy<GeckoDownloader>(() => new GeckoDownloader());

        private readonly List<Download> lstDownLoad = new List<Download>(); // lstDownLoad的操作必须进行同步

        /// <summary>
        /// Holds items settled during one tick so they are removed after the loop, because removing
        /// from lstDownLoad inside its foreach would throw.
        /// </summary>
        private readonly List<Download> downComplete = new List<Download>();

        private GeckoDownloader()
        {
            _timer = new System.Windows.Forms.Timer();
            // Polls every 2000 ms, but stays disabled until the first download is registered.
            _timer.Interval = 2000;
            _timer.Enabled = false;
            _timer.Tick += _timer_Tick;
        }

        public int GetDownloadNum
        {
            get
            {
                lock (this)
                {
                    return lstDownLoad.Count;
                }
            }
        }

        private void _timer_Tick(object sender, EventArgs e)
        {
            lock (this)
            {
                try
                {
                    DateTime currentTime = DateTime.Now;

                    foreach (Download item in lstDownLoad)
                    {
                        // Timeout is checked first, so an item whose file exists but whose EndTime
                        // has passed is reported as timed out, not finished.
                        if (currentTime > item.EndTime) // 检查下载是否超时
                        {
                            DownTimeOut(item);  // 下载超时
                            continue;
                        }

                        if (System.IO.File.Exists(item.FileName)) // 检查文件是否已经下载成功
                        {
                            // cancelLauncher is false here, so the launcher is not cancelled when a
                            // download completes.
                            DownComplete(item, false); // 下载完成
                            continue;
                        }
                    }

                    // For example, with three pending items, one expired and one on disk, both
                    // land in downComplete and are removed here, and one remains, so the timer
                    // keeps running.
                    foreach (Download down in downComplete) // 清空已经下载完成或者超时的下载
                    {
                        lstDownLoad.Remove(down);
                    }
                    downComplete.Clear();

                    if (lstDownLoad.Count == 0)
                    {
                        // The next accepted DownloadFile call starts the timer again.
                        _timer.Stop();
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        private void DownTimeOut(Download download) // 下载超时处理
        {
            downComplete.Add(download);
            OnDownloadTimeOut(new GeckoDownloaderEventArgs(download));
            if (download.Launcher != null)
            {
                download.Launcher.Cancel(-1);
            }

            // The partly written data is expected at FileName plus ".part"; a failed delete is
            // ignored so the tick goes on.
            string fileName = download.FileName + ".part";

            if (System.IO.File.Exists(fileName))
            {
                try
                {
                    System.IO.File.Delete(fileName);
                }
                catch (Exception)
                {

                }
            }
        }

        private void DownComplete(Download download, bool cancelLauncher) // 下载完成处理
        {
            downComplete.Add(download);
            OnDownloadFinished(new GeckoDownloaderEventArgs(download));
            if (cancelLauncher && (download.Launcher != null))
            {
                download.Launcher.Cancel(-1);
            }

            // Same cleanup as for a timeout, so a finished download leaves no ".part" file behind
            // when it can be deleted.
            string fileName = download.FileName + ".part";

            if (System.IO.File.Exists(fileName))
            {
                try
                {
                    System.IO.File.Delete(fileName);
                }
                catch (Exception)
                {

                }
            }
        }

        public static GeckoDownloader Instance
        {
            get
            {
                return lazy.Value;
            }
        }

        public event GeckoDownloaderHandler DownloadFinished;

        public event GeckoDownloaderHandler DownloadStarted;

        public event GeckoDownloaderTimeoutHandler DownloadTimeOut;

        internal void OnDownloadStarted(GeckoDownloaderEventArgs e)
        {
            if (null != DownloadStarted)
            {
                try
                {
                    // Every event is raised with a null sender; the downloader is reachable
                    // through Instance.
                    DownloadStarted(null, e);
                }
                catch (Exception) // a handler's exception stops no download or tick
                {
                }
            }
        }

        private void OnDownloadFinished(GeckoDownloaderEventArgs e)
        {
            if (null != DownloadFinished)
            {
                try
                {
                    DownloadFinished(null, e);
                }
                catch (Exception)
                {
                }
            }
        }

        private void OnDownloadTimeOut(GeckoDownloaderEventArgs e)
        {
            if (null != DownloadTimeOut)
            {
                try
                {
                    DownloadTimeOut(null, e);
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Returns true only when the item has a launcher and SaveToDisk does not throw. With a
        /// null launcher it returns false and leaves msg unchanged; on an exception msg receives
        /// the exception's message.
        /// </summary>
        public bool DownloadFile(Download download, ref string msg)
        {
            lock (this)
            {
                try
                {
                    nsILocalFile file = Xpcom.CreateInstance<nsILocalFile>("@mozilla.org/file/local;1");
                    using (var path = new nsAString(download.FileName))
                    {
                        file.InitWithPath(path);
                    }

                    if (download.Launcher != null)
                    {
                        // Started before SaveToDisk; if that call throws, the item is never added,
                        // and if nothing else is pending the next tick stops the timer again.
                        if (!_timer.Enabled)
                        {
                            _timer.Start();
                        }

                        download.Launcher.SaveToDisk(file, false);
                        lstDownLoad.Add(download);
                        OnDownloadStarted(new GeckoDownloaderEventArgs(download));
                        
                        return true;
                    }
                }
                catch (System.Runtime.InteropServices.COMException ex)
                {
                    msg = ex.Message;
                }
                catch (Exception ex)
                {
                    msg = ex.Message;
                }

                return false;
            }
        }
    }
}
