/*
 * Writes tab-separated, timestamped log lines to one text file, filtered by a category bitmask,
 * and rotates that file by copying it to a tick-stamped name and starting a fresh one with a
 * header line. The constructors open the writer and then force a rotation. After that, every tenth
 * call to Log checks the file size and rotates when it is over the limit. All file access, in
 * every instance, is serialized on one static lock object. After Dispose, entries are dropped
 * without being written.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Threading;
using TService;

namespace RENBETIX.TService.BusinessLayer.Service
{
    public class TSLogger
    {
        /// <summary>
        /// Static, so every TSLogger in the process shares this one lock, even when the instances
        /// write to different files.
        /// </summary>
        private static object lockvar = "";

        /// <summary>
        /// Cycles 0 to 9 in Log; each time it wraps back to 0 the file size is checked.
        /// </summary>
        private int logCounter;
        private string logFileName;

        /// <summary>
        /// Replaced by LogTruncate on each rotation and set to null by Dispose.
        /// </summary>
        private StreamWriter srLog;
        private DateTime logTime;
        private bool disposed;

        //member konstante
        private const short COUNTLOGS_FORCHECKFILESIZE = 10; // how many logfile entrys should occurd between filesize checks;
        /// <summary>
        /// LogTruncate compares the file length against this value.
        /// </summary>
        private const int MAXLOGFILESIZE = 1000000;		// filesize in byte

        private TSLogCategories logFilterByCategory = TSLogCategories.DefaultAll;

        public TSLogger()
        {
            // Uses the process's current working directory, which is not necessarily the folder
            // the executable is in.
            this.logFileName = Path.Combine(System.Environment.CurrentDirectory, "TService.log");
            this.HelpConstructor();
        }

        public TSLogger(string logFile)
        {
            this.logFileName = logFile;
            this.HelpConstructor();
        }

        public TSLogger(string logFile, TSLogCategories categoryFilter)
        {
            this.logFileName = logFile;
            this.logFilterByCategory = categoryFilter;
            this.HelpConstructor();
        }

        /// <summary>
        /// Opening in append mode creates the file if it is missing, which LogTruncate needs before
        /// it reads the length. The forced rotation then saves any earlier content as a copy and
        /// starts a new file with a header.
        /// </summary>
        private void HelpConstructor()
        {
            lock (lockvar) { this.srLog = new StreamWriter(this.LogFileName, true); }
            this.LogTruncate(true);
        }

        public TSLogCategories LogFilterByCategory
        {
            get { return this.logFilterByCategory; }
            set { this.logFilterByCategory = value; }
        }

        public bool Disposed
        {
            get { return this.disposed; }
        }

        public string LogFileName
        {
            get { return this.logFileName; }
        }

        public void LogEvent(TSLogCategories logCategory, string logMessage, string logText)
        {
            LogEvent(logCategory, logMessage, logText, 0, null, null, 0);
        }

        /// <summary>
        /// Bits 0x00010000, 0x00020000, 0x00040000, 0x00100000 and 0x00200000 form one group, and
        /// the low 16 bits form another. The entry is written in three cases. First, category and
        /// filter share one of those high bits and the filter has no low bits. Second, the filter
        /// has none of Debug, Exception, Error, Message or Development set and shares a low bit
        /// with the category. Third, category and filter share both a high bit and a low bit.
        /// Example: filter 0x00010003 with category 0x00010001 passes the third case.
        /// </summary>
        public void LogEvent(TSLogCategories logCategory, string logMessage, string logText, int deviceID, string protocol, string result, long duration)
        {
            if (   (((int)logCategory & (int)this.logFilterByCategory & 0x00100000) > 0
                 || ((int)logCategory & (int)this.logFilterByCategory & 0x00010000) > 0
                 || ((int)logCategory & (int)this.logFilterByCategory & 0x00020000) > 0
                 || ((int)logCategory & (int)this.logFilterByCategory & 0x00040000) > 0
                 || ((int)logCategory & (int)this.logFilterByCategory & 0x00200000) > 0) && (0x0000FFFF & (int)this.logFilterByCategory) == 0
                    ||
               (   ((this.logFilterByCategory & TSLogCategories.Debug) == 0) && ((this.logFilterByCategory & TSLogCategories.Exception) == 0)
                 && ((this.logFilterByCategory & TSLogCategories.Error) == 0) && ((this.logFilterByCategory & TSLogCategories.Message) == 0)
                 && ((this.logFilterByCategory & TSLogCategories.Development) == 0) && (0x0000FFFF & (int)logCategory & (int)logFilterByCategory) > 0)
                    ||
               ((((int)logCategory & (int)this.logFilterByCategory & 0x00100000) > 0
                 || ((int)logCategory & (int)this.logFilterByCategory & 0x00010000) > 0
                 || ((int)logCategory & (int)this.logFilterByCategory & 0x00020000) > 0
                 || ((int)logCategory & (int)this.logFilterByCategory & 0x00040000) > 0
                 || ((int)logCategory & (int)this.logFilterByCategory & 0x00200000) > 0) && ((0x0000FFFF & (int)logCategory & (int)logFilterByCategory) > 0))
              )            
            {
                logTime = DateTime.Now;
                // Millisecond 7 becomes "007". The category is written as hex with at least four
                // digits.
                string entry = logTime.ToLongTimeString() + "."
                              + logTime.Millisecond.ToString().PadLeft(3, '0') + "\t"
                              + ((long)logCategory).ToString("x4") + "\t";
				entry += logMessage + ";\t";

                // Optional fields are left out when they hold their default value (0, null or
                // empty).
                if (deviceID != 0)
                {
                    entry += "DeviceID=" + deviceID.ToString() + ";\t";
                }
                if (protocol != null && !protocol.Equals(""))
                {
                    entry += "Protocol=" + protocol + ";\t";
                }

                if (result != null && !result.Equals(""))
                {
                    entry += "Result=" + result + ";\t";
                }
                if (duration != 0)
                {
                    entry += "Dauer=" + duration.ToString() + ";\t";
                }

                entry += logText + ";\t";

                entry += "Thread=" + this.treadInfo() + ";\t";

                // The process working set is appended only when both the category and the filter
                // carry 0x00200000.
                if (((int)logCategory & (int)this.logFilterByCategory & 0x00200000) > 0)
                {
                    entry += "Speicher=" + Environment.WorkingSet.ToString() + ";\t";
                }

                this.Log(entry);
            }
        }

        /// <summary>
        /// The disposed flag is checked again inside the lock because Dispose may run between the
        /// first check and taking the lock.
        /// </summary>
        protected void Log(string entry)
        {
            if (!disposed)
            {
                lock (lockvar)
                {
                    if (this.disposed)
                    {
                        return;
                    }
                    try
                    {
                        this.logCounter = (this.logCounter + 1) % 10;
                        if (this.logCounter == 0)
                        {
                            this.LogTruncate(false);
                        }

                        this.srLog.WriteLine(entry);
                        this.srLog.Flush();
                    }
                    catch (Exception e)
                    {
                        // The failed entry goes to the Windows event log under source "TService"
                        // and is not written again to the file. The forced rotation reopens the
                        // writer.
                        EventLog.WriteEntry("TService", e.ToString() + "\r\n" + entry);
                        this.LogTruncate(true);
                    }
                }
            }
        }

        /// <summary>
        /// Rotates when the file is longer than MAXLOGFILESIZE or when doTruncate is true.
        /// Otherwise it only takes the lock and returns.
        /// </summary>
        private void LogTruncate(bool doTruncate)
        {
            lock (lockvar)
            {
                FileInfo logfile = new FileInfo(this.LogFileName);
                if ((logfile.Length > RENBETIX.TService.BusinessLayer.Service.TSLogger.MAXLOGFILESIZE) || doTruncate)
                {
                    // neuen Dateinamen für die Kopie der alten Datei ermitteln
                    string strFirstNewLogFileName;
                    do
                    {
                        // The copy's name is the full path plus the first 11 digits of the current
                        // tick count plus ".log". If that name already exists, the loop keeps
                        // building it until the digits change.
                        strFirstNewLogFileName = logfile.FullName + DateTime.Now.Ticks.ToString().Substring(0, 11) + ".log";
                    } while (File.Exists(strFirstNewLogFileName));

                    try
                    {
                        if (this.srLog != null)
                        {
                            // The writer is closed before the copy and delete so this process no
                            // longer holds the file open.
                            this.srLog.Dispose();
                        }
                        this.srLog = null;
                    }
                    catch { }

                    logfile.CopyTo(strFirstNewLogFileName);
                    int tries = 10;

                    // After the delete, it waits up to ten times for one second while the file
                    // still exists, writing an event-log entry on each wait.
                    File.Delete(this.LogFileName);
                    while (File.Exists(this.LogFileName) && (tries > 0))
                    {
                        System.Threading.Thread.Sleep(1000);
                        tries--;
                        EventLog.WriteEntry("TService", this.LogFileName + " kann nicht gelöscht werden.");
                    }

                    try
                    {
                        // The catch makes a single second attempt. If that attempt also fails, its
                        // exception propagates to the caller.
                        this.srLog = new StreamWriter(this.LogFileName, true);
                    }
                    catch
                    {
                        this.srLog = new StreamWriter(this.LogFileName, true);
                    }
                    DateTime now = DateTime.Now;
                    // Header line holding the start time and the active filter in upper-case hex.
                    this.srLog.WriteLine("(#Logfile.Startzeit=" + now.ToShortDateString() + " " + now.ToLongTimeString() + ")   "
                                          + "(#Logfilter=0x" + ((long)this.logFilterByCategory).ToString("x4").ToUpper() + ")");
                    this.srLog.Flush();
                }
                logfile = null;
            }
        }

        /// <summary>
        /// Closes the writer and sets disposed. Any later Log call then returns without writing. A
        /// second Dispose call does no harm.
        /// </summary>
        public void Dispose()
        {
            lock (lockvar)
            {
                try
                {
                    if (this.srLog != null)
                    {
                        this.srLog.Close();
                    }
                }
                catch
                {
                }
                finally
                {
                    this.srLog = null;
                    this.disposed = true;
                }
            }
        }

        private string treadInfo()
        {
            // An unnamed thread gives empty parentheses, for example "12 ()".
            return Thread.CurrentThread.ManagedThreadId.ToString() + " (" + Thread.CurrentThread.Name + ")";
        }
    }
}
