/*
 * Handles one TCP client request per instance. When the socket is connected, the constructor
 * starts a dedicated thread running TSAppReqRun. That thread reads a UTF-8 XML request into
 * appReq, dispatches on its command to one of the Process methods, writes the XML form of
 * _Response back, and then closes stream and connection. All stages talk through the shared fields
 * appReq (input) and _Response (output), setting type, state, error text and payload; each stage
 * catches its own exceptions and records them in _Response and the database log instead of
 * rethrowing. Job-creating commands first look in the Currentjobs table for an identical active
 * job; if there is none, they insert one through TSCurrentJobMaker, and device commands are also
 * split into subtasks through TSSubTaskMaker.
 */
using RENBETIX.TService.BusinessLayer.Interface;
using RENBETIX.TService.TerminalLayer.Helper;
using RENBETIX.TService.TerminalLayer.Models;
using RENBETIX.TService.TerminalLayer.ResClass;
using RENBETIX.TService.TerminalLayer.Services;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Net.Sockets;
using System.Threading;
using TService;

namespace RENBETIX.TService.BusinessLayer.Service
{
    /// <summary>
    /// One instance serves exactly one accepted TcpClient: it is built, runs its worker thread
    /// once, answers, and closes the connection.
    /// </summary>
    public class TSAppReqHandler
    {
        /// <summary>
        /// Set from DateTime.Now.Ticks and written into every log entry of this request so the
        /// entries of one thread can be correlated; two handlers created within the same clock tick
        /// get the same value, so it is not a unique key.
        /// </summary>
        public long instanceID;
        /// <summary>
        /// Replaced in ReceiveAppReq by the object parsed from the client's XML; every processing
        /// method reads its command, parameter string, priority and files from here.
        /// </summary>
        public TSAppReq appReq;
        /// <summary>
        /// Single result object filled by whichever stage runs last and serialized once in
        /// AnswerAppReq; later writes after serialization only show up in logs.
        /// </summary>
        readonly TSResponse _Response;
        /// <summary>
        /// Zero until ProcessAppReq assigns a new ID; ProcessBuildTasks stores it as the ReqId of
        /// the job it inserts.
        /// </summary>
        long _AppReqID;

        readonly TcpClient _Connection;
        readonly TSLogger _Logger;
        readonly TSEnvironment _SysEnv;
        /// <summary>
        /// Both makers are created per handler with the same logger and environment, so job rows
        /// and subtasks are written through the same database access as the log entries.
        /// </summary>
        readonly TSCurrentJobMaker _CurrentJobMaker;
        readonly TSSubTaskMaker _SubTaskMaker;
        readonly IBerechtigungsprofilService _BerechtigungsprofilService;

        /// <summary>
        /// Raised by TSAppReqRun on the worker thread after the stream is disposed and the final
        /// log entry is written; the constructor subscribes HandleThreadDone to it.
        /// </summary>
        public event EventHandler ThreadDone;

        /// <summary>
        /// Writes a debug log line when the worker finishes, naming the instanceID when the sender
        /// is a TSAppReqHandler and the sender's ToString otherwise.
        /// </summary>
        void HandleThreadDone(object sender, EventArgs e)
        {
            try
            {
                // Exact type comparison, so an instance of a derived class takes the else branch
                // and is logged through ToString.
                if (sender.GetType() == typeof(TSAppReqHandler))
                {
                    _SysEnv.DB.LogEvent(TSLogCategories.Development | TSLogCategories.AppReq, TSEnvironment.ResMgr.GetString("sDebug"),
                        "Thread beendet. InstanceID=" + ((TSAppReqHandler)sender).instanceID.ToString());
                }
                else
                {
                    _SysEnv.DB.LogEvent(TSLogCategories.Development | TSLogCategories.AppReq, TSEnvironment.ResMgr.GetString("sDebug"),
                        "Thread beendet. " + sender.ToString());
                }
            }
            catch (Exception ex)
            {
                _SysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.AppReq, TSEnvironment.ResMgr.GetString("sException"), ex.ToString());
            }
        }

        /// <summary>
        /// Konstruktor der TSAppReqHandler-Klasse
        /// </summary>
        public TSAppReqHandler(TcpClient connection, TSLogger logger, TSEnvironment sysenv, IBerechtigungsprofilService berechtigungsprofilService)
        {
            // Ticks are 100-nanosecond units, so the ID is a large positive number that grows with
            // creation time.
            instanceID = DateTime.Now.Ticks;
            _Connection = connection;
            _Logger = logger;
            appReq = new TSAppReq();
            _Response = new TSResponse();

            _CurrentJobMaker = new TSCurrentJobMaker(_Logger, sysenv);
            _SubTaskMaker = new TSSubTaskMaker(_Logger, sysenv);

            // Subscribed before the thread is started so that a fast worker cannot raise
            // ThreadDone before anyone listens.
            ThreadDone += HandleThreadDone;

            // Throws before any thread is started; the connection, logger, request and response
            // fields are already assigned at this point.
            _BerechtigungsprofilService = berechtigungsprofilService ?? throw new ArgumentNullException("AppReqHandler: berechtigungsprofilService null");
            // Must be assigned before thread.Start below, because TSAppReqRun and every method it
            // calls log through _SysEnv.DB.
            _SysEnv = sysenv;
            // Connected reflects the state of the socket's last operation; a freshly accepted
            // client normally reports true.
            if (_Connection.Connected)
            {
                try
                {
                    _SysEnv.DB.LogEvent(TSLogCategories.Development | TSLogCategories.AppReq, TSEnvironment.ResMgr.GetString("sDebug"),
                        "ThreadStart(Run) " + ToString() +
                    "InstanceID=" + instanceID.ToString());
                    // The constructor returns right after Start, so processing is asynchronous:
                    // the creator gets the object back while appReq and _Response are still being
                    // filled on the worker thread.
                    Thread thread = new Thread(TSAppReqRun);
                    thread.Name = "AppReqHandler";
                    thread.Start();
                    _SysEnv.DB.LogEvent(TSLogCategories.Development | TSLogCategories.AppReq, TSEnvironment.ResMgr.GetString("sDebug"),
                        "Thread gestartet.");
                }
                catch (Exception ex)
                {
                    // A failure to create or start the thread is only logged; the constructor
                    // still completes and no response is sent.
                    _SysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.AppReq, TSEnvironment.ResMgr.GetString("sAppRequest"),
                        ex.ToString() + " InstanceID=" + instanceID.ToString());
                }
            }
            else
            {
                // Without a connection no thread is started, so neither TSAppReqRun nor ThreadDone
                // ever runs for this instance.
                _SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.AppReq, TSEnvironment.ResMgr.GetString("sConnectionClosed"),
                    "Keine Verbindung zum TCP-Client. " + ToString());
            }
        }



        /// <summary>
        /// Die Request-Task, gestartet durch den Konstruktor.
        /// </summary>
        public void TSAppReqRun()
        {
            // Runs on the worker thread in the fixed order receive, process, answer; processing
            // and answering happen only when ReceiveAppReq returns true, so a request that cannot
            // be read gets no reply and its error exists only in _Response and the log.
            try
            {
                // Measures the whole request from stream open to close; the elapsed milliseconds
                // go into the close-error and final log entries.
                Stopwatch sw = new Stopwatch();
                sw.Start();

                // The using block disposes the stream a second time after the finally below has
                // closed it; closing an already closed NetworkStream has no further effect.
                using (NetworkStream networkStream = _Connection.GetStream())
                {
                    try
                    {
                        if (ReceiveAppReq(networkStream))
                        {
                            ProcessAppReq();
                            AnswerAppReq(networkStream);
                        }
                    }
                    finally
                    {
                        // Runs even if processing or answering throws, so the socket is released
                        // in every case; errors while closing are logged with the elapsed time
                        // instead of escaping.
                        try
                        {
                            if (null != networkStream)
                            {
                                networkStream.Close();
                            }
                            if (_Connection != null)
                            {
                                _Connection.Close();
                            }
                        }
                        catch (Exception ce)
                        {
                            _SysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.AppReq, TSEnvironment.ResMgr.GetString("sAppRequest"),
                                "InstanceID=" + instanceID.ToString() + " Close(). " + ce.ToString(), 0, null, null, sw.ElapsedMilliseconds);
                        }
                    }
                    // Final entry carries the response type, which records the last outcome
                    // including errors set during answering.
                    _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.AppReq, TSEnvironment.ResMgr.GetString("sAppRequest"),
                        "InstanceID=" + instanceID.ToString() + " beendet", 0, null, _Response.TSResponseType.ToString(), sw.ElapsedMilliseconds);
                }
                // The null check covers the case where every handler has been removed from the
                // event; the constructor's own subscription keeps it non-null otherwise.
                if (ThreadDone != null)
                {
                    ThreadDone(this, EventArgs.Empty);
                }
            }
            catch (Exception ex)
            {
                // Last-resort handler for anything escaping the stages; besides the database log
                // it writes to the Windows event log under the source name TService.
                _SysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.AppReq, TSEnvironment.ResMgr.GetString("sAppRequest"), ex.ToString(), true);
                EventLog.WriteEntry("TService", "TSAppReqHandler: " + ex.ToString(), EventLogEntryType.Error);
            }
        }


        /// <summary>
        /// Reads the whole request, parses it into appReq and defaults its priority; returns false
        /// when the stream cannot be read or any exception occurs, after putting the error into
        /// _Response.
        /// </summary>
        private bool ReceiveAppReq(NetworkStream networkStream)
        {
            bool bNoError = true;
            try
            {
                // 20000 ms read timeout; a Read that waits longer throws an IOException, which the
                // catch below turns into a false return.
                networkStream.ReadTimeout = 20000;
                if (networkStream.CanRead)
                {
                    // Receive buffer sized to the socket's configured receive buffer so one Read
                    // can take what the socket has buffered.
                    var bytes = new Byte[_Connection.ReceiveBufferSize];
                    var data = new System.Text.StringBuilder();
                    // A Decoder keeps state between calls, so a multibyte UTF-8 character split
                    // across two reads is still decoded correctly: if the two bytes of "ü" arrive
                    // as C3 at the end of one chunk and BC at the start of the next, the decoder
                    // holds C3 until BC arrives.
                    var decoder = System.Text.Encoding.UTF8.GetDecoder();
                    // GetMaxCharCount gives the worst-case character count for a full byte buffer,
                    // so GetChars below cannot overflow the array.
                    var chars = new char[System.Text.Encoding.UTF8.GetMaxCharCount(bytes.Length)];
                    int numBytesRead = 0;
                    // Keeps reading while the peer has not closed (Read > 0) and either more bytes
                    // are already buffered or the text so far is not yet a well-formed XML
                    // document; for example, after three chunks with nothing more buffered and a
                    // parsable document, the loop ends, while a half-received document causes
                    // another blocking Read of up to 20 s.
                    do
                    {
                        numBytesRead = networkStream.Read(bytes, 0, _Connection.ReceiveBufferSize);
                        int numChars = decoder.GetChars(bytes, 0, numBytesRead, chars, 0);
                        data.Append(chars, 0, numChars);
                    } while (numBytesRead > 0 && (networkStream.DataAvailable || !IsCompleteXml(data.ToString())));

                    string requestXMLstring = data.ToString();
                    _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.AppReq, TSEnvironment.ResMgr.GetString("sAppRequest"),
                        "InstanceID=" + instanceID.ToString() + " XML(read)=" + requestXMLstring);

                    // readXMLString returns a new object, which replaces the empty instance
                    // created just before.
                    appReq = new TSAppReq();
                    appReq = appReq.readXMLString(requestXMLstring);

                    _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.AppReq, TSEnvironment.ResMgr.GetString("sAppRequest"),
                        "InstanceID=" + instanceID.ToString() + " initialisiert. AppReqCmd=" + appReq.TSAppReqCmd.ToString());

                    // Priority 0 counts as unset and becomes 99; ProcessBuildTasks uses this value
                    // both to find duplicate jobs and as the priority of a new job.
                    if (appReq.TSAppReqPriority == 0)
                    {
                        appReq.TSAppReqPriority = 99;
                    }
                }
                else
                {
                    // A stream that cannot be read yields an error response without parsing
                    // anything.
                    bNoError = false;
                    string strError =
                        "InstanceID=" + instanceID.ToString() +
                        " Vom Netzwerkstream kann nicht gelesen werden.";
                    _Response.TSResponseType = TSResponseTypes.Error;
                    _Response.TSResponseError = strError;

                    _SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.AppReq, TSEnvironment.ResMgr.GetString("sAppRequest"), strError);
                }
            }
            catch (Exception ex)
            {
                // Covers read timeouts, socket errors and any exception raised while parsing the
                // XML.
                bNoError = false;
                _Response.TSResponseType = TSResponseTypes.Error;
                _Response.TSResponseError = ex.ToString();

                _SysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.AppReq, TSEnvironment.ResMgr.GetString("sAppRequest"),
                    "InstanceID=" + instanceID.ToString() + " Stream einlesen. " + ex.ToString());
            }

            return bNoError;
        }

        /// <summary>
        /// Assigns the request ID and dispatches on the command; every branch leaves its outcome in
        /// _Response for AnswerAppReq.
        /// </summary>
        private void ProcessAppReq()
        {
            try
            {
                Stopwatch sw = new Stopwatch();
                sw.Start();

                // Assigns the ID only while still zero; since TSAppReqRun calls this method once,
                // each handler draws one new ID.
                if (_AppReqID == 0)
                {
                    _AppReqID = GetNewAppReqID();
                }

                // Default response ID; RunSchedulerJob and the duplicate-job branches later
                // replace it with the scheduler JobID or the ReqId of the job already running.
                _Response.TSAppReqID = _AppReqID;

                _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.AppReq, TSEnvironment.ResMgr.GetString("sAppRequest"),
                    "TSAppReqHandler - " + appReq.TSAppReqCmd.ToString() + "; " +
                    "TSAppReqPara = " + appReq.TSAppReqPara + "; " +
                    "InstanceID = " + instanceID.ToString());

                switch (appReq.TSAppReqCmd)
                {
                    case TSAppReqCmds.GetTSState:
                        ProcessAppReqGetTSState();
                        break;
                    // These five device commands are not executed here: ProcessBuildTasks queues
                    // them as a job with subtasks, and the response only reports that they were
                    // queued.
                    case TSAppReqCmds.GetTEFromDevice:
                    case TSAppReqCmds.ParseTE:
                    case TSAppReqCmds.SetIDCardsToDevice:
                    case TSAppReqCmds.SetHardwareDefToDevice:
                    case TSAppReqCmds.GetOpModeFromDevice:
                        ProcessBuildTasks();
                        break;
                    // Both commands are served by the same hardware-definition routine, which
                    // picks the data through the DeviceData key.
                    case TSAppReqCmds.GetDeviceParaFromDB:
                    case TSAppReqCmds.GetHardwareDef:
                        ProcessAqqReqGetHardwareDef();
                        break;
                    case TSAppReqCmds.ImportFile:
                        ProcessAqqReqImportFile();
                        break;
                    case TSAppReqCmds.SyncData:
                        ProcessAppReqSyncData();
                        break;
                    case TSAppReqCmds.RunSchedulerJob:
                        RunSchedulerJob();
                        break;
                    case TSAppReqCmds.GetTCZKBerechtigungsProfilDokument:
                        ProcessAppReqGetTCZKBerechtigungsProfilDokument();
                        break;
                    // Nothing is done for this command; the response goes out with the ID assigned
                    // above and whatever else _Response already holds.
                    case TSAppReqCmds.GetAppReqState:
                        break;
                    // Commands without a branch are answered as failed with a not-implemented
                    // message naming the command.
                    default:
                        _Response.TSResponseType = TSResponseTypes.Error;
                        _Response.TSAppReqState = TSAppReqStates.Failed;
                        _Response.TSResponseError = "(noch) nicht implementiert " + appReq.TSAppReqCmd.ToString();
                        break;
                }

                sw.Stop();
                // Logs the final state and any error text together with the processing time of
                // this method alone.
                _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.AppReq, TSEnvironment.ResMgr.GetString("sAppRequest"),
                "Beende TSAppReqHandler - " + appReq.TSAppReqCmd.ToString() + "; " +
                "InstanceID = " + instanceID.ToString() + "; " + _Response.TSResponseError,
                0, null, _Response.TSAppReqState.ToString(), sw.ElapsedMilliseconds);
            }
            catch (Exception ex)
            {
                // Sets type and error text but not TSAppReqState, which keeps whatever the
                // interrupted branch had set.
                _Response.TSResponseType = TSResponseTypes.Error;
                _Response.TSResponseError = ex.ToString();
                _SysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.AppReq, TSEnvironment.ResMgr.GetString("sAppRequest"),
                    "InstanceID=" + instanceID.ToString() + " Request verarbeiten. " + ex.ToString());
            }
        }

        /// <summary>
        /// Serializes _Response and writes it once to the stream; the connection is closed
        /// afterwards by TSAppReqRun, so the end of the stream marks the end of the reply.
        /// </summary>
        private void AnswerAppReq(NetworkStream networkStream)
        {
            try
            {
                // Serialization happens before the connection and stream checks, so the error
                // fields set in the branches below do not reach the client and only appear in
                // TSAppReqRun's final log entry.
                string responseXMLstring = _Response.writeXMLString();
                _SysEnv.DB.LogEvent(TSLogCategories.Development | TSLogCategories.AppReq, TSEnvironment.ResMgr.GetString("sAppRequest"),
                    "InstanceID=" + instanceID.ToString() + " XML(write)=" + responseXMLstring);
                if (_Connection.Connected)
                {
                    if (networkStream.CanWrite)
                    {
                        if (responseXMLstring != null)
                        {
                            // GetBytes emits no byte-order mark and no length prefix is sent; the
                            // reply is the bare UTF-8 XML text.
                            Byte[] sendBytes = System.Text.Encoding.UTF8.GetBytes(responseXMLstring);
                            networkStream.Write(sendBytes, 0, sendBytes.Length);
                            networkStream.Flush();
                            _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.AppReq, TSEnvironment.ResMgr.GetString("sAppRequest"),
                                "InstanceID=" + instanceID.ToString() + " Anwort geschrieben.");
                        }
                        else
                        {
                            _SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.AppReq, TSEnvironment.ResMgr.GetString("sAppRequest"),
                                "InstanceID=" + instanceID.ToString() + " Leerer Antwortstring.");
                        }
                    }
                    else
                    {
                        string strError =
                            "InstanceID=" + instanceID.ToString() +
                        " In Netzwerkstream kann nicht geschrieben werden.";
                        _Response.TSResponseType = TSResponseTypes.Error;
                        _Response.TSResponseError = strError;

                        _SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.AppReq, TSEnvironment.ResMgr.GetString("sAppRequest"), strError);
                    }
                }
                else
                {
                    string strError =
                        "InstanceID=" + instanceID.ToString() +
                    " Verbindung geschlossen. Antwort kann nicht geschrieben werden.";
                    _Response.TSResponseType = TSResponseTypes.Error;
                    _Response.TSResponseError = strError;

                    _SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.AppReq, TSEnvironment.ResMgr.GetString("sAppRequest"), strError);
                }
            }
            catch (Exception ex)
            {
                _SysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.AppReq, TSEnvironment.ResMgr.GetString("sAppRequest"),
                    "InstanceID=" + instanceID.ToString() + " Antwortstream schreiben. " + ex.ToString());
            }
        }


        /// <summary>
        /// Takes the next ID from the environment's nextLongID; how that value advances is defined
        /// in TSEnvironment.
        /// </summary>
        private long GetNewAppReqID()
        {
            return _SysEnv.nextLongID;
        }

        /// <summary>
        /// Tests whether the accumulated text parses as a complete XML document; a truncated
        /// document and a malformed one both return false, so malformed input keeps the receive
        /// loop reading until the peer closes or the read times out.
        /// </summary>
        private static bool IsCompleteXml(string xml)
        {
            try
            {
                // A leading U+FEFF, which the decoder passes through when the client sends a
                // byte-order mark, is trimmed only for this check; the string handed to
                // readXMLString keeps it.
                new System.Xml.XmlDocument().LoadXml(xml.TrimStart('\uFEFF'));
                return true;
            }
            catch (System.Xml.XmlException)
            {
                return false;
            }
        }


        /// <summary>
        /// Starts the scheduler job named by JobId in the request parameters, unless a job with
        /// that ID as ReqId is still active, in which case its state is reported instead.
        /// </summary>
        private void RunSchedulerJob()
        {
            // -1 means no usable ID; a missing parameter, a non-numeric value and an explicit
            // JobId of -1 all end in the error branch at the bottom.
            long JobID = -1;
            if (!String.IsNullOrWhiteSpace(appReq.TSAppReqPara))
            {
                if (!Int64.TryParse(TSEnvironment.GetKeyValue("JobId", appReq.TSAppReqPara), out JobID))
                {
                    JobID = (long)-1;
                }
            }
            if (JobID != -1)
            {
                // JobID is a parsed long, so only digits and a possible minus sign enter this SQL
                // text.
                string sqlStr =
                    "SELECT * FROM SchedulerJobs " +
                    "  WHERE SchedulerJobId = " + JobID.ToString();
                DataSet schedJobs = new DataSet();
                int n = _SysEnv.DB.Fill(schedJobs, "SchedulerJobs", sqlStr);
                _SysEnv.DB.LogEvent(TSLogCategories.Development | TSLogCategories.Jobs, TSEnvironment.ResMgr.GetString("sDebug"), "Returncode da.Fill(schedJobs, 'SchedulerJobs')=" + n.ToString());
                // The return value of Fill is treated as the number of rows found; zero means no
                // scheduler job with this ID.
                if (n > 0)
                {
                    _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Jobs, TSEnvironment.ResMgr.GetString("sAppRequest"),
                        "Schedulerjob gefunden. " + appReq.TSAppReqCmd.ToString() + "(" + appReq.TSAppReqPara + ")");
                    try
                    {
                        // Active means one of the four states InQueue, InSubTaskQueue, InProgress
                        // or Waiting; the job is matched by ReqId, which the insert below sets to
                        // the scheduler JobID.
                        sqlStr =
                            "SELECT * FROM Currentjobs " +
                            "  WHERE (JobState = " + ((int)TSAppReqStates.InQueue).ToString() +
                            "     OR JobState = " + ((int)TSAppReqStates.InSubTaskQueue).ToString() +
                            "     OR JobState = " + ((int)TSAppReqStates.InProgress).ToString() +
                            "     OR JobState = " + ((int)TSAppReqStates.Waiting).ToString() +
                            "  )" +
                            "  AND ReqId = " + JobID.ToString();
                        DataSet activeJobs = new DataSet();

                        n = _SysEnv.DB.Fill(activeJobs, "CurrentJobs", sqlStr);
                        _SysEnv.DB.LogEvent(TSLogCategories.Development | TSLogCategories.Jobs, TSEnvironment.ResMgr.GetString("sDebug"), "Returncode da.Fill(activeJobs, 'CurrentJobs')=" + n.ToString());
                        if (n > 0)
                        {
                            TSAppReqStates jobState = TSAppReqStates.Unknown;
                            long reqId = 0;

                            try
                            {
                                // Only the first active row is inspected; if reading it fails, the
                                // response reports state Unknown and ID 0.
                                jobState = (TSAppReqStates)Enum.ToObject(typeof(TSAppReqStates), activeJobs.Tables["CurrentJobs"].Rows[0]["JobState"]);
                                reqId = Convert.ToInt64(activeJobs.Tables["CurrentJobs"].Rows[0]["ReqId"]);
                            }
                            catch (Exception ex)
                            {
                                _SysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.Jobs, TSEnvironment.ResMgr.GetString("sException"), ex.ToString());
                            }

                            _SysEnv.DB.LogEvent(TSLogCategories.Message | TSLogCategories.Jobs, TSEnvironment.ResMgr.GetString("sAppRequest"),
                                "AppRequest-Job ist noch in Bearbeitung. " +
                                "JobState=" + jobState.ToString() + "; " +
                                appReq.TSAppReqCmd.ToString() + "(" + appReq.TSAppReqPara + ")");

                            _Response.TSResponseType = TSResponseTypes.Message;
                            _Response.TSAppReqState = jobState;
                            _Response.TSResponsePara = "Kommando " +
                                appReq.TSAppReqCmd.ToString() + "(" + appReq.TSAppReqPara + ")" +
                                " ist bereits in Bearbeitung. Keine neuen Tasks erzeugt.";
                            _Response.TSAppReqID = reqId;
                        }
                        else
                        {
                            // Only the first scheduler row is used.
                            DataRow schedJob = schedJobs.Tables["SchedulerJobs"].Rows[0];
                            long currentJobID = -1;

                            string cmd = schedJob["Job"].ToString();
                            string para = String.Empty;
                            // Defaults when the columns are NULL: priority 50 and timeout 3600,
                            // against the 7200 that ProcessBuildTasks uses for device jobs.
                            int prio = 50;
                            int timeout = 3600;
                            // DataTable column lookup ignores case when no exact-case match
                            // exists, so "jobPara" and "JobPara" resolve to the same column.
                            if (!schedJob.IsNull("jobPara"))
                            {
                                para = schedJob["JobPara"].ToString();
                            }
                            if (!schedJob.IsNull("Priority"))
                            {
                                prio = Convert.ToInt32(schedJob["Priority"]);
                            }
                            if (!schedJob.IsNull("Timeout"))
                            {
                                timeout = Convert.ToInt32(schedJob["Timeout"]);
                            }

                            // Unlike ProcessBuildTasks, no subtasks are created here; the job is
                            // only inserted, and the response reports InSubTaskQueue with the
                            // scheduler JobID as its ID.
                            if (_CurrentJobMaker.InsertCurrentJob(JobID, cmd, para, prio, timeout, DateTime.Now, 1, out currentJobID) >= 1)
                            {
                                _Response.TSResponseType = TSResponseTypes.Message;
                                _Response.TSAppReqState = TSAppReqStates.InSubTaskQueue;
                                _Response.TSAppReqID = JobID;
                            }
                            else
                            {
                                _Response.TSResponseType = TSResponseTypes.Error;
                                _Response.TSAppReqState = TSAppReqStates.Failed;
                                _Response.TSResponseError = "Job konnte nicht erzeugt werden.";
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        _Response.TSResponseType = TSResponseTypes.Error;
                        _Response.TSAppReqState = TSAppReqStates.Failed;
                        _Response.TSResponseError = ex.ToString();

                        _SysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.AppReq, TSEnvironment.ResMgr.GetString("sException"),
                            "TSAppReqHandler - " + ex.ToString());
                    }
                }
                else
                {
                    _Response.TSResponseType = TSResponseTypes.Error;
                    _Response.TSAppReqState = TSAppReqStates.Failed;
                    _Response.TSResponseError = "Kein Schedulerjob in der Datenbank für ID=" + JobID.ToString() + " gefunden.";

                    _SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.AppReq, TSEnvironment.ResMgr.GetString("sError"),
                        "TSAppReqHandler - " + TSAppReqCmds.RunSchedulerJob.ToString() + "; " +
                        "Kein Schedulerjob in der Datenbank für JobId=" + JobID.ToString() + " gefunden.");
                }
            }
            else
            {
                _Response.TSResponseType = TSResponseTypes.Error;
                _Response.TSAppReqState = TSAppReqStates.Failed;
                _Response.TSResponseError = "Keine SchedulerjobId angegeben.";

                _SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.AppReq, TSEnvironment.ResMgr.GetString("sError"),
                    "TSAppReqHandler - " + TSAppReqCmds.RunSchedulerJob.ToString() + "; " + "Keine SchedulerjobId angegeben.");
            }
        }

        /// <summary>
        /// Sets success first and overwrites it with a failure if reading the service state throws.
        /// </summary>
        private void ProcessAppReqGetTSState()
        {
            _Response.TSResponseType = TSResponseTypes.Message;
            _Response.TSAppReqState = TSAppReqStates.Ready;

            try
            {
                _Response.TSResponsePara = _SysEnv.GetTSState();
            }
            catch (Exception ex)
            {
                _Response.TSResponseType = TSResponseTypes.Error;
                _Response.TSAppReqState = TSAppReqStates.Failed;
                _Response.TSResponseError = ex.ToString();

                _SysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.AppReq, TSEnvironment.ResMgr.GetString("sException"),
                    "TSAppReqHandler - " + ex.ToString());
            }
        }

        /// <summary>
        /// Presets an empty file list and empty error text so the checks after the terminal call
        /// see only what SyncData itself produced.
        /// </summary>
        private void ProcessAppReqSyncData()
        {
            _Response.TSAppReqState = TSAppReqStates.InProgress;
            _Response.TSResponseFiles = new List<TSFile>();
            _Response.TSResponseError = string.Empty;

            try
            {
                List<TSFile> tsRespFiles = new List<TSFile>();
                // CreateTerminal already writes failure fields into _Response when it returns
                // null; the else branch below sets them again.
                TSTerminal terminal = CreateTerminal();
                if (terminal != null)
                {
                    bool bNoError = false;
                    _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sDebug"),
                        "TSAppReqHandler - " + TSAppReqCmds.SyncData.ToString() + "; " +
                        _Response.TSResponsePara, terminal.DeviceID, terminal.ProtocolType);

                    // The Cmds value from the request parameters is passed to the terminal as is;
                    // an absent key gives whatever GetKeyValue returns for it.
                    string strCmds = TSEnvironment.GetKeyValue("Cmds", appReq.TSAppReqPara);
                    // TSResponsePara and TSResponseError are passed by ref, so the terminal writes
                    // its status text and error text directly into the response.
                    bNoError = terminal.SyncData(strCmds, appReq.TSAppReqFiles, ref tsRespFiles, ref _Response.TSResponsePara, ref _Response.TSResponseError);

                    // The flags value gains TSFiles only when at least one file came back: zero
                    // files give Message, one or more give Message | TSFiles.
                    if (bNoError)
                    {
                        _Response.TSResponseFiles = tsRespFiles;
                        if (_Response.TSResponseFiles.Count == 0)
                        {
                            _Response.TSResponseType = TSResponseTypes.Message;
                        }
                        else
                        {
                            _Response.TSResponseType = TSResponseTypes.Message | TSResponseTypes.TSFiles;
                        }
                        _Response.TSAppReqState = TSAppReqStates.Ready;
                    }
                    else
                    {
                        // On failure the returned files are not copied, so TSResponseFiles stays
                        // the empty list set at the start.
                        _Response.TSResponseType = TSResponseTypes.Error | TSResponseTypes.TSFiles;
                        _Response.TSAppReqState = TSAppReqStates.Failed;
                    }

                    _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sDebug"),
                        "TSAppReqHandler - " + TSAppReqCmds.SyncData.ToString() + "; " +
                        _Response.TSResponsePara, terminal.DeviceID, terminal.ProtocolType, _Response.TSAppReqState.ToString());
                }
                else
                {
                    _Response.TSResponseError = "TS: Es wurde kein Terminalobjekt erzeugt.";
                    _Response.TSResponseType = TSResponseTypes.Error;
                    _Response.TSAppReqState = TSAppReqStates.Failed;
                }

                // Any error text overrides the outcome: if SyncData returns true but sets error
                // text "x", the response ends as Error | TSFiles and Failed.
                if (!string.IsNullOrEmpty(_Response.TSResponseError))
                {
                    _Response.TSResponseType = TSResponseTypes.Error | TSResponseTypes.TSFiles;
                    _Response.TSAppReqState = TSAppReqStates.Failed;
                    _SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.AppReq, TSEnvironment.ResMgr.GetString("sError"), "TSAppReqHandler - " +
                        TSAppReqCmds.SyncData.ToString() + "; " + _Response.TSResponseError,
                        0, null, _Response.TSAppReqState.ToString());
                }
            }
            catch (Exception ex)
            {
                _Response.TSResponseType = TSResponseTypes.Error | TSResponseTypes.TSFiles;
                _Response.TSAppReqState = TSAppReqStates.Failed;
                _Response.TSResponseError = "TS: " + ex.ToString();

                _SysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.AppReq, TSEnvironment.ResMgr.GetString("sException"), "TSAppReqHandler - " +
                    TSAppReqCmds.SyncData.ToString() + "; " + _Response.TSResponseError);
            }
        }

        /// <summary>
        /// Imports the files sent with the request by passing them to the terminal's SyncData with
        /// the command string "0".
        /// </summary>
        private void ProcessAqqReqImportFile()
        {
            try
            {
                _Response.TSResponseError = string.Empty;
                _Response.TSResponsePara = string.Empty;

                TSTerminal terminal = CreateTerminal();
                if (terminal != null)
                {
                    _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sImport"),
                        "Terminalobjekttyp=" + terminal.GetType().ToString(), terminal.DeviceID, terminal.ProtocolType);

                    if ((appReq.TSAppReqFiles != null))
                    {
                        // Exact runtime type check; a subclass of List<TSFile> falls into the
                        // error branch.
                        if (appReq.TSAppReqFiles.GetType() == typeof(List<TSFile>))
                        {
                            List<TSFile> tsRespFiles = new List<TSFile>();
                            bool bNoError = terminal.SyncData("0", appReq.TSAppReqFiles, ref tsRespFiles, ref _Response.TSResponsePara, ref _Response.TSResponseError);

                            if (bNoError)
                            {
                                _Response.TSResponseFiles = tsRespFiles;
                                if (_Response.TSResponseFiles.Count == 0)
                                {
                                    _Response.TSResponseType = TSResponseTypes.Message;
                                }
                                else
                                {
                                    _Response.TSResponseType = TSResponseTypes.Message | TSResponseTypes.TSFiles;
                                }
                                _Response.TSAppReqState = TSAppReqStates.Ready;
                            }
                            else
                            {
                                // ReadyWithErrors holds only when SyncData left the error text
                                // empty; otherwise the check below turns the result into Error and
                                // Failed.
                                _Response.TSAppReqState = TSAppReqStates.ReadyWithErrors;
                            }
                        }
                        else
                        {
                            _Response.TSResponseError = "Kein Inhalt zum Importieren. Objekttyp in TSAppReqFiles erwartet, gefunden wurde " + appReq.TSAppReqDataSet.GetType().ToString() + ".";
                        }
                    }
                    else
                    {
                        _Response.TSResponseError = "NULL-Reference. Kein Inhalt zum Importieren im AppRequest gefunden.";
                    }
                }
                else
                {
                    _Response.TSResponseError = "Es wurde keine Terminalobjekt erzeugt.";
                }

                // Every path that set error text, including a null terminal or missing files, ends
                // here as Error and Failed with one log entry.
                if (!string.IsNullOrEmpty(_Response.TSResponseError))
                {
                    _Response.TSResponseType = TSResponseTypes.Error;
                    _Response.TSAppReqState = TSAppReqStates.Failed;
                    _SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.AppReq, TSEnvironment.ResMgr.GetString("sError"), "TSAppReqHandler - " +
                        TSAppReqCmds.ImportFile.ToString() + "; " + _Response.TSResponseError);
                }
            }
            catch (Exception ex)
            {
                _Response.TSResponseType = TSResponseTypes.Error;
                _Response.TSAppReqState = TSAppReqStates.Failed;
                _Response.TSResponseError = ex.ToString();

                _SysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.AppReq, TSEnvironment.ResMgr.GetString("sImport"), "TSAppReqHandler - " +
                    TSAppReqCmds.ImportFile.ToString() + "; " + ex.ToString());
            }
        }


        /// <summary>
        /// Returns device data of the terminal named by DeviceID as copied tables in
        /// TSResponseData, choosing the kind of data by the number in DeviceData.
        /// </summary>
        private void ProcessAqqReqGetHardwareDef()
        {
            try
            {
                // Convert.ToInt32 gives 0 for a null string and throws FormatException for
                // non-numeric text, which the catch below turns into a failure; a missing
                // DeviceData therefore reaches the default branch as "Unbekannte Methode 0".
                int terminalId = Convert.ToInt32(TSEnvironment.GetKeyValue("DeviceID", appReq.TSAppReqPara));
                int devdata = Convert.ToInt32(TSEnvironment.GetKeyValue("DeviceData", appReq.TSAppReqPara));

                TSTerminalFactoryService terminalFactory = new TSTerminalFactoryService(_SysEnv.logger, _SysEnv);
                var terminal = terminalFactory.BuildTerminal(terminalId, true);
                if (terminal == null)
                {
                    _Response.TSResponseType = TSResponseTypes.Error;
                    _Response.TSAppReqState = TSAppReqStates.Failed;
                    _Response.TSResponseError = "Kein Terminalpobjekt.";

                    _SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.AppReq, TSEnvironment.ResMgr.GetString("sError"),
                        "TSAppReqHandler - " + TSAppReqCmds.GetHardwareDef.ToString() + "; " +
                        "Es wurde keine Terminalobjekt erzeugt.");
                }
                else
                {
                    // The type is set to Data before the switch so that the check after the switch
                    // detects only the default branch, which is the only one setting Error.
                    _Response.TSResponseType = TSResponseTypes.Data;
                    _Response.TSResponseData = new System.Data.DataSet();

                    // Codes 1 to 6 select one builder on DeviceData; the result of each is read
                    // afterwards from DeviceDataSet. Cases 5 and 6 pass "%" as their argument.
                    switch (devdata)
                    {
                        case 1:
                            terminal.DeviceData.BuildDeviceData();
                            break;
                        case 2:
                            terminal.DeviceData.BuildAccessProfile();
                            break;
                        case 3:
                            terminal.DeviceData.BuildDoorProfile();
                            break;
                        case 4:
                            terminal.DeviceData.BuildHolidayProfile();
                            break;
                        case 5:
                            terminal.DeviceData.GetSelectListData("%");
                            break;
                        case 6:
                            terminal.DeviceData.GetStructureDef("%");
                            break;
                        default:
                            _Response.TSResponseType = TSResponseTypes.Error;
                            _Response.TSAppReqState = TSAppReqStates.Failed;
                            _Response.TSResponseError = "Unbekannte Methode " + devdata.ToString();
                            break;
                    }

                    if (_Response.TSResponseType != TSResponseTypes.Error)
                    {
                        // Kopie des DeviceDataSets im Response, sonst geht die Terminalobjektdestruktion an den Datensatz ;-)
                        for (int i = 0; i < terminal.DeviceData.DeviceDataSet.Tables.Count; i++)
                        {
                            // A DataTable can belong to only one DataSet, so adding the original
                            // would throw; Copy duplicates schema and rows into a table that can
                            // be added.
                            _Response.TSResponseData.Tables.Add(terminal.DeviceData.DeviceDataSet.Tables[i].Copy());
                        }
                        // Reported as Ready even when DeviceDataSet has no tables, in which case
                        // the response carries an empty DataSet.
                        _Response.TSAppReqState = TSAppReqStates.Ready;
                    }
                }
            }
            catch (Exception ex)
            {
                _Response.TSResponseType = TSResponseTypes.Error;
                _Response.TSAppReqState = TSAppReqStates.Failed;
                _Response.TSResponseError = ex.ToString();

                _SysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.AppReq, TSEnvironment.ResMgr.GetString("sException"),
                    "TSAppReqHandler - " + TSAppReqCmds.GetHardwareDef.ToString() + "; " + ex.ToString());
            }
        }

        /// <summary>
        /// Queues a device command as a job and creates its subtasks now, unless an active job with
        /// the same command, parameter string and priority already exists, in which case that job's
        /// state and ReqId are returned.
        /// </summary>
        private void ProcessBuildTasks()
        {
            Stopwatch sw = new Stopwatch();
            sw.Start();

            // Single quotes in the parameter are doubled for the SQL literal, so O'Brien is
            // compared as 'O''Brien'; a null parameter is compared as an empty string, and the
            // priority is the value already defaulted to 99 in ReceiveAppReq.
            string sqlStr =
                "SELECT * FROM Currentjobs " +
                "  WHERE (JobState = " + ((int)TSAppReqStates.InQueue).ToString() +
                "     OR JobState = " + ((int)TSAppReqStates.InSubTaskQueue).ToString() +
                "     OR JobState = " + ((int)TSAppReqStates.InProgress).ToString() +
                "     OR JobState = " + ((int)TSAppReqStates.Waiting).ToString() +
                "  )" +
                "  AND Job = '" + appReq.TSAppReqCmd.ToString() + "' " +
                "  AND JobPara = '" + (appReq.TSAppReqPara ?? string.Empty).Replace("'", "''") + "' " +
                "  AND Priority = " + appReq.TSAppReqPriority.ToString();
            DataSet activeJobs = new DataSet();

            int n = _SysEnv.DB.Fill(activeJobs, "CurrentJobs", sqlStr);
            _SysEnv.DB.LogEvent(TSLogCategories.Development | TSLogCategories.Jobs, TSEnvironment.ResMgr.GetString("sDebug"), "Returncode da.Fill(activeJobs, 'CurrentJobs')=" + n.ToString());
            if (n > 0)
            {
                TSAppReqStates jobState = TSAppReqStates.Unknown;
                long reqId = 0;

                try
                {
                    // Only the first matching row is read; if that fails, state Unknown and ID 0
                    // are reported.
                    jobState = (TSAppReqStates)Enum.ToObject(typeof(TSAppReqStates), activeJobs.Tables["CurrentJobs"].Rows[0]["JobState"]);
                    reqId = Convert.ToInt64(activeJobs.Tables["CurrentJobs"].Rows[0]["ReqId"]);
                }
                catch (Exception ex)
                {
                    _SysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.Jobs, TSEnvironment.ResMgr.GetString("sException"), ex.ToString());
                }

                _SysEnv.DB.LogEvent(TSLogCategories.Message | TSLogCategories.Jobs, TSEnvironment.ResMgr.GetString("sAppRequest"),
                    "AppRequest-Job ist noch in Bearbeitung. " +
                    "JobState=" + jobState.ToString() + "; " +
                    appReq.TSAppReqCmd.ToString() + "(" + appReq.TSAppReqPara + ")");

                _Response.TSResponseType = TSResponseTypes.Message;
                _Response.TSAppReqState = jobState;
                _Response.TSResponsePara = "Kommando " +
                    appReq.TSAppReqCmd.ToString() + "(" + appReq.TSAppReqPara + ")" +
                    " ist bereits in Bearbeitung. Keine neuen Tasks erzeugt.";
                _Response.TSAppReqID = reqId;
            }
            else
            {
                long currentJobID = 0;
                // The new job gets this request's _AppReqID as ReqId, a timeout of 7200 and the
                // request's priority; a return below 1 ends the method with a failed response
                // before any subtasks are made.
                if (_CurrentJobMaker.InsertCurrentJob(_AppReqID, appReq.TSAppReqCmd.ToString(), appReq.TSAppReqPara, appReq.TSAppReqPriority, 7200, DateTime.Now, 1,
                out currentJobID) < 1)
                {
                    _Response.TSResponseType = TSResponseTypes.Error;
                    _Response.TSAppReqState = TSAppReqStates.Failed;
                    _Response.TSResponseError = "Job konnte nicht erzeugt werden.";
                    return;
                }

                _SysEnv.DB.LogEvent(TSLogCategories.Development | TSLogCategories.AppReq, TSEnvironment.ResMgr.GetString("sDebug"), "vor MakeSubTasks ");
                // Subtasks are created at once for the job ID returned by the insert, and their
                // count goes into the response text.
                int numCreated = _SubTaskMaker.MakeSubTasksNowToDo(currentJobID);

                _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.AppReq, TSEnvironment.ResMgr.GetString("sDebug"), "Job=" + appReq.TSAppReqCmd.ToString() + "; Subtasks erstellt=" + numCreated.ToString(),
                    0, null, null, sw.ElapsedMilliseconds);

                _Response.TSResponseType = TSResponseTypes.Message;
                _Response.TSAppReqState = TSAppReqStates.InSubTaskQueue;
                _Response.TSResponsePara
                    = "Kommando " + appReq.TSAppReqCmd.ToString()
                    + "(" + appReq.TSAppReqPara + ") "
                    + numCreated.ToString() + " Subtasks erzeugt.";
            }
            sw.Stop();
        }

        /// <summary>
        /// Builds the terminal object from the request parameters, preferring DeviceID and falling
        /// back to SerialNo only when DeviceID is missing or empty; returns null after setting
        /// failure fields when no terminal could be built.
        /// </summary>
        private TSTerminal CreateTerminal()
        {
            TSTerminalFactoryService terminalFactory = new TSTerminalFactoryService(_SysEnv.logger, _SysEnv);
            TSTerminal terminal = null;
            string deviceidStr = TSEnvironment.GetKeyValue("DeviceID", appReq.TSAppReqPara);
            if (string.IsNullOrEmpty(deviceidStr))
            {
                string serialNo = TSEnvironment.GetKeyValue("SerialNo", appReq.TSAppReqPara);
                terminal = terminalFactory.BuildTerminal(serialNo);
            }
            else
            {
                // A non-numeric DeviceID throws FormatException here, which reaches the caller's
                // catch.
                int terminalId = Convert.ToInt32(deviceidStr);
                terminal = terminalFactory.BuildTerminal(terminalId);
            }

            if (terminal == null)
            {
                _Response.TSResponseType = TSResponseTypes.Error;
                _Response.TSAppReqState = TSAppReqStates.Failed;
                _Response.TSResponseError = "Es wurde keine Terminalobjekt erzeugt.";

                _SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.AppReq, TSEnvironment.ResMgr.GetString("sImport"), "TSAppReqHandler - " +
                    TSAppReqCmds.ImportFile.ToString() + "; " + _Response.TSResponseError);
            }

            return terminal;
        }

        /// <summary>
        /// Returns the access-profile document for one device as raw bytes; DeviceID must be a
        /// positive integer, and SchemaVersion defaults to "8.0" when absent or blank.
        /// </summary>
        private void ProcessAppReqGetTCZKBerechtigungsProfilDokument()
        {
            try
            {
                string deviceIdStr = TSEnvironment.GetKeyValue("DeviceID", appReq.TSAppReqPara);
                // TryParse also fails for a missing key, and the error message then shows whatever
                // GetKeyValue returned.
                if (!int.TryParse(deviceIdStr, out int deviceId))
                {
                    var msgErr = $"Nichtnumerischer Wert in Device={deviceIdStr}.";

                    _SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.AppReq, TSEnvironment.ResMgr.GetString("sBerechtigungsprofil"), msgErr);
                    _Response.TSResponseType = TSResponseTypes.Error;
                    _Response.TSAppReqState = TSAppReqStates.Failed;
                    _Response.TSResponseError = msgErr;

                    return;
                }

                // Zero and negative IDs parse successfully but are rejected here.
                if (deviceId <= 0)
                {
                    var msgErr = $"Ungültiger Wert für DeviceId={deviceId}.";

                    _SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.AppReq, TSEnvironment.ResMgr.GetString("sBerechtigungsprofil"), msgErr);
                    _Response.TSResponseType = TSResponseTypes.Error;
                    _Response.TSAppReqState = TSAppReqStates.Failed;
                    _Response.TSResponseError = msgErr;

                    return;
                }

                var schemaVersion = TSEnvironment.GetKeyValue("SchemaVersion", appReq.TSAppReqPara);
                if (string.IsNullOrWhiteSpace(schemaVersion))
                {
                    schemaVersion = "8.0";
                }

                // The service injected through the constructor builds the document; null counts as
                // failure.
                BerechtigungsprofilModel berechtigungsprofil = _BerechtigungsprofilService.GetBerechtigungsprofil(deviceId, schemaVersion);
                if (berechtigungsprofil == null)
                {
                    var errMsg = "Berechtigungsprofil konnte nicht generiert werden.";
                    _SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.AppReq, TSEnvironment.ResMgr.GetString("sBerechtigungsprofil"), errMsg, deviceId, null, TSEnvironment.ResMgr.GetString("sError"));
                    _Response.TSResponseType = TSResponseTypes.Error;
                    _Response.TSAppReqState = TSAppReqStates.Failed;
                    _Response.TSResponseError = errMsg;

                    return;
                }

                // DataRaw signals that the payload is the byte buffer in TSResponseDataRaw rather
                // than a DataSet.
                _Response.TSResponseType = TSResponseTypes.DataRaw;
                _Response.TSResponseDataRaw = berechtigungsprofil.DokumentBuffer;
                _Response.TSAppReqState = TSAppReqStates.Ready;
                _Response.TSProgressPerCent = 100;
                _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.AppReq, TSEnvironment.ResMgr.GetString("sBerechtigungsprofil"),
                    "SchemaVersion=" + schemaVersion, deviceId, null, TSEnvironment.ResMgr.GetString("sSuccessful"));
            }
            catch (Exception ex)
            {
                _SysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.AppReq, TSEnvironment.ResMgr.GetString("sBerechtigungsprofil"), ex.ToString());
                _Response.TSResponseType = TSResponseTypes.Error;
                _Response.TSAppReqState = TSAppReqStates.Failed;
                // Only ex.Message goes to the client here, whereas the other handlers put the full
                // ex.ToString into the response.
                _Response.TSResponseError = ex.Message;
            }
        }
    }
}
