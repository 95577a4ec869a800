/*
 * Turns due CurrentJobs rows into per-device subtasks stored in SubTasksNowToDo.
 * MakeSubTasksNowToDo first calls readCurrentJobs to load due rows still in HostRequest state into
 * the shared curjobs DataSet. For each job it resolves devices from the parameter string, skips
 * devices with a low connect level or with no device-data object, asks each device's TSDeviceData
 * for subsets and bulk-inserts one row per subset. It then writes the job's new state and subtask
 * counts back to CurrentJobs and, when nothing was made and nothing failed, updates
 * SchedulerJobStates. Four protocols get dedicated device-data classes; other protocols go through
 * a factory built in the constructor from the Unity container.
 */
using System;
using System.Collections;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Security.Policy;
using RENBETIX.TService.BusinessLayer.businessLayer;
using RENBETIX.TService.TerminalLayer.Interfaces;
using RENBETIX.TService.TerminalLayer.Models.Access;
using RENBETIX.TService.TerminalLayer.Models.Dfc;
using RENBETIX.TService.TerminalLayer.Models.Teletime;
using RENBETIX.TService.TerminalLayer.Models.Time;
using RENBETIX.TService.TerminalLayer.Models;

using RENBETIX.TService.TerminalLayer.Services;
using TService;
using Unity;

namespace RENBETIX.TService.BusinessLayer.Service
{
    /// <summary>
    /// Erzeugt Subtasks für dieJobs, die ausgeführt werden müssen.
    /// </summary>
    public class TSSubTaskMaker
    {
        private readonly TSEnvironment _SysEnv;
        private readonly TSLogger _Logger;
        /// <summary>
        /// Replaced on every readCurrentJobs call; MakeSubTasksNowToDo walks its CurrentJobs table,
        /// so the read must run before the loop.
        /// </summary>
        private DataSet               curjobs;
        /// <summary>
        /// Used only for protocols without a dedicated case in MakeSubTasksNowToDo's switch.
        /// </summary>
        private TSDeviceDataFactoryService _DeviceDataFactoryService;


        /// <summary>
        /// Resolves ITerminalAdapterFactoryService from the configured Unity container right away,
        /// so the container must be set up before an instance is created; a failed resolve throws
        /// from this constructor.
        /// </summary>
        public TSSubTaskMaker(TSLogger logger, TSEnvironment sysenv)
        {
            _Logger = logger;
            _SysEnv = sysenv;
            curjobs = new DataSet();
            var deviceDataFactoryService = new TSDeviceDataFactoryService(_Logger, _SysEnv, Configuration.UnityConfig.GetConfiguredContainer().Resolve<ITerminalAdapterFactoryService>());
            _DeviceDataFactoryService = deviceDataFactoryService ?? throw new ArgumentNullException(nameof(deviceDataFactoryService));
        }



        /// <summary>
        ///     Holt alle StateAppReqStates.HostRequest aus der DB-Tabelle CurrentJobs,
        ///     deren Zeit für den Start erreicht oder überschritten ist.
        /// </summary>
        private void readCurrentJobs(long? currentJobId)
        {
            // Clears the old DataSet and swaps in a new one, so rows from an earlier call never
            // mix with this read.
            curjobs.Clear();
            curjobs = new DataSet();
            // Picks only jobs whose RequestTime has passed by the database clock and whose
            // JobState is still HostRequest; a job moved to another state is not read again.
            string sql = "SELECT * FROM dbo.CurrentJobs " +
                         " WHERE RequestTime<=Getdate() and JobState=" +
                         ((int)TSAppReqStates.HostRequest).ToString();


          

            // A null or non-positive id reads every due job; a positive id narrows the read to
            // that job, e.g. 42 appends " AND CurrentJobId = 42".
            if (currentJobId != null && currentJobId > 0)
            {
                sql = sql + " AND CurrentJobId = " + currentJobId.ToString();
            }

            // The returned row count is used only in the log entry.
            int nurow = _SysEnv.DB.Fill(curjobs, "CurrentJobs", sql);
            _SysEnv.DB.LogEvent(TSLogCategories.Development | TSLogCategories.Jobs,
                                TSEnvironment.ResMgr.GetString("sDebug"), "Anzahl BeforeWork-CurrentJobs=" + nurow);
        } //Ende readCurrentJobs


        /// <summary>
        ///     Sucht anhand der CurrentJobs SubTasks aus.
        ///     Alle SubTasks werden in der Tabelle SubTasksNowToDo gespeichert.
        /// </summary>
        /// <param name = "currentJobId"></param>
        /// <returns>Anzahl erzeugter Subtasks</returns>
        public int MakeSubTasksNowToDo(long? currentJobId)
        {
            // Ticks are 100 ns units, so the elapsed-time logs below divide by 10000 to get
            // milliseconds, e.g. 25,000,000 ticks give 2500 ms.
            long mystarttime      = DateTime.Now.Ticks;
            long currentjobid     = 0;
            string jobpara        = "";
            string job            = "";
            int priority          = 0;
            int timeOut           = 0;
            // Counts subtasks for the current job across all its devices and is reset per job; it
            // decides the job's final state.
            int anzsubtasks       = 0;
            var devices           = new ArrayList();
            ArrayList subsets;
            SqlCommand command;
            int r;
            // Running total across all jobs and devices, returned to the caller.
            int anztot            = 0;

            var stopWatch = new Stopwatch();
            // Logged before Start, so the elapsed time in this entry is 0.
            _SysEnv.DB.LogEvent(TSLogCategories.Development | TSLogCategories.Jobs, TSEnvironment.ResMgr.GetString("sDebug"),"vor readCurrentJobs()", 0, null, null, stopWatch.ElapsedMilliseconds);
            stopWatch.Start();
            readCurrentJobs(currentJobId);
            stopWatch.Stop();
            _SysEnv.DB.LogEvent(TSLogCategories.Development | TSLogCategories.Jobs, TSEnvironment.ResMgr.GetString("sDebug"), "nach readCurrentJobs()", 0, null, null, stopWatch.ElapsedMilliseconds);

            stopWatch.Reset();
            try
            {
                stopWatch.Start();

                foreach (DataRow dr in curjobs.Tables["CurrentJobs"].Rows)
                {
                    var stopWatch1 = new Stopwatch();
                    _SysEnv.DB.LogEvent(TSLogCategories.Development | TSLogCategories.Jobs, TSEnvironment.ResMgr.GetString("sDebug"), "Beginn Job CreateSubtask", 0, null, null, stopWatch1.ElapsedMilliseconds);
                    stopWatch1.Start();
                    // Set when the row cannot be read or a device is skipped; when a job makes no
                    // subtasks, it turns the final state into Failed instead of Ready.
                    bool isEnded = false;
                    try
                    {
                        // A failure anywhere in this block, e.g. a DBNull JobPara that makes the
                        // string cast throw, lands in the catch below, which leaves no devices and
                        // sets isEnded.
                        currentjobid = Convert.ToInt64(dr["CurrentJobID"]);
                        jobpara      = (string)dr["JobPara"];
                        jobpara      = jobpara.Trim();


                        // Ensures the parameters end in ';' before they go to getDevices and
                        // GetSubSets, e.g. "A=1" becomes "A=1;".
                        if (!jobpara.EndsWith(";", StringComparison.InvariantCulture)) { jobpara = jobpara + ";";}
        
                        job          = (string)dr["Job"];
                        job          = job.Trim();
                        priority     = (int)dr["Priority"];
                        timeOut      = (int)dr["TimeOut"];
                        anzsubtasks  = 0;
                        devices      = _SysEnv.getDevices(jobpara);
                        var ds       = "";

                        // Builds the id list only for logging, e.g. "3; 7; ".
                        foreach (TSEnvironment.DeviceEntry de in devices)
                                { ds = ds + de.DeviceID.ToString() + "; "; }


                        _SysEnv.DB.LogEvent(TSLogCategories.Development | TSLogCategories.Jobs,
                                            TSEnvironment.ResMgr.GetString("sDebug"),
                                            "Subtaskmaker getDevices() DeviceIDs=" + ds
                                            );
                    }
                    catch (Exception ex)
                    {
                        _SysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.Jobs,
                                            TSEnvironment.ResMgr.GetString("sException"),
                                            ex.ToString());
                        // With an empty device list the device loop does nothing, so the job is
                        // written with zero subtasks and, since isEnded is set, as Failed.
                        devices     = new ArrayList();
                        anzsubtasks = 0;
                        isEnded     = true;
                    }


                    foreach (TSEnvironment.DeviceEntry deviceEntry in devices)
                    {
                        var stopWatch2 = new Stopwatch();
                        _SysEnv.DB.LogEvent(TSLogCategories.Development | TSLogCategories.Jobs, TSEnvironment.ResMgr.GetString("sDebug"), "Beginn Device CreateSubtask " + deviceEntry.DeviceID.ToString());
                        stopWatch2.Start();

                        #region Vorprüfung ConnectLevel
                        // Skips a device whose connect level is below 50 unless the job priority
                        // is 99 or higher, e.g. level 40 with priority 10 is skipped, level 40
                        // with priority 99 goes ahead; a skip sets isEnded.
                        if (TSTerminal.ConnectLevel(deviceEntry.DeviceID, _SysEnv, _Logger) < 50 && priority < 99)
                        {
                            _SysEnv.DB.LogEvent(TSLogCategories.Message | TSLogCategories.Device,
                                                TSEnvironment.ResMgr.GetString("sCurrentJob"),
                                                "Keine Subtasks erzeugt! Verbindungsqualität unter 50%, Job=" +
                                                job + ", JobPara=" + jobpara, 
                                                deviceEntry.DeviceID, deviceEntry.Protocol.ToString());
                            isEnded = true;
                            continue;
                        }
                #endregion


                        
                        _SysEnv.DB.LogEvent(TSLogCategories.Development | TSLogCategories.Jobs,
                                                TSEnvironment.ResMgr.GetString("sDebug"),
                                                string.Format("MakeSubTasksNowToDo deviceEntry.Protocol={0}", deviceEntry.Protocol));

                        #region TSDeviceData-Objekt erzeugen

                        TSDeviceData deviceData = null;


                        // ITX, ACX, DFC and TTS get their device-data classes directly; for any
                        // other protocol the factory is tried, and a null result or an exception
                        // is only logged and leads to the skip below.
                        switch (deviceEntry.Protocol)
                        {
                            case TSTerminalProtocols.ITX:
                                deviceData = new ITXDeviceData(_Logger, _SysEnv, deviceEntry.DeviceID);
                                break;
                            case TSTerminalProtocols.ACX:
                                deviceData = new ACXDeviceData(_Logger, _SysEnv, deviceEntry.DeviceID);
                                break;
                            case TSTerminalProtocols.DFC:
                                deviceData = new DFCDeviceData(_Logger, _SysEnv, deviceEntry.DeviceID);
                                break;
                            case TSTerminalProtocols.TTS:
                                deviceData = new TTSDeviceData(_Logger, _SysEnv, deviceEntry.DeviceID);
                                break;
                            default:
                                try
                                {
                                    deviceData = _DeviceDataFactoryService.Create(deviceEntry.DeviceID);
                                    if (deviceData == null)
                                    {
                                        _SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device | TSLogCategories.Jobs,
                                            TSEnvironment.ResMgr.GetString("sError"),
                                            "TSDeviceData konnte nicht initialisiert werden.; Job=" + job + "; JobPara=" + jobpara,
                                            deviceEntry.DeviceID, deviceEntry.Protocol.ToString());
                                    }
                                }
                                catch (Exception ex)
                                {
                                    _SysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.Device | TSLogCategories.Jobs, TSEnvironment.ResMgr.GetString("sException"), $"TSDeviceData.Create: Job='{job}' {ex}", deviceEntry.DeviceID, deviceEntry.Protocol.ToString());
                                }

                                break;
                        }
                        #endregion

                            #region Einsprungmarken

                            // Without a device-data object there is nothing to ask for subsets, so
                            // the device is skipped and the job is marked isEnded.
                            if (deviceData == null)
                            {
                                isEnded = true;
                                continue;
                            }

                            _SysEnv.DB.LogEvent(TSLogCategories.Development | TSLogCategories.Jobs, TSEnvironment.ResMgr.GetString("sDebug"), "Beginn SubSets CreateSubtask " + deviceEntry.DeviceID.ToString());
                        var stopWatchSubSets = new Stopwatch();
                        stopWatchSubSets.Start();

                        // Each element of the returned list is read as a TSSubSet when the rows
                        // are built.
                        subsets = deviceData.GetSubSets(job, jobpara, priority);

                        stopWatchSubSets.Stop();
                            _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Jobs,
                                                TSEnvironment.ResMgr.GetString("sDebug"),
                                                "Subtaskmaker Anzahl DataSubSets: " + subsets.Count + "; Job=" + job.Trim(),deviceEntry.DeviceID, deviceEntry.Protocol.ToString(), null,stopWatchSubSets.ElapsedMilliseconds);

                            // Moves the job to HostActive as soon as a device has subsets, before
                            // its rows are inserted; the update after the device loop sets the
                            // state and counts again.
                            if (subsets.Count > 0)
                        {
                            command = _SysEnv.DB.CreateSqlCommand();
                            command.CommandType = CommandType.Text;
                            command.Parameters.Add("@CurrentJobID", SqlDbType.BigInt).Value = currentjobid;
                            command.Parameters.Add("@JobState", SqlDbType.Int).Value = (int)TSAppReqStates.HostActive;
                            command.CommandText = "UPDATE CurrentJobs " + 
                                        "   SET  JobState=@JobState " +
                                        " WHERE  CurrentJobID=@CurrentJobID ";
                        
                            r = _SysEnv.DB.ExecuteNonQuery(command);
                            _SysEnv.DB.LogEvent(TSLogCategories.Development | TSLogCategories.Jobs,
                                                TSEnvironment.ResMgr.GetString("sCurrentJob"),
                                                "CurrentJobState vor SubTaskerzeugung aktualisieren.", deviceEntry.DeviceID, deviceEntry.Protocol.ToString());
                        }
                        else
                        {
                            // With zero subsets, control still falls through to the insert block,
                            // which then bulk-inserts an empty table.
                            _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Jobs,
                                    TSEnvironment.ResMgr.GetString("sCurrentJob"),
                                    "Job=" + job + "; JobPara=" + jobpara,
                                    deviceEntry.DeviceID, deviceEntry.Protocol.ToString(),
                                    "nichts zu tun", stopWatch2.ElapsedMilliseconds);
                        }
                        #endregion
                        stopWatch2.Stop();
                        _SysEnv.DB.LogEvent(TSLogCategories.Development | TSLogCategories.Jobs, TSEnvironment.ResMgr.GetString("sDebug"), "Ende Device CreateSubtask", 0, null, null, stopWatch2.ElapsedMilliseconds);
                        var stopWatch3 = new Stopwatch();
                        stopWatch3.Start();



                        
                        #region In DB-Table SubTaskNowToDo einfügen
                        _SysEnv.DB.LogEvent(TSLogCategories.Development | TSLogCategories.Jobs, TSEnvironment.ResMgr.GetString("sCurrentJob"), "Beginn InsertSubTasks");
        #region MultiInsert
                        var sw = new Stopwatch();
                        string TableName = "SubTasksNowToDo";
                        DataSet myDataSet = new DataSet();
                        // Reads the SubTasksNowToDo schema into a fresh DataSet; Clone copies the
                        // structure without rows, so new rows match the table's columns.
                        _SysEnv.DB.FillSchema(myDataSet, TableName, "SELECT * FROM " + TableName, false);
                        DataTable mytable = myDataSet.Tables[TableName].Clone();

                        foreach (TSSubSet subset in subsets)
                        {
                            sw.Restart();
                            DataRow row             = mytable.NewRow();
                            string datapara         = subset.SubData;

                            //TGroupList
                            string tgplist  = TSEnvironment.GetKeyValue("TGroupList", datapara);
                            if (!tgplist.Equals(""))
                            {
                                datapara        = TSEnvironment.UpdateParaString(datapara, "TGroupList=" + tgplist + ";", TSUpdateParaStringProcessingMode.Delete);
                            }
                            
                            // Merges ";DeviceID=" plus the device id into the parameters in Update
                            // mode, e.g. ";DeviceID=7" for device 7.
                            datapara        = TSEnvironment.UpdateParaString(datapara, datapara + ";DeviceID=" + deviceEntry.DeviceID.ToString(), TSUpdateParaStringProcessingMode.Update);
        
                            row["CurrentJobId"]   = currentjobid;
                            row["TimeOut"]        = timeOut;
                            row["DeviceID"]       = deviceEntry.DeviceID;
                            // Each subtask starts in HostRequest with RequestTime set to now; it
                            // takes the job id and timeout from the job, and the job type and
                            // priority from the subset.
                            row["JobState"]       = (int)TSAppReqStates.HostRequest;
                            row["Job"]            = subset.Job.ToString();
                            // The stored parameters get a trailing "; " on top of the merged
                            // string.
                            row["JobPara"]        = datapara + "; ";
                            row["Priority"]       = subset.Priority;
                            row["RequestTime"]    = DateTime.Now;
                            mytable.Rows.Add(row);
                            
                            anztot++;
                            anzsubtasks++;

                        }
                        _SysEnv.DB.LogEvent(TSLogCategories.Development | TSLogCategories.Jobs, TSEnvironment.ResMgr.GetString("sCurrentJob"), "Vor Bulk InsertSubTasks. Zeilen in Tabelle: " + mytable.Rows.Count.ToString(), 0, null, null, stopWatch3.ElapsedMilliseconds);
                        // Writes all of this device's rows in one bulk call; its result is only
                        // logged as the insert count.
                        r = _SysEnv.DB.bulkInsert(mytable, TSLogCategories.Development | TSLogCategories.Jobs, "Subtaks erzeugen");
                            
                        stopWatch3.Stop();
                        _SysEnv.DB.LogEvent(TSLogCategories.Development | TSLogCategories.Jobs, TSEnvironment.ResMgr.GetString("sCurrentJob"), "Ende InsertSubTasks. Anzahl=" + r.ToString(), 0, null, null, stopWatch3.ElapsedMilliseconds);
                     
#endregion MultiInsert
                        // Once the device's rows are written, clears the device-data DataSet and
                        // disposes the schema DataSet.
                        deviceData.DeviceDataSet.Clear();
                        myDataSet.Dispose();

        #endregion
                    }

                    // SubTasksTotal and SubTasksNotReady both receive anzsubtasks, so every new
                    // subtask starts as not ready.
                    command = _SysEnv.DB.CreateSqlCommand();
                    command.CommandType = CommandType.Text;
                    command.Parameters.Add("@CurrentJobID", SqlDbType.BigInt).Value = currentjobid;
                    command.Parameters.Add("@SubTasksTotal", SqlDbType.Int).Value = anzsubtasks;

                    // More than zero subtasks gives HostActive; zero with isEnded gives Failed;
                    // otherwise Ready. E.g. one device skipped for connect level and another with
                    // 3 subsets gives HostActive with 3.
                    if (anzsubtasks > 0)
                        { command.Parameters.Add("@JobState", SqlDbType.Int).Value = (int)TSAppReqStates.HostActive; }
                    else if (isEnded)
                        {command.Parameters.Add("@JobState", SqlDbType.Int).Value = (int)TSAppReqStates.Failed; }
                    else command.Parameters.Add("@JobState", SqlDbType.Int).Value = (int)TSAppReqStates.Ready;

                    command.CommandText = "UPDATE CurrentJobs " +
                                                "   SET  JobState=@JobState " +
                                                "       ,SubTasksTotal=@SubTasksTotal " +
                                                "       ,SubTasksNotReady=@SubTasksTotal " +
                                                " WHERE  CurrentJobID=@CurrentJobID ";
                    r = _SysEnv.DB.ExecuteNonQuery(command,TSLogCategories.Development | TSLogCategories.Jobs,"CurrentJob nach SubTaskerzeugung aktualisieren.");
                    _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Jobs, TSEnvironment.ResMgr.GetString("sCurrentJob"), anzsubtasks + " Subtasks erzeugt CurrentJobID=" + currentjobid.ToString() + "; Job=" + job + "; JobPara=" + jobpara, 0, null, null, ((DateTime.Now.Ticks - mystarttime)/10000));

                    
                    // Only a job that made nothing and had no failure updates SchedulerJobStates:
                    // matched through ReqID, it sets LastRun to now and copies the job state, and
                    // only when SubTasksNotReady is 0, which the update above has just set.
                    if (anzsubtasks == 0 && !isEnded)
                    {
                        //ermögliche evtl. end. Trigger-Jobs auszuführen
                        _SysEnv.DB.LogEvent(TSLogCategories.Development | TSLogCategories.Jobs, TSEnvironment.ResMgr.GetString("sDebug"), "nix zu tun. Aktualisieren Schedulerjobstate. Job=" + job + "; JobPara=" + jobpara);
                        
                        command = _SysEnv.DB.CreateSqlCommand();
                        command.CommandType = CommandType.Text;
                        command.Parameters.Add("@CurrentJobID", SqlDbType.BigInt).Value = currentjobid;
                        command.CommandText = "UPDATE SchedulerJobStates " + 
                                                "   SET LastRun=GETDATE() "+
                                                "      ,LastRunJobState=(SELECT JobState FROM CurrentJobs "+
                                                "                           WHERE CurrentJobID=@CurrentJobID "+
                                                "                           AND  SubTasksNotReady=0) "+
                                                " WHERE  SchedulerJobID IN (SELECT ReqID FROM CurrentJobs " +
                                                "    WHERE CurrentJobID=@CurrentJobID " +
                                                "      AND  SubTasksNotReady=0) ";

                         
                        r = _SysEnv.DB.ExecuteNonQuery(command,TSLogCategories.Development | TSLogCategories.Jobs,"CurrentJob aktualisieren. Es gab nichts zu tun.");
                        _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Jobs, TSEnvironment.ResMgr.GetString("sDebug"), "Schedulerjobstate " + r + " aktualisiert. Job=" + job + "; JobPara=" + jobpara + " CurrentJobID=" + currentjobid.ToString());
                    }

                    // The logged state mirrors the one written above: Failed if isEnded, else
                    // Ready.
                    if (anzsubtasks == 0)
                    {
                        var appreqstate = TSAppReqStates.Ready.ToString();
                        if (isEnded) { appreqstate = TSAppReqStates.Failed.ToString(); }
                        _SysEnv.DB.LogEvent(TSLogCategories.Message | TSLogCategories.Jobs, 
                                            TSEnvironment.ResMgr.GetString("sCurrentJob"), 
                                            "Job=" + job + "; JobPara=" + jobpara + " - nichts zu tun",
                                            0, null, appreqstate, ((DateTime.Now.Ticks - mystarttime) / 10000));
                    }

                    stopWatch1.Stop();
                    _SysEnv.DB.LogEvent(TSLogCategories.Development | TSLogCategories.Jobs, TSEnvironment.ResMgr.GetString("sDebug"), "Ende Job CreateSubtask", 0, null, null, stopWatch1.ElapsedMilliseconds);
                 
                }
                stopWatch.Stop();

                // The summary is logged only when at least one subtask was made.
                if (anztot > 0)
                {
                    _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Jobs, 
                        TSEnvironment.ResMgr.GetString("sDebug"),
                   $"{anztot} Subtasks erzeugt", 0, null, null, stopWatch.ElapsedMilliseconds);
                }
            }
            catch (Exception ex)
            {
                _SysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.Jobs,
                                    TSEnvironment.ResMgr.GetString("sException"),
                                    ex.ToString());
            }
            // Total number of subtask rows built across all jobs in this call.
            return anztot;
        }

 
    } //Ende TSSubTaskMaker
}
