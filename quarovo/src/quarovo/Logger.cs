/*
 * Writes timestamped lines to a log file under the local application data folder through one
 * lazily created instance. Every write holds an in-process mutex, and the first of every hundred
 * calls checks the file size. Once the file reaches 100,000,000 bytes it is moved to a temporary
 * name and a background thread compresses it into a zip beside the log, after which the next write
 * starts a new file. If the constructor fails before the path is set, all logging silently does
 * nothing. The constructor also builds a display version of the path through the shell, which
 * ErrorMessageBox shows next to the real one.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Diagnostics;
using System.Windows;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.Threading;

namespace quarovo
{
    /// <summary>
    /// Singleton logger.
    /// </summary>
    public class Logger
    {
        public enum Level
        {
            ERR,
            INFO,
            DEBUG
        };

        /// <summary>
        /// Singleton instance.
        /// </summary>
        private static Logger LoggerInstance;

        /// <summary>
        /// Fullpath of logfile.
        /// </summary>
        string Logfile;
        /// <summary>
        /// Fullpath using localized folder name.
        /// </summary>
        string LogfileLoc;
        /// <summary>
        /// Thread running compressing log file.
        /// </summary>
        Thread zipthread;

        /// <summary>
        /// Logfile will be created as {SpecialFolder.LocalApplicationData}\Pelnenix\Logs\cc2.log
        /// </summary>
        const string fileName = "cc2.log";
        /// <summary>
        /// Logfile which will be created by filerotation.
        /// </summary>
        const string tmpFileName = "4273dc3a-06ef-4b8b-94a6-20c535bf1a5d";
        /// <summary>
        /// Threshold of already opened logfile.
        /// </summary>
        const int filesizeMax = 100000000; // 100MB
        /// <summary>
        /// How many times to call TryRotate before check filesize.
        /// </summary>
        const int hitcountMax = 100;
        /// <summary>
        /// Counts Log calls from 1 to hitcountMax; TryRotate checks the size only when it is 1.
        /// </summary>
        int hitcount;

        /// <summary>
        /// Use to move before compressing.
        /// </summary>
        string Tmpfile;

        /// <summary>
        /// Shell call used once in the constructor to get the display name of a path component.
        /// </summary>
        [DllImport("shell32", EntryPoint = "SHGetFileInfoW", CharSet = CharSet.Unicode)]
        static extern int SHGetFileInfo(string pszPath, uint dwFileAttributes, out SHFILEINFO psfi, uint cbFileInfo, uint flags);

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        struct SHFILEINFO
        {
            public IntPtr hIcon;
            public int iIcon;
            public uint dwAttributes;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MAX_PATH)]
            public string szDisplayName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MAX_TYPE)]
            public string szTypeName;
        };
        /// <summary>
        /// Buffer sizes of the SHFILEINFO strings and the flags that ask for a display name.
        /// </summary>
        const int MAX_PATH = 260;
        const int MAX_TYPE = 80;
        const uint FILE_ATTRIBUTE_NORMAL = 0x80;
        const uint SHGFI_DISPLAYNAME = 0x200;

        /// <summary>
        /// Get singleton instance.
        /// </summary>
        public static Logger GetInstance()
        {
            // Created on first use and kept in the static field for the process lifetime.
            if (LoggerInstance == null)
            {
                LoggerInstance = new Logger();
            }
            return LoggerInstance;
        }

        /// <summary>
        /// mutex
        /// </summary>
        System.Threading.Mutex mtx = new System.Threading.Mutex();

        /// <summary>
        /// Constructor
        /// </summary>
        private Logger()
        {
            try
            {
                // Create folder
                var Dir = new System.Text.StringBuilder();
                // The directory is created if needed; a failure here leaves Logfile null and turns
                // Log into a no-op.
                Dir.Append(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
                Dir.Append(@"\Pelnenix\Logs");
                Directory.CreateDirectory(Dir.ToString());
                Dir.Append(@"\");
                Logfile = Dir + fileName;
                Tmpfile = Dir + tmpFileName;

                // Splits e.g. C:\Users\...\cc2.log into components; the first two form a folder
                // whose shell display name, possibly localized, replaces the second component in
                // LogfileLoc.
                var tokens = Logfile.Split('\\');
                if (tokens.Length >= 2)
                {
                    Dir.Remove(0, Dir.Length);
                    Dir.AppendFormat(@"{0}\{1}", tokens[0], tokens[1]);
                    SHFILEINFO info;
                    // Nonzero means success; on failure LogfileLoc stays null and ErrorMessageBox
                    // falls back to the plain text.
                    if (SHGetFileInfo(Dir.ToString(), FILE_ATTRIBUTE_NORMAL, out info, (uint)Marshal.SizeOf(typeof(SHFILEINFO)), SHGFI_DISPLAYNAME) != 0)
                    {
                        if (info.szDisplayName != null)
                        {
                            Dir.Remove(0, Dir.Length);
                            Dir.AppendFormat(@"{0}\{1}", tokens[0], info.szDisplayName);
                            for (int i = 2; i < tokens.Length; i++)
                            {
                                Dir.AppendFormat(@"\{0}", tokens[i]);
                            }

                            LogfileLoc = Dir.ToString();
                        }
                    }
                }
            }
            catch
            {
            }
        }

        ~Logger()
        {
            // Waits for a running compression, which may still log through the mutex, before the
            // mutex is disposed.
            if (zipthread != null)
            {
                zipthread.Join();
            }

            mtx.Dispose();
        }

        /// <summary>
        /// Wrapper of Log.
        /// </summary>
        public void Err(System.String message)
        {
            Log(Level.ERR, message);
        }

        /// <summary>
        /// Wrapper of Log.
        /// </summary>
        public void Info(System.String message)
        {
            Log(Level.INFO, message);
        }

        /// <summary>
        /// Wrapper of Log.
        /// </summary>
        public void Debug(System.String message)
        {
            Log(Level.DEBUG, message);
        }

        /// <summary>
        /// Record a log.
        /// </summary>
        public void Log(Level level, System.String message)
        {
            var now = System.DateTime.Now;

            // Null when the constructor failed before the path was set; every message is then
            // dropped.
            if (Logfile == null)
            {
                return;
            }

            // Runs before the write and outside the mutex; it takes the mutex itself.
            TryRotate();

            string logprefix, header;
            switch (level)
            {
                case Level.ERR:
                    logprefix = "ERR";
                    break;
                case Level.INFO:
                    logprefix = "INF";
                    break;
                case Level.DEBUG:
                    logprefix = "DBG";
                    break;
                default:
                    logprefix = "   ";
                    break;
            }
            // Zero-padded local date and time with milliseconds, then the three-letter tag and the
            // message; no newline is added, so callers end messages with "\n".
            header = String.Format(@"[{0}-{1}-{2} {3}:{4}:{5}.{6}] {7} {8}",
                now.Year.ToString("D4"), now.Month.ToString("D2"), now.Day.ToString("D2"), now.Hour.ToString("D2"), now.Minute.ToString("D2"), now.Second.ToString("D2"), now.Millisecond.ToString("D3"),
                logprefix, message);

            // Serializes writes from app threads and the compression thread within this process.
            mtx.WaitOne();
            try
            {
                File.AppendAllText(Logfile, header);
            }
            finally
            {
                mtx.ReleaseMutex();
            }
        }

        /// <summary>
        /// Show error message.
        /// </summary>
        public void ErrorMessageBox()
        {
            string message = null;
            string caption = PELNENIX.DGT.Control.ResourceStrings.Dict["Message_Title"];
            string text = PELNENIX.DGT.Control.ResourceStrings.Dict["Message_Text"];
            string textLoc = PELNENIX.DGT.Control.ResourceStrings.Dict["Message_TextLoc"];
            Window parent = Application.Current.MainWindow;

            // Prefers the text with both the real and the display path ({0} and {1}), then the
            // text with the real path only.
            if (Logfile != null && LogfileLoc != null && textLoc != null)
            {
                message = string.Format(textLoc, Logfile, LogfileLoc);
            }
            else if (Logfile != null && text != null)
            {
                message = String.Format(text, Logfile);
            }

            // Nothing is shown without a caption, a message or a main window.
            if (caption == null || message == null || parent == null)
            {
                return;
            }

            MessageBoxEx.Show(message, caption, MessageBoxButton.OK, MessageBoxImage.Error);
        }

        public void StackTrace(string message)
        {
            if (Logfile == null)
            {
                return;
            }

            // Captures the stack at this call and logs it after the message as an error.
            StackTrace stackTrace = new StackTrace();
            Err(message + stackTrace.ToString());
        }

        /// <summary>
        /// Rotate the log.
        /// </summary>
        private void TryRotate()
        {
            // hitcount cycles 1..100: the first call and every 100th after it (1, 101, 201, ...)
            // check the size, the others return.
            if (hitcount >= hitcountMax)
            {
                hitcount = 0;
            }
            hitcount += 1;
            if (hitcount != 1)
            {
                return;
            }

            long filesize = 0;
            try
            {
                mtx.WaitOne();
                FileInfo fileInfo = new FileInfo(Logfile);
                // A missing file throws here; the error is logged through Err, which re-enters Log
                // and TryRotate, but hitcount is 2 by then so no further size check runs.
                filesize = fileInfo.Length;
                mtx.ReleaseMutex();
            }
            catch (Exception exception)
            {
                mtx.ReleaseMutex();
                Err("Cannot get size of log file: " + exception.GetType().ToString() + " - " + exception.Message + "\n");
            }

            // Below 100,000,000 bytes nothing happens.
            if (filesize < filesizeMax)
            {
                return;
            }

            try
            {
                // The log moves to the temporary name, so the next AppendAllText creates a fresh
                // log; a move failure, e.g. when the temporary file still exists, is logged and
                // the log keeps growing until a later check.
                File.Move(Logfile, Tmpfile);
                // Waits for the previous compression so only one thread at a time works on the
                // temporary file.
                if (zipthread != null)
                {
                    zipthread.Join();
                }
                zipthread = new Thread(ZipProc);
                zipthread.Start(this);
            }
            catch (Exception exception)
            {
                Err("Cannot start thread for compressing log file: " + exception.GetType().ToString() + " - " + exception.Message + "\n");
            }
        }

        private static void ZipProc(object obj)
        {
            Logger logger = (Logger)obj;

            try
            {
                // A single archive named after the log plus .0.zip; File.Delete ignores a missing
                // file, so each rotation replaces the previous archive.
                string zipfile = logger.Logfile + ".0.zip";
                File.Delete(zipfile);
                using (ZipArchive archive = new ZipArchive(new FileStream(zipfile, FileMode.Create), ZipArchiveMode.Update))
                using (StreamWriter sw = new StreamWriter(archive.CreateEntry(fileName).Open()))
                using (StreamReader sr = new StreamReader(logger.Tmpfile))
                {
                    int count;
                    // Copies the temporary file into one entry named cc2.log in chunks of 64K
                    // characters.
                    char[] buf = new char[1024 * 64];
                    do
                    {
                        count = sr.Read(buf, 0, buf.Length);
                        if (count > 0)
                        {
                            sw.Write(buf, 0, count);
                        }
                    } while(count > 0);
                    sw.Close();
                    sr.Close();
                    archive.Dispose();
                }
            }
            catch (Exception exception)
            {
                logger.Err("Compressing log file failed: " + exception.GetType().ToString() + " - " + exception.Message + "\n");
            }

            try
            {
                // The temporary file is deleted whether or not compression worked, so the next
                // rotation's move into that name can succeed.
                File.Delete(logger.Tmpfile);
            }
            catch (Exception exception)
            {
                logger.Err("Deleting of temporary log file failed: " + exception.GetType().ToString() + " - " + exception.Message + "\n");
            }
        }
    };
}
