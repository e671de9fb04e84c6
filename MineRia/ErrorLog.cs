/*
 * Provides static logging shared by the whole process. Every public Log overload funnels into
 * Log(ErrorLogType, string, bool), which filters by type, formats a tab-separated line and appends
 * it to a daily log file. It also keeps a bounded in-memory queue for display, passes entries to
 * MessageLogged subscribers in batches, and can email them. The lock on m_msgsList.SyncRoot guards
 * both the display queue and the shared StreamWriter, and the mail worker takes the same lock
 * before writing its own failures. Outgoing mail waits in m_smtpList and is drained by one
 * BackgroundWorker that merges consecutive messages for the same recipients; email starts only
 * after SetEmailOptions has created that worker with a filter other than eNone.
 */
using System;
using System.IO;
using System.Net.Mail;
using System.Windows.Forms;
using System.Threading;
using System.ComponentModel;
using System.Collections;
using System.Collections.Generic;
using System.Net;

namespace MineRia {
    /// <summary>
    /// Primary error logging class. All classes use this to create Error logs.
    /// Classes are all static, share a log file, email, and rolling message queue.
    /// Client list of messages to display custom messages to people in simple terms
    /// so they can send us correct database for issue resolution.
    /// </summary>
    public class ErrorLog {

        // Handler functions for appliction stores the messages, here, in the message list.
        // the application gets the messages to provide visual feedback to the software.
        // The consol programs use that to show errors for notification. it may also
        // show custom messages to people in simple terms so they can send us correct
        // database for issue resolution.
        static ArrayList m_msgsList = new ArrayList(); // rolling message list
        /// <summary>
        /// When true, makeLogFileName adds the process id to the file name, so several processes
        /// logging on the same day write separate files instead of sharing one.
        /// </summary>
        static bool m_bLogFileUsePID = true; // if true the log files have PID in the name
        static string m_strLogTimeFmt = "H:mm:ss"; // not sure why this is settable, it's a sortable format
        /// <summary>
        /// Stays open between calls and is reopened by createLogFile whenever the computed path
        /// changes, for example after midnight; every write is followed by Flush.
        /// </summary>
        static StreamWriter m_writer = null;  // handle a open file option for speedy entry
        /// <summary>
        /// createLogFile compares this path with the freshly computed one, ignoring case, to decide
        /// whether to switch files.
        /// </summary>
        static string m_logFile = string.Empty; // where all information is logged to

        // the filter is to set which message types are visible in the log file. the log file is a
        // dump of all messages, then you have to filer what you view later
        static ErrorLogType m_eFilter = ErrorLogType.eError | ErrorLogType.eWarning | ErrorLogType.eInfo | ErrorLogType.eException;

        // email block to support email log of errors to a specific email
        static SmtpClient m_smtp = null;
        static NetworkCredential m_smtpCredentials = null;  // log on credentials of the email using SMTP server that supports HTML
        static string m_strSMTPServer = string.Empty; // which server are we using to do the mailing
        static string m_strMailFrom = string.Empty; // who is from in the email that's generated
        static string m_strMailTo = string.Empty; // who is to in the email that's generated
        static string m_strMailSubject = string.Empty; // what to do with it - this goes in subject line. probably should be standardized products have a set, but caller needs it
        /// <summary>
        /// Wraps back to 1 after passing 1000. SendCompletedCallback writes a failure to the log
        /// only when the count is 1, which is the first failure and then one in every thousand.
        /// </summary>
        static int m_nEmailErrCount = 0; // maintain a log on the mail server that we aren't able to handle to control log size
        /// <summary>
        /// While it is eNone no type reaches email; Log tests it with a bitwise AND.
        /// </summary>
        static ErrorLogType m_eEmailFilter = ErrorLogType.eNone; // what should be in filter of email when the Log is called

        /// <summary>
        /// Null until SetEmailOptions gets a filter other than eNone; while it is null,
        /// sendEmailWithBackgroundWorker discards mail instead of queuing it.
        /// </summary>
        static BackgroundWorker m_bkwrMail = null; // Use a background worker to process mail if available... this means we don't need to do blocking calls into mail, it will just happen
        /// <summary>
        /// A first-in, first-out queue of MailMessage objects guarded by its SyncRoot. Log appends
        /// to it, and bkwkr_DoWork and SendCompletedCallback take from the front.
        /// </summary>
        static ArrayList m_smtpList = new ArrayList(); // put the guys in a SMTP list
        /// <summary>
        /// Cleared by SendCompletedCallback when it finds the queue empty.
        /// </summary>
        static bool m_bSmtpBusy = false; // are we busy?

        static bool m_bLogThreadInfo = false; // do we put thread info into every message?
        /// <summary>
        /// makeLogFileName fills this with the process id when LogFileUsePID is true and empties it
        /// otherwise; an empty value leaves the id out of the file name.
        /// </summary>
        static string m_strProcID = string.Empty; // if we can get this, will usually be PID but will be different when we connect to non - .net processes (debug,exe and service)

        /// <summary>
        /// Runs before any member is used, so every file path starts from this folder until
        /// LogFolder is set to something else.
        /// </summary>
        static ErrorLog() {
            LogFolder = Utilities.BaseCommonAppPath() + "\\logs\\";
        }

        /// <summary>
        /// makeLogFileName reads this on every call, so a change mid-run makes the next Log switch
        /// to a differently named file.
        /// </summary>
        public static bool LogFileUsePID {
            get { return m_bLogFileUsePID; }
            set { m_bLogFileUsePID = value; }
        }

        /// <summary>
        /// True only when the format is exactly the millisecond form; setting false restores the
        /// seconds-only format.
        /// </summary>
        public static bool LogTimeShowMilliseconds {
            get { return m_strLogTimeFmt.Equals("H:mm:ss.fff"); }
            set { m_strLogTimeFmt = value ? "H:mm:ss.fff" : "H:mm:ss"; }
        }

        /// <summary>
        /// Returns only the file name, not the folder. It is recomputed on every read, so it
        /// follows the date and LogFileUsePID.
        /// </summary>
        public static string CurrentLogFileName {
            get {
                return makeLogFileName();
            }
        }

        /// <summary>
        /// Builds the name from today's date as month-day-year, then an underscore and the process
        /// id when enabled, then ".log". With process id 4321 the name is the date followed by
        /// "_4321.log"; without the id it is the date and ".log". Callers combine it with
        /// LogFolder.
        /// </summary>
        private static string makeLogFileName() {
            if (m_bLogFileUsePID) {
                System.Diagnostics.Process p = System.Diagnostics.Process.GetCurrentProcess();
                if (m_strProcID != null) {
                    try {
                        // If reading the id throws, the previous value of m_strProcID is kept.
                        m_strProcID = p.Id.ToString();
                    }
                    catch { }
                }
            } else {
                m_strProcID = string.Empty;
            }

            // Uses the local calendar day, so the first log after midnight computes a new name and
            // createLogFile rolls over to a new file.
            string s = DateTime.Today.ToString("MM-dd-yyyy");
            if (m_strProcID.Length > 0) {
                s = s + "_" + m_strProcID;
            }
            s += ".log";
            return s;
        }

        /// <summary>
        /// Makes sure the folder exists and that m_writer targets the current file. On first use it
        /// opens the file in append mode; when the computed path differs from m_logFile, ignoring
        /// case, it flushes, closes and reopens; when they match it does nothing. Failures are
        /// swallowed with only a debug line, so callers still check m_writer for null.
        /// </summary>
        private static void createLogFile() {
            try {
                string dir = LogFolder;
                if (!Directory.Exists(dir)) {
                    Directory.CreateDirectory(dir);
                }
                string logFile = Path.Combine(dir, makeLogFileName());
                if (m_writer == null) {
                    // Append mode keeps earlier entries from the same day and process when the
                    // program restarts.
                    m_writer = new StreamWriter(Path.Combine(dir, logFile), true);
                    m_logFile = logFile;
                } else if (string.Compare(m_logFile, logFile, true) != 0) {
                    m_writer.Flush();
                    m_writer.Close();
                    m_writer = new StreamWriter(Path.Combine(dir, logFile), true);
                    m_logFile = logFile;
                }
            }
            catch {
                System.Diagnostics.Debug.WriteLine("Failed to create log file");
            }
        }

        /// <summary>
        /// Deletes every *.log file in LogFolder whose last-write date falls before FileTime. Only
        /// the file's date part is compared, against the full FileTime, so midnight of a day
        /// removes files from earlier days, while a FileTime later in the day also removes files
        /// last written that same day.
        /// </summary>
        public static void FlushOldLogs(DateTime FileTime) {
            try {
                string dir = LogFolder;
                if (!Directory.Exists(dir)) {
                    return;
                }
                var d = new DirectoryInfo(dir);
                FileInfo[] infos = d.GetFiles("*.log");
                foreach (FileInfo f in infos) {
                    if (f.LastWriteTime.Date < FileTime) {
                        try {
                            // A file that cannot be deleted, such as one held open, is skipped, so
                            // the rest are still processed.
                            f.Delete();
                        }
                        catch { }
                    }
                }
            }
            catch (Exception ex) {
                System.Diagnostics.Debug.WriteLine("Failed to flush log files older than " + FileTime.ToString());
                if (m_writer != null) {
                    m_writer.WriteLine("Error: Exception caught in ErrorLog.FlushOldLogs - " + ex.Message);
                    m_writer.Flush();
                }
            }
        }
        /// <summary>
        /// Empties the current log: the writer is always reopened with append set to false, even
        /// when it already targets the same file, so everything written earlier to that file is
        /// lost.
        /// </summary>
        public static void ClearCurrentLog() {
            try {
                string dir = LogFolder;
                if (!Directory.Exists(dir)) {
                    Directory.CreateDirectory(dir);
                }
                string logFile = Path.Combine(dir, makeLogFileName());
                if (m_writer == null) {
                    m_writer = new StreamWriter(Path.Combine(dir, logFile), false);
                    m_logFile = logFile;
                } else {
                    m_writer.Flush();
                    m_writer.Close();
                    m_writer = new StreamWriter(Path.Combine(dir, logFile), false);
                    m_logFile = logFile;
                }
            }
            catch (Exception ex) {
                System.Diagnostics.Debug.WriteLine("Failed to clear current log file");
                if (m_writer != null) {
                    m_writer.WriteLine("Error: Exception caught in ErrorLog.ClearCurrentLog - " + ex.Message);
                    m_writer.Flush();
                }
            }
        }

        /// <summary>
        /// show current log file in notepad.
        /// If you want the default associated application to show it,
        /// use the ShowCurrentLogInDefaultEditor method
        /// </summary>
        public static void ShowCurrentLog() {
            try {
                string dir = LogFolder;
                string logFile = Path.Combine(dir, makeLogFileName());
                // Uses the name computed now, which can differ from the file m_writer has open if
                // the date or LogFileUsePID changed with no log since.
                if (File.Exists(logFile)) {
                    // Opens in Notepad whatever application the .log extension is associated with.
                    System.Diagnostics.Process.Start("notepad.exe", logFile);
                } else {
                    MessageBox.Show("Log file '" + logFile + "' doesn't exist");
                }
            }
            catch (Exception ex) {
                System.Diagnostics.Debug.WriteLine("Failed to show current log file");
                if (m_writer != null) {
                    m_writer.WriteLine("Error: Exception caught in ErrorLog.ShowCurrentLog - " + ex.Message);
                    m_writer.Flush();
                }
            }
        }

        /// <summary>
        /// This opens log files in the default associated application on windows
        /// the system control panel decides which app, besides extensions of
        /// .log are sometimes not mapped, and the user has to figure out what
        /// to do. In general, that is notepad
        /// </summary>
        public static void ShowCurrentLogInDefaultEditor() {
            try {
                string dir = LogFolder;
                string logFile = Path.Combine(dir, makeLogFileName());
                if (File.Exists(logFile)) {
                    // Starting a file path lets the shell pick the application associated with
                    // .log; if none is registered the start throws and ends in the catch below.
                    System.Diagnostics.Process.Start(logFile);
                } else {
                    MessageBox.Show("Log file '" + logFile + "' doesn't exist");
                }
            }
            catch (Exception ex) {
                System.Diagnostics.Debug.WriteLine("Failed to show current log file");
                if (m_writer != null) {
                    m_writer.WriteLine("Error: Exception caught in ErrorLog.ShowCurrentLog - " + ex.Message);
                    m_writer.Flush();
                }
            }
        }

        /// <summary>
        /// Holds all log files and is used by every file operation; a new value takes effect at the
        /// next write, once createLogFile sees a different path.
        /// </summary>
        public static string LogFolder { get; set; }

        /////////////////////
        // email
        /////////////////////

        public static void SendCompletedCallback(object sender, AsyncCompletedEventArgs e) {
            // Handles completion of SmtpClient.SendAsync on m_smtp by taking the next queued
            // message and starting its send, so each completion chains the next one. When the
            // queue is empty it clears m_bSmtpBusy and returns; a message whose send throws is
            // dropped and the loop moves on to the next.
            bool bSuccess = false;

            while (!bSuccess) {
                MailMessage msgLocal = null;
                lock (m_smtpList.SyncRoot) {
                    if (m_smtpList.Count < 1) {
                        m_bSmtpBusy = false;
                        return;
                    }
                    msgLocal = (MailMessage)m_smtpList[0];
                    m_smtpList.RemoveAt(0);
                }

                // Null entries are skipped; the loop goes on until a send starts or the queue is
                // empty.
                if (msgLocal == null) {
                    continue;
                }

                string userState = "";
                try {
                    m_smtp.SendAsync(msgLocal, userState);
                    bSuccess = true;
                }
                catch (SmtpFailedRecipientsException ex) {
                    string strErrMsg = "SMTP Error: Unable to email log message - " + ex.Message;
                    System.Diagnostics.Debug.WriteLine(strErrMsg);

                    // Because the count wraps above 1000 and the write below requires exactly 1,
                    // the first failure and every thousandth after it reach the log file.
                    m_nEmailErrCount++;
                    if (m_nEmailErrCount > 1000) {
                        m_nEmailErrCount = 1;
                    }
                    if (m_nEmailErrCount == 1) {
                        if (m_writer != null) {
                            strErrMsg = DateTime.Today.ToShortDateString() + " " + DateTime.Now.ToString("H:mm:ss") + " " + strErrMsg;
                            m_writer.WriteLine(strErrMsg);
                            m_writer.Flush();
                        }
                    }
                }
                catch (Exception ex) {
                    System.Diagnostics.Debug.WriteLine("Error: Exception caught in ErrorLog.Log - " + ex.Message);
                    if (m_writer != null) {
                        m_writer.WriteLine("Error: Exception caught in ErrorLog.Log - " + ex.Message);
                        m_writer.Flush();
                    }
                }
            }
        }
        /// <summary>
        /// Stores the mail settings and resets the failure count. An eNone filter calls
        /// CancelAsync, which only flags a request, and drops the worker, so
        /// sendEmailWithBackgroundWorker stops queuing. Any other filter creates a new worker with
        /// fresh handlers. Server and addresses are read at send time, so they also apply to mail
        /// already queued.
        /// </summary>
        public static void SetEmailOptions(ErrorLogType eFilter, string strSMTPServer, string strMailFrom, string strMailTo, string strMailSubject) {
            try {
                m_eEmailFilter = eFilter;
                m_strMailFrom = strMailFrom;
                m_strMailTo = strMailTo;
                m_strMailSubject = strMailSubject;
                m_nEmailErrCount = 0;
                m_strSMTPServer = strSMTPServer;

                if (eFilter == ErrorLogType.eNone) {
                    if (m_bkwrMail != null) {
                        m_bkwrMail.CancelAsync();
                        m_bkwrMail = null;
                    }
                } else {
                    m_bkwrMail = new BackgroundWorker();
                    m_bkwrMail.WorkerSupportsCancellation = true;                    
                    m_bkwrMail.RunWorkerCompleted += new RunWorkerCompletedEventHandler(bkwkr_RunWorkerCompleted);
                    m_bkwrMail.DoWork += new DoWorkEventHandler(bkwkr_DoWork);
                }
            }
            catch (Exception ex) {
                // Email is switched off before the warning is logged, so that warning is not
                // itself emailed.
                m_eEmailFilter = ErrorLogType.eNone;
                Log(ErrorLogType.eWarning, "Unable to email log messages using " + strSMTPServer + ". Reason: " + ex.Message);
            }
        }

        /// <summary>
        /// A blank or whitespace user id clears the credentials, so sends go out without them; a
        /// null user id throws in Trim and is logged as a warning. bkwkr_DoWork reads
        /// m_smtpCredentials for each batch, so a change applies from the next send.
        /// </summary>
        public static void SetEmailCredentials(string strUserID, string strPassword) {
            try {
                if (strUserID.Trim().Length < 1) {
                    m_smtpCredentials = null;
                } else {
                    m_smtpCredentials = new NetworkCredential(strUserID, strPassword);
                }

                if (m_smtp != null) {
                    m_smtp.Credentials = m_smtpCredentials;
                }
            }
            catch (Exception ex) {
                Log(ErrorLogType.eWarning, "Unable to set Email Credentials. Reason: " + ex.Message);
            }
        }


        /// <summary>
        /// Old deprecated function which takes uint and sets enabled logging. This
        /// method will skew error information as we add more errors to the ErrorLogType
        /// Enumeration, so we discourage people from using it.
        ///
        /// Use the EableLogType or SetLogFilter for more specific/explicit control
        /// </summary>
        /// <param name="nType">flags set in ErrorLogType enumeration</param>
        public static void SetLogOptions(uint nType) {
            // The raw bits are stored as they are, so the number must match ErrorLogType flag
            // values; bits without a named flag are kept too.
            m_eFilter = (ErrorLogType)nType;
        }

        /// <summary>
        /// Set the type of messages- in ErrorLogType enumeration - that we log in
        /// the file.
        /// </summary>
        /// <param name="eFilter">what should we log</param>
        public static void SetLogFilter(ErrorLogType eFilter) {
            // Replaces the whole filter. Log checks IsEnabled first, so a type left out of the
            // filter is written nowhere: not to the file, the display queue, subscribers or email.
            m_eFilter = eFilter;
        }

        /// <summary>
        /// Enable a specific flags in the ErrorLogType enumeratinon
        /// </summary>
        /// <param name="eType">the flag to set in filter</param>
        public static void EnableLogType(ErrorLogType eType) {
            // Adds the bits of eType and leaves the others untouched.
            m_eFilter |= eType;
        }

        /// <summary>
        /// Disable a specific log filter type from the ErrorLogType enumeration
        /// when all # filters are set and we just don't want eDebug for examplex
        /// </summary>
        /// <param name="eType">flag to disable</param>
        public static void DisableLogType(ErrorLogType eType) {
            // Clears exactly the bits of eType and leaves the others set.
            m_eFilter &= ~eType;
        }


        /// <summary>
        /// See if a particular log filter is enabled in the ErrorLogType Enumeration
        /// </summary>
        /// <param name="eType">flag to query if its set for logging</param>
        /// <returns>true if its set, false othersize</returns>
        public static bool IsEnabled(ErrorLogType eType) {
            // True when any bit of eType is enabled, so a combined value passes if at least one of
            // its flags is on; a zero value is never enabled.
            return ((eType & m_eFilter) != 0);
        }
        /// <summary>
        /// Oldest and simplest interface, logs the message as info.
        /// old code uses this though.
        /// </summary>
        /// <param name="strMsg">string to Log</param>
        public static void Log(string strMsg) {
            // This and the other one-type convenience overloads pass bShowInUI as true, so their
            // messages also reach the display queue.
            Log(ErrorLogType.eInfo, strMsg, true);
        }

        /// <summary>
        /// Convenience function to simply log an error object of Error as ErrorLogType
        /// </summary>
        /// <param name="strMsg">message to log</param>
        public static void LogError(string strMsg) {
            Log(ErrorLogType.eError, strMsg, true);
        }


        /// <summary>
        /// Convenience function to simply log an error object of Warning as ErrorLogType
        /// </summary>
        /// <param name="strMsg">message to log</param>
        public static void LogWarning(string strMsg) {
            Log(ErrorLogType.eWarning, strMsg, true);
        }

        /// <summary>
        /// Convenience function to simply log an error object debug as ErrorLogType
        /// </summary>
        /// <param name="strMsg">message to log</param>
        public static void LogDebug(string strMsg) {
            Log(ErrorLogType.eDebug, strMsg, true);
        }


        /// <summary>
        /// Best interface to log an error is in the ErrorLogType enumeration, a simple string.
        /// </summary>
        /// <param name="eType">a simple ErrorLogType flag for type of message</param>
        /// <param name="strMsg">the message to log</param>
        public static void Log(ErrorLogType eType, string strMsg) {
            Log(eType, strMsg, true);
        }

        /// <summary>
        /// Similar to previous method except it takes a function string and puts
        /// "In" the function and a colon (:) before the error message, so
        /// [In Form1.LoadData:] would preceed the error message and you can
        /// trace where its comining from in log file.
        /// </summary>
        /// <param name="eType"></param>
        /// <param name="strFunction"></param>
        /// <param name="strMsg"></param>
        public static void Log(ErrorLogType eType, string strFunction, string strMsg) {
            // With strFunction "Load" and message "failed", the logged text is "In Load: failed".
            Log(eType, string.Format("In {0}: {1}", strFunction, strMsg), true);
        }

        ///<summary>
        /// This method takes an exception and lets you send the function where the
        /// exception occurred into this routine. You can then log the exception
        /// and see the messages back through inner exceptions to the root cause.
        /// </summary>
        /// <param name="strFunction">a string thats used just like Log(ErrorLogType, string function, string msg) to
        /// put the function where the exception happened in the log file
        /// </param>
        /// <param name="ex">the exception</param>
        public static void Log(string strFunction, Exception ex) {
            // Logs the exception and each InnerException as separate eException entries, adding
            // one tab of indent per level. An exception wrapping one inner exception gives the
            // outer message unindented and the inner message after a single tab; a null exception
            // logs nothing.
            if (ex != null) {
                Exception iter = ex;
                string strPad = string.Empty;
                while (iter != null) {
                    // Without a function name the message is logged without the "In {0}:" prefix.
                    if (string.IsNullOrEmpty(strFunction)) {
                        Log(ErrorLogType.eException, strPad + iter.Message);
                    } else {
                        Log(ErrorLogType.eException, strFunction, strPad + iter.Message);
                    }
                    iter = iter.InnerException;
                    strPad += "\t";
                }

                // if its An Aggregate exception (task exception), log the rest of them
                if (ex is AggregateException) {
                    // Each aggregated exception goes through a recursive call with its type name
                    // in the function slot, so nested AggregateExceptions are expanded at every
                    // level.
                    foreach (Exception innerEx in (ex as AggregateException).InnerExceptions) {
                        // recursive call which logs each aggregated exception
                        // with its inner exceptions
                        Log("Aggregated Exception " + innerEx.GetType().Name + ":", innerEx);
                    }
                }
            }
        }

        /// <summary>
        /// This is the main worker method for logging. This *should be the only* method
        /// that actually writes the message to the log file.
        /// We disable logging while it is writing into the log buffer. this is to ensure
        /// mutual exclusion. This is also the only method that maintains the rolling
        /// message list.
        /// </summary>
        /// <param name="eType"></param>
        /// <param name="strMsg"></param>
        /// <param name="bShowInUI"></param>
        public static void Log(ErrorLogType eType, string strMsg, bool bShowInUI) {
            // Holding this lock for the whole call serializes writes to m_writer and changes to
            // m_msgsList across threads. bkwkr_DoWork takes the same lock before writing, and a
            // type not enabled in m_eFilter is dropped entirely, email included.
            lock (m_msgsList.SyncRoot) {     // only single thread past me....
                if (IsEnabled(eType)) {
                    try {
                        string formmatedMsg = formLogMessage(eType, strMsg);

                        // Queues the entry for MessageLogged subscribers; their handler runs later
                        // on a thread-pool thread, outside this lock.
                        RaiseMessageLogged(eType, strMsg);                        

                        // this provides for debugging logging issues with Trace
                        if (System.Diagnostics.Debugger.IsAttached) {
                            System.Diagnostics.Trace.WriteLine(formmatedMsg);
                        }

                        // Called on every log, so the writer switches files as soon as the
                        // computed name changes.
                        createLogFile();        // log file create if doesn't exist
                        if (m_writer != null) {
                            m_writer.WriteLine(formmatedMsg);
                            m_writer.Flush();      // just let os handle the disk stuff
                        }

                        if (bShowInUI) {
                            // Keeps the queue bounded: when it holds 1001 entries the oldest 200
                            // are dropped, leaving 801 before the new one is added, so a queue
                            // nobody reads stops growing there.
                            if (m_msgsList.Count > 1000) {
                                m_msgsList.RemoveRange(0, 200);
                            }
                            m_msgsList.Add(formmatedMsg);
                        }
                    }
                    catch (Exception ex) {
                        // A failure while reporting an error only goes to Trace, so logging never
                        // throws to the caller.
                        try {
                            System.Diagnostics.Debug.WriteLine("Error: Exception caught in ErrorLog.Log - " + ex.Message);
                            if (m_writer != null) {
                                m_writer.WriteLine("Error: Exception caught in ErrorLog.Log - " + ex.Message);
                                m_writer.Flush();
                            }
                        } catch (Exception ex2) {
                            System.Diagnostics.Trace.WriteLine(ex2.Message);
                        }
                    }

                    // Email has its own filter, separate from m_eFilter, but a message gets here
                    // only if it also passed m_eFilter.
                    if ((eType & m_eEmailFilter) == 0) {
                        return;
                    }
                    try {
                        // Formatting again instead of reusing formmatedMsg means the emailed time
                        // can differ slightly from the file's, and email still works if the first
                        // formatting threw.
                        string strLogStr = formLogMessage(eType, strMsg);
                        var msgByMail = new MailMessage(m_strMailFrom, m_strMailTo);
                        msgByMail.Subject = m_strMailSubject;
                        msgByMail.Body = strLogStr;
                        // Nothing is sent when no mail worker exists; otherwise the message is
                        // queued and the worker started if idle.
                        sendEmailWithBackgroundWorker(msgByMail);
                    }
                    catch (Exception ex) {
                        try {
                            System.Diagnostics.Debug.WriteLine("Error: Exception caught in ErrorLog.Log - " + ex.Message);
                            if (m_writer != null) {
                                m_writer.WriteLine("Error: Exception caught in ErrorLog.Log - " + ex.Message);
                                m_writer.Flush();
                            }
                        } catch (Exception ex2) {
                            System.Diagnostics.Trace.WriteLine(ex2.Message);
                        }
                    }

                }
            }
        }

        /// <summary>
        /// simple method to get messages out of the circular buffer. usually used to provide
        /// for visual feedback
        /// </summary>
        /// <returns></returns>
        public static string GetNextMessage() {
            // Removes and returns the oldest display message, or the empty string when none is
            // left, so a UI can poll until it gets "".
            string strMsg = "";
            lock (m_msgsList.SyncRoot) {
                if (m_msgsList.Count > 0) {
                    strMsg = (string)m_msgsList[0];
                    m_msgsList.RemoveAt(0);
                }
            }
            return strMsg;
        }

        /// <summary>
        /// when we build the format log message, should we include the [Thread] info with id and name?
        /// </summary>
        /// <param name="bLogThreadInfo">true if you want of thread info, false if you don't want it</param>
        public static void SetLogThreadInfo(bool bLogThreadInfo) {
            // Applies from the next formatted message.
            m_bLogThreadInfo = bLogThreadInfo;
        }

        /// <summary>
        /// is this message going to all the same receipients?
        /// </summary>
        /// <param name="msg1">first message to send</param>
        /// <param name="msg2">second message to send</param>
        /// <returns></returns>
        private static bool msgHasSameReceipients(MailMessage msg1, MailMessage msg2) {
            // Compares To and CC addresses position by position, so the same recipients in a
            // different order count as different; From and Subject are not compared.
            if (msg1.To.Count == msg2.To.Count) {
                for (int i = 0; i < msg1.To.Count; i++) { // Check if any pair of array values are not equal.
                    if (msg1.To[i].Address != msg2.To[i].Address) {
                        return false;
                    }

                }
            } else {
                return false;
            }
            if (msg1.CC.Count == msg2.CC.Count) {
                if (msg1.CC.Count > 0) {
                    for (int i = 0; i < msg1.CC.Count; i++) { // Check if any pair of array values are not equal.
                        if (msg1.CC[i].Address != msg2.CC[i].Address) {
                            return false;
                        }
                    }
                }
            } else {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Did the sender appear to have the same email targets, then aggregate the messages and do one
        /// send to that email, else, drop the one email, and try again. this helps us speed up the sending
        /// since there is a deconnection time that's faster to aggregate first.
        /// </summary>
        /// <param name="sender">object we are dealing with</param>
        /// <param name="e">DoWorkEventArgs</param>
        static void bkwkr_DoWork(object sender, DoWorkEventArgs e) {
            // Drains m_smtpList one batch at a time. Under the queue lock it takes the first
            // message and appends the bodies of the following ones while they have the same
            // recipients, stopping at the first that differs. Each batch goes out through a new
            // SmtpClient for m_strSMTPServer; a failed batch is logged and dropped, and the loop
            // ends only when a pass finds the queue empty.
            bool bSuccess = false;

            while (!bSuccess) {
                MailMessage msgLocal = null;
                lock (m_smtpList.SyncRoot) {
                    while (m_smtpList.Count > 0) { // Try to combine all the messagest that are for the same person
                        MailMessage msgPeek = (MailMessage)m_smtpList[0];
                        if (msgLocal == null) {
                            msgLocal = msgPeek;
                            m_smtpList.RemoveAt(0);

                        } else {
                            if (msgHasSameReceipients(msgLocal, msgPeek)) {
                                // Bodies are joined with a newline; the merged message keeps the
                                // first message's subject and sender.
                                msgLocal.Body = msgLocal.Body + "\n" + msgPeek.Body;
                                m_smtpList.RemoveAt(0);
                            } else {
                                break;
                            }
                        }
                    }
                }

                if (msgLocal != null) {
                    bool bFail = false;
                    string strErrMsg = string.Empty;
                    try {
                        using (SmtpClient smtpLocal = new SmtpClient(m_strSMTPServer)) {
                            smtpLocal.Credentials = m_smtpCredentials;
                            smtpLocal.Send(msgLocal);
                        }
                    }
                    catch (SmtpFailedRecipientsException ex) {
                        strErrMsg = "SMTP Error: Unable to email log message - " + ex.Message;
                        System.Diagnostics.Debug.WriteLine(strErrMsg);
                        // Both kinds of failure are handled the same way, and the batch is not put
                        // back in the queue.
                        bFail = true;
                    }
                    catch (Exception ex) {
                        strErrMsg = "Error: Unable to email log message - " + ex.Message;
                        System.Diagnostics.Debug.WriteLine(strErrMsg);
                        bFail = true;
                    }
                    if (bFail) {
                        // Every failure here is written to the log; the count only wraps above
                        // 1000.
                        m_nEmailErrCount++;
                        if (m_nEmailErrCount > 1000) {
                            m_nEmailErrCount = 1;
                        }
                        // createLogFile and the write run under the lock Log uses, since this code
                        // runs on the worker thread while other threads may be logging.
                        lock (m_msgsList.SyncRoot) { // the writer is shared with Log
                            createLogFile();
                            if (m_writer != null) {
                                strErrMsg = DateTime.Today.ToShortDateString() + " " + DateTime.Now.ToString("H:mm:ss") + " " + strErrMsg;
                                m_writer.WriteLine(strErrMsg);
                                m_writer.Flush();
                            }
                        }
                    }
                } else {
                    // Only an empty queue ends the loop, so the worker exits after a pass that
                    // took no message.
                    bSuccess = true;
                }
            }
        }

        private static void bkwkr_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e) {
            lock (m_smtpList.SyncRoot) { // a message queued as the worker was finishing
                // Restarts only while a worker still exists and is idle, so mail left queued after
                // SetEmailOptions turned email off is not sent.
                if (m_smtpList.Count > 0 && m_bkwrMail != null && !m_bkwrMail.IsBusy) {
                    m_bkwrMail.RunWorkerAsync();
                }
            }
        }

        /// <summary>
        /// put the message on the smtp list and let the backgroundworker process it
        /// This should already be queued, but this ensures correct queuing
        /// </summary>
        /// <param name="msg">MailMessage that needs to be sent</param>
        private static void sendEmailWithBackgroundWorker(MailMessage msg) {
            // Messages are dropped when no worker exists. If the worker still reports busy after
            // its last empty check, bkwkr_RunWorkerCompleted starts it again for this message.
            if (m_bkwrMail != null) {
                lock (m_smtpList.SyncRoot) {
                    m_smtpList.Add(msg);
                    if (!m_bkwrMail.IsBusy) { // Send it out, else it will be picked up automatically
                        m_bkwrMail.RunWorkerAsync();
                    }
                }
            }
        }


        /// <summary>
        /// Form the string to output in log so its easy to find and read. A simple tab seperated file
        /// </summary>
        /// <param name="eType"></param>
        /// <param name="strMsg"></param>
        /// <returns></returns>
        private static string formLogMessage(ErrorLogType eType, string strMsg) {
            // The label is chosen by exact equality, so a combined flag value or an unknown type
            // gets none. The line holds date, time, optional thread id and name, label and
            // message, separated by tabs; the date uses the current culture's short format.
            string strType = string.Empty;
            if (eType == ErrorLogType.eError) {
                strType = "Error: ";
            }
            else if (eType == ErrorLogType.eWarning) {
                strType = "Warning: ";
            }
            else if (eType == ErrorLogType.ePerformance) {
                strType = "Performance: ";
            }
            else if (eType == ErrorLogType.eException) {
                strType = "Exception: ";
            }
            else if (eType == ErrorLogType.eDebug) {
                strType = "Debug: ";
            }
            else if (eType == ErrorLogType.eInfo) {
                strType = "Info: ";
            }
            if (m_bLogThreadInfo) {
                return string.Format("{0}\t{1}\t{2}\t{3}\t{4}",
                    DateTime.Today.ToShortDateString(),
                    DateTime.Now.ToString(m_strLogTimeFmt),
                    string.Format("Thread Id={0}, Name={1}", Thread.CurrentThread.ManagedThreadId, Thread.CurrentThread.Name),
                    strType,
                    strMsg);
            } else
                return string.Format("{0}\t{1}\t{2}\t{3}",
                    DateTime.Today.ToShortDateString(),
                    DateTime.Now.ToString(m_strLogTimeFmt),
                    strType,
                    strMsg);
        }


        /// <summary>
        /// Raised with batches of entries on a thread-pool thread, so a subscriber can receive
        /// several messages in one call and does not run on the UI thread.
        /// </summary>
        public static event LogEventHandler MessageLogged;
        public delegate void LogEventHandler(List<LogEntry> entries);

        // LogEntry object for producing log events
        public class LogEntry {
            /// <summary>
            /// The time the entry was queued, taken separately from the formatted file line, so the
            /// two can differ slightly.
            /// </summary>
            public DateTime DateTime { get; set; }
            public ErrorLogType Type { get; set; }
            public string Message { get; set; }
        }

        /// <summary>
        /// queueLock guards MessageQueue, and sendMutex serves only as a Monitor object, so that
        /// one pool thread at a time delivers batches.
        /// </summary>
        static object queueLock = new object();
        static List<LogEntry> MessageQueue = new List<LogEntry>();
        static Mutex sendMutex = new Mutex();

        /// <summary>
        /// Raises an event when a new message is logged. Buffers the message
        /// but will only have one continuous flusher thread.
        /// </summary>
        /// <param name="type"></param>
        /// <param name="message"></param>
        private static void RaiseMessageLogged(ErrorLogType type, string message) {
            // The event is read once, so the check and the later call use the same delegate; with
            // no subscribers nothing is queued.
            var handlers = MessageLogged;

            if (handlers != null) {
                lock (queueLock) {
                    MessageQueue.Add(new LogEntry() {
                        DateTime = DateTime.Now,
                        Type = type,
                        Message = message
                    });
                }
                // Every logged message schedules a work item, but TryEnter with a zero wait lets
                // only one deliver. The others find the monitor held and exit at once, leaving
                // their entries to the active flusher.
                System.Threading.ThreadPool.QueueUserWorkItem((x) => {
                    // checked again after the flusher lets go, so a message added just then is sent too
                    while (MessageQueue.Count > 0 && System.Threading.Monitor.TryEnter(sendMutex, 0)) {
                        try {
                            while (true) {
                                List<LogEntry> sendMessages = null;
                                lock (queueLock) {
                                    // Swaps in a fresh list under the lock, so the handler gets a
                                    // list no other thread touches while logging continues into
                                    // the new one.
                                    sendMessages = MessageQueue;
                                    MessageQueue = new List<LogEntry>();
                                }

                                // if there are messages left to send, send them. otherwise
                                // we are going to release the lock
                                if (sendMessages != null && sendMessages.Count > 0) {
                                    // The handler runs outside queueLock; if it throws, the
                                    // finally releases the monitor before the exception leaves the
                                    // work item.
                                    handlers(sendMessages);
                                }else
                                    break;
                            }
                        } finally {
                            System.Threading.Monitor.Exit(sendMutex);
                        }
                    }
                });
            }
        }

    }
}
