// Stand-in for Geckofx-Core and the Gecko engine, which can't be had here: only the members that
// GeckoDownloader calls, with a launcher that does the engine's part of a download on a local stream.
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace Gecko
{
    public static class Xpcom
    {
        public static T CreateInstance<T>(string contractID)
        {
            if (contractID == "@mozilla.org/file/local;1")
            {
                return (T)(object)new LocalFile();
            }
            throw new COMException("No component is registered for " + contractID);
        }
    }

    public class nsAString : IDisposable
    {
        public nsAString(string value)
        {
            Value = value;
        }

        public string Value { get; }

        public void Dispose()
        {
        }
    }

    public interface nsIFile
    {
    }

    public interface nsILocalFile : nsIFile
    {
        void InitWithPath(nsAString filePath);
    }

    public interface nsIHelperAppLauncher
    {
        void Cancel(int aReason);

        void SaveToDisk(nsIFile aNewFileLocation, bool aRememberThisPreference);
    }

    internal class LocalFile : nsILocalFile
    {
        internal string Path { get; private set; }

        public void InitWithPath(nsAString filePath)
        {
            // Gecko takes only absolute paths.
            if (string.IsNullOrEmpty(filePath.Value) || !System.IO.Path.IsPathRooted(filePath.Value))
            {
                throw new COMException("Not an absolute path: \"" + filePath.Value + "\"");
            }
            Path = filePath.Value;
        }
    }

    /// <summary>
    ///  Saves a source stream to "file.part" on a background thread, renamed to the file when the stream ends
    /// </summary>
    public class StreamHelperAppLauncher : nsIHelperAppLauncher
    {
        private readonly Stream _source;

        private volatile bool _cancelled;

        public StreamHelperAppLauncher(Stream source)
        {
            _source = source;
        }

        public void SaveToDisk(nsIFile aNewFileLocation, bool aRememberThisPreference)
        {
            string fileName = ((LocalFile)aNewFileLocation).Path;
            FileStream part = File.Create(fileName + ".part");
            new Thread(() => Copy(part, fileName)) { IsBackground = true }.Start();
        }

        private void Copy(FileStream part, string fileName)
        {
            var buffer = new byte[81920];
            int read;
            using (part)
            {
                while (!_cancelled && (read = _source.Read(buffer, 0, buffer.Length)) > 0)
                {
                    part.Write(buffer, 0, read);
                }
            }
            if (!_cancelled)
            {
                // Saving over a file replaces it.
                File.Delete(fileName);
                File.Move(fileName + ".part", fileName);
            }
        }

        public void Cancel(int aReason)
        {
            _cancelled = true;
        }
    }
}
