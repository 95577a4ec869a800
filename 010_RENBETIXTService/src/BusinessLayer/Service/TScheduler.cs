/*
 * Runs one scheduling pass over the scheduler tables. Run fixes a scan interval reaching from the
 * end of the previous pass to now. readSchedulerJobs then expires and deletes stale subtasks and
 * current jobs, and loads the enabled scheduler jobs that have no active CurrentJobs row.
 * readFailedJobs queues retry subtasks for failed first attempts, and CheckSchedulerJobs computes
 * each loaded job's start time and inserts a CurrentJobs row through TSCurrentJobMaker. The scan
 * interval fields and the schedjobs DataSet are shared between these steps, so SetScanInterval and
 * readSchedulerJobs must run before CheckSchedulerJobs. A start time of DateTime(0) means "not
 * due".
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.Text;
using RENBETIX.TService.TerminalLayer.Models;

namespace RENBETIX.TService.BusinessLayer.Service
{
    using TSLogCategories = global::TService.TSLogCategories;
    using TSAppReqCmds = global::TService.TSAppReqCmds;

    public class TScheduler
    {
        /// <summary>
        /// End of the previous scan interval. It is seeded with the constructor's startTime and
        /// advanced by SetScanInterval, so consecutive passes cover adjoining time ranges.
        /// </summary>
        private DateTime _lastScheduleTime;
        /// <summary>
        /// Bounds of the current scan interval, read by the five-argument NextStartTimeforJob. They
        /// are only meaningful after SetScanInterval has run in this pass.
        /// </summary>
        private DateTime scanIntervalBegin;
        private DateTime scanIntervalEnd;
        private TSEnvironment sysEnv;
        private TSLogger logger;
        private TSSubTaskMaker subtaskmaker;
        /// <summary>
        /// Jobs loaded by readSchedulerJobs, with an added StartTime column that CheckSchedulerJobs
        /// fills. A new DataSet replaces it on every pass.
        /// </summary>
        private DataSet schedjobs;

        public TScheduler(DateTime startTime, TSLogger logger, TSEnvironment sysenv)
        {
            _lastScheduleTime = startTime;
            this.logger = logger;
            sysEnv = sysenv;
            sysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Jobs, TSEnvironment.ResMgr.GetString("sDebug"), "Konstruktor TScheduler");
        }

        /// <summary>
        /// Wandelt eine Uhrzeitangabe in ein DateTime um; bei ungültigem Format DateTime(0)
        /// </summary>
        public DateTime TimeString2DateTime(string timeString)
        {
            // Only a time of day is parsed, so the date part is the current day; "0830" matches
            // HHmm and gives today at 08:30. A string such as "0" matches none of the
            // two-digit-hour formats and leaves DateTime(0), which the callers treat as "no time
            // given".
            DateTime result = new DateTime(0L);
            string[] formats = new string[] { "HH:mm:ss", "HHmmss", "HHmm", "HH:mm" };
            timeString = timeString.Trim();
            try
            {
                result = DateTime.ParseExact(timeString, formats, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal);
            }
            catch (FormatException)
            {
            }
            return result;
        }

        public DateTime Run()
        {
            sysEnv.DB.LogEvent(TSLogCategories.Development | TSLogCategories.Jobs, TSEnvironment.ResMgr.GetString("sDebug"), "vor this.SetScanInterval()");
            SetScanInterval();
            sysEnv.DB.LogEvent(TSLogCategories.Development | TSLogCategories.Jobs, TSEnvironment.ResMgr.GetString("sDebug"), "vor this.readSchedulerJobs()");
            readSchedulerJobs();
            sysEnv.DB.LogEvent(TSLogCategories.Development | TSLogCategories.Jobs, TSEnvironment.ResMgr.GetString("sDebug"), "vor this.readFailedJobs()");
            // This runs after the cleanup in readSchedulerJobs, so subtasks whose timeout expired
            // in this pass already carry JobState -1 and can be retried in the same pass.
            readFailedJobs();
            sysEnv.DB.LogEvent(TSLogCategories.Development | TSLogCategories.Jobs, TSEnvironment.ResMgr.GetString("sDebug"), "vor this.CheckSchedulerJobs()");
            // readSchedulerJobs leaves schedjobs without tables when its Fill creates none. Then
            // nothing is checked and no subtasks are built in this pass.
            if (schedjobs.Tables.Count > 0)
            {
                CheckSchedulerJobs();
                sysEnv.DB.LogEvent(TSLogCategories.Development | TSLogCategories.Jobs, TSEnvironment.ResMgr.GetString("sDebug"), "vor this.subtaskmaker.MakeSubTasksNowToDo();");
                // Subtasks are built after CheckSchedulerJobs, so CurrentJobs rows inserted in
                // this pass are already in the table. A fresh TSSubTaskMaker is created each time.
                subtaskmaker = new TSSubTaskMaker(logger, sysEnv);
                subtaskmaker.MakeSubTasksNowToDo(null);
            }
            // The returned time is always two seconds after this pass ends, however many jobs were
            // found.
            return DateTime.Now.AddMilliseconds(2000d);
        }

        public void SetScanInterval()
        {
            scanIntervalBegin = _lastScheduleTime;
            // Now truncated to whole seconds by integer division of ticks; for example,
            // 10:15:07.830 becomes 10:15:07.
            scanIntervalEnd = new DateTime(TimeSpan.TicksPerSecond * (DateTime.Now.Ticks / TimeSpan.TicksPerSecond));
            // When now falls on a later date than the interval start, the end is clamped to the
            // midnight after the start, so one interval never spans two dates. For example, begin
            // 23:59:58 and now 00:00:03 the next day give end 00:00:00, and the next pass scans on
            // from there.
            if (!(scanIntervalEnd.Date <= scanIntervalBegin.Date))
            {
                scanIntervalEnd = scanIntervalBegin.Date.AddDays(1d);
            }
            _lastScheduleTime = scanIntervalEnd;
        }

        private void CheckSchedulerJobs()
        {
            string execTime, execLatestTime;
            DateTime lastRun;
            string timeFrom, timeTo;
            DateTime dateFrom, dateTo;
            int cycleSeconds, cycleSecondsOffset, dayList;
            long schedulerJobID = 0L;
            int timeOut;
            DateTime startTime;
            TSCurrentJobMaker jobMaker = new TSCurrentJobMaker(logger, sysEnv);
            int inserted = 0;
            // One try wraps the whole loop. An exception on any row, such as a DBNull CycleSeconds
            // failing the int cast or a missing StartTime column, is logged and skips the
            // remaining rows for this pass.
            try
            {
                sysEnv.DB.LogEvent(TSLogCategories.Development | TSLogCategories.Jobs, TSEnvironment.ResMgr.GetString("sDebug"), "CheckSchedulerJobs Anzahl:" + schedjobs.Tables["SchedulerJobs"].Rows.Count.ToString());
                foreach (DataRow row in schedjobs.Tables["SchedulerJobs"].Rows)
                {
                    cycleSeconds = (int)row["CycleSeconds"];
                    cycleSecondsOffset = 0;
                    if (!row.IsNull("CycleSecondsOffSet"))
                    {
                        cycleSecondsOffset = (int)row["CycleSecondsOffSet"];
                    }
                    schedulerJobID = Convert.ToInt64(row["SchedulerJobID"]);
                    // A 30-second default applies to the cyclic path. On the ExecTime path the out
                    // parameter of NextStartTimeforJob overwrites this value, including any
                    // TimeOut stored in the row.
                    timeOut = 30;
                    if (!row.IsNull("TimeOut"))
                    {
                        timeOut = (int)row["TimeOut"];
                    }
                    if (!row.IsNull("ExecTime"))
                    {
                        execTime = ((string)row["ExecTime"]).Trim();
                    }
                    else
                    {
                        // "0" marks a job without a fixed execution time and selects the cyclic
                        // calculation below. ExecTime is trimmed before that comparison;
                        // ExecLatestTime is not, but TimeString2DateTime trims its input anyway.
                        execTime = "0";
                    }
                    if (!row.IsNull("ExecLatestTime"))
                    {
                        execLatestTime = (string)row["ExecLatestTime"];
                    }
                    else
                    {
                        execLatestTime = "0";
                    }
                    if (row.IsNull("LastRun"))
                    {
                        // DateTime(0) stands for a job that has never run; the cyclic calculation
                        // then starts it immediately.
                        lastRun = new DateTime(0L);
                    }
                    else
                    {
                        lastRun = (DateTime)row["LastRun"];
                    }
                    if (!row.IsNull("TimeFrom"))
                    {
                        timeFrom = (string)row["TimeFrom"];
                    }
                    else
                    {
                        // These defaults make the cyclic window cover the whole day.
                        timeFrom = "00:00";
                    }
                    if (!row.IsNull("TimeTo"))
                    {
                        timeTo = (string)row["TimeTo"];
                    }
                    else
                    {
                        timeTo = "23:59";
                    }

                    if (!execTime.Equals("0"))
                    {
                        // Fixed-time path: the job is due once between ExecTime and
                        // ExecLatestTime.
                        startTime = NextStartTimeforJob(schedulerJobID, execTime, execLatestTime, lastRun, out timeOut);
                    }
                    else
                    {
                        startTime = NextStartTimeforJob(timeFrom, timeTo, cycleSeconds, cycleSecondsOffset, lastRun);
                    }

                    if (row.IsNull("DayList"))
                    {
                        // 511 has bits 0 to 8 set, which covers every value 1 << DayOfWeek can
                        // produce (Sunday is bit 0, Saturday bit 6). A missing DayList therefore
                        // allows every day.
                        dayList = 511;
                    }
                    else
                    {
                        dayList = (int)row["DayList"];
                    }
                    // Wochentag nicht freigegeben
                    if ((dayList & 1 << (int)startTime.DayOfWeek) == 0)
                    {
                        // Example: DayList 62 (bits 1 to 5) admits Monday to Friday, so a start
                        // time on Saturday (bit 6) is reset here. A start time that is already
                        // DateTime(0) falls on a Monday and is tested against bit 1, but it stays
                        // zero either way.
                        startTime = new DateTime(0L);
                    }

                    if (row["DateFrom"] == DBNull.Value)
                    {
                        // Missing bounds default to a year before or after now, a range any start
                        // time near now satisfies.
                        dateFrom = DateTime.Now.AddDays(-365d);
                    }
                    else
                    {
                        dateFrom = (DateTime)row["DateFrom"];
                    }
                    if (row["DateTo"] == DBNull.Value)
                    {
                        dateTo = DateTime.Now.AddDays(365d);
                    }
                    else
                    {
                        dateTo = (DateTime)row["DateTo"];
                    }
                    if (startTime.Ticks < dateFrom.Ticks)
                    {
                        startTime = new DateTime(0L);
                    }
                    // The extra day makes DateTo inclusive: with DateTo at midnight, start times
                    // up to the following midnight still pass.
                    if (startTime.Ticks > dateTo.AddDays(1d).Ticks)
                    {
                        startTime = new DateTime(0L);
                    }

                    // The StartTime column is the one readSchedulerJobs adds. Only the in-memory
                    // DataSet is changed here.
                    row["StartTime"] = startTime;
                    string job = row["Job"].ToString().Trim();
                    string jobPara = row["JobPara"].ToString().Trim();
                    int priority;
                    if (row.IsNull("Priority"))
                    {
                        // Rows without a priority are inserted with priority 50.
                        priority = 50;
                    }
                    else
                    {
                        priority = (int)row["Priority"];
                    }

                    if (startTime.Ticks > 0L)
                    {
                        sysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Jobs, TSEnvironment.ResMgr.GetString("sDebug"), "SchedulerJob=" + row["Job"].ToString().Trim() + "; Startzeit=" + startTime.ToString(), 0, null, TSEnvironment.ResMgr.GetString("sRequested"), 0L);
                        // The SchedulerJobID becomes the CurrentJobs ReqID. That row keeps this
                        // job out of readSchedulerJobs' selection while its JobState is 0, 1, 2 or
                        // 4.
                        inserted = jobMaker.Insert(schedulerJobID, job, jobPara, priority, timeOut, startTime);
                        if (inserted > 0)
                        {
                            sysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Jobs, TSEnvironment.ResMgr.GetString("sCurrentJob"), "Job=" + job + "; JobPara=" + jobPara + "; SchedulerJobID=" + schedulerJobID.ToString() + "; Priority=" + priority.ToString(), 0, null, TSEnvironment.ResMgr.GetString("sSetRequested"), 0L);
                        }
                    }
                    else
                    {
                        sysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Jobs, TSEnvironment.ResMgr.GetString("sCurrentJob"), "Job=" + job + "; JobPara=" + jobPara + "; SchedulerJobID=" + schedulerJobID.ToString() + "; Priority=" + priority.ToString(), 0, null, TSEnvironment.ResMgr.GetString("sNotRequested"), 0L);
                    }
                }
            }
            catch (Exception ex)
            {
                sysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.Jobs, TSEnvironment.ResMgr.GetString("sException"), ex.ToString());
            }
        }

        private void readSchedulerJobs()
        {
            // Records the time of this check in static TSEnvironment state before any cleanup
            // runs.
            TSEnvironment.lastCheckSchedulerJobs = DateTime.Now;
            string sql;
            int affected;
            SqlCommand cmd = sysEnv.DB.CreateSqlCommand();
            cmd.CommandType = CommandType.Text;
            cmd.Parameters.Add("@DelMinutes", SqlDbType.Int).Value = sysEnv.delSubTaskTimeOutMinutes;
            // A subtask is deleted only when its RequestTime is older than both
            // delSubTaskTimeOutMinutes and its own TimeOut in seconds. For example, with 60
            // minutes and a TimeOut of 7200, a row survives until it is two hours old.
            cmd.CommandText = "DELETE FROM SubTasksNowToDo WHERE RequestTime<DATEADD(mi,-@DelMinutes,Getdate())   AND RequestTime < DATEADD(ss,-TimeOut,getdate())";
            affected = sysEnv.DB.ExecuteNonQuery(cmd);
            if (affected > 0)
            {
                sysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.System | TSLogCategories.Jobs, TSEnvironment.ResMgr.GetString("sDebug"), "Tabelle SubTasksNowToDo: " + affected.ToString() + " SubTasksNowToDo älter als " + sysEnv.delSubTaskTimeOutMinutes.ToString() + " Minuten gelöscht.");
            }
            cmd.Dispose();

            cmd = sysEnv.DB.CreateSqlCommand();
            cmd.CommandType = CommandType.Text;
            cmd.Parameters.Add("@JobState", SqlDbType.Int).Value = -1;
            // Started subtasks whose StartTime is more than TimeOut seconds ago are set to -1 with
            // EndTime now. Rows in state 4 or -1 are skipped, so this update does not overwrite
            // the 4 that readFailedJobs sets or touch already-failed rows again.
            cmd.CommandText = "UPDATE SubTasksNowToDo SET JobState = @JobState,     EndTime = GETDATE()   WHERE StartTime<DATEADD(ss,-Timeout,Getdate())   AND JobState != " + 4.ToString() + "  AND JobState != " + (-1).ToString();
            affected = sysEnv.DB.ExecuteNonQuery(cmd);
            if (affected > 0)
            {
                sysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.System | TSLogCategories.Jobs, TSEnvironment.ResMgr.GetString("sDebug"), "Tabelle SubTasksNowToDo: " + affected.ToString() + " begonnene SubTasksNowToDo mit abgelaufenem TimeOut auf Failed gesetzt (Repeating-Tasks ignoriert).");
            }
            cmd.Dispose();

            cmd = sysEnv.DB.CreateSqlCommand();
            cmd.CommandType = CommandType.Text;
            cmd.Parameters.Add("@JobState", SqlDbType.Int).Value = -1;
            // CurrentJobs in state 1, 2 or 4 that have no SubTasksNowToDo rows left are set to -1.
            // Running this after the subtask delete catches jobs whose subtasks were removed in
            // this same pass.
            cmd.CommandText = " UPDATE CurrentJobs  SET JobState = @JobState WHERE   (   Jobstate=" + 1.ToString() + "   OR Jobstate=" + 2.ToString() + "   OR Jobstate=" + 4.ToString() + " )   AND CurrentJobID NOT IN (SELECT CurrentJobID FROM SubTasksNowToDo) ";
            affected = sysEnv.DB.ExecuteNonQuery(cmd);
            if (affected > 0)
            {
                sysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.System | TSLogCategories.Jobs, TSEnvironment.ResMgr.GetString("sDebug"), "Tabelle CurrentJobs: Status für " + affected.ToString() + " CurrentJobs ohne SubTasks akutalisiert.");
            }
            cmd.Dispose();

            cmd = sysEnv.DB.CreateSqlCommand();
            cmd.Parameters.Add("@DelMinutes", SqlDbType.Int).Value = sysEnv.delSubTaskTimeOutMinutes;
            // Removes CurrentJobs older than delSubTaskTimeOutMinutes that have no subtasks left.
            // SqlCommand defaults to CommandType.Text, which this statement relies on.
            cmd.CommandText = "DELETE FROM CurrentJobs  WHERE RequestTime<DATEADD(mi,-@DelMinutes,Getdate())   AND CurrentJobID NOT IN (SELECT CurrentJobID FROM SubTasksNowToDo) ";
            affected = sysEnv.DB.ExecuteNonQuery(cmd);
            if (affected > 0)
            {
                sysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.System | TSLogCategories.Jobs, TSEnvironment.ResMgr.GetString("sDebug"), "Tabelle CurrentJobs: " + affected.ToString() + " CurrentJobs älter als " + sysEnv.delSubTaskTimeOutMinutes.ToString() + " Minuten und ohne Subtasks gelöscht.");
            }

            int fillResult = -1;
            // Selects enabled jobs (Disabled null or 0) that have a schedulerjobstates row through
            // the inner join. It excludes any job whose ID appears as a CurrentJobs ReqID in
            // JobState 0, 1, 2 or 4, so a queued job is not queued again while active.
            sql = "SELECT j.*, s.LastRun, s.LastRunJobState FROM SchedulerJobs j, schedulerjobstates s  WHERE j.SchedulerJobID NOT IN     (SELECT ReqID FROM CurrentJobs        WHERE JobState=" + 0.ToString() + "         OR  JobState=" + 1.ToString() + "         OR  JobState=" + 2.ToString() + "         OR  JobState=" + 4.ToString() + "     )    AND ISNULL(Disabled,0)=0    AND j.schedulerjobid = s.schedulerjobid";
            schedjobs = new DataSet();
            fillResult = sysEnv.DB.Fill(schedjobs, "SchedulerJobs", sql);
            sysEnv.DB.LogEvent(TSLogCategories.Development | TSLogCategories.Jobs, TSEnvironment.ResMgr.GetString("sDebug"), "Returncode da.Fill(this.schedjobs, 'SchedulerJobs')=" + fillResult.ToString());
            try
            {
                // A negative Fill result or a missing table is logged as an error. Otherwise, a
                // StartTime column is added when the query did not return one, so
                // CheckSchedulerJobs has a column to write into.
                if (fillResult >= 0 && schedjobs.Tables["SchedulerJobs"] != null)
                {
                    if (fillResult >= 0 && schedjobs.Tables[0].Columns.IndexOf("StartTime") < 0)
                    {
                        schedjobs.Tables["SchedulerJobs"].Columns.Add(new DataColumn("StartTime", Type.GetType("System.DateTime")));
                    }
                }
                else
                {
                    sysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.SQL | TSLogCategories.Jobs, TSEnvironment.ResMgr.GetString("sTableNotFound"), "Tabelle SchedulerJobs nicht gefunden. Fillreturncode=" + fillResult.ToString());
                }
            }
            catch (Exception ex)
            {
                sysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.SQL | TSLogCategories.Jobs, TSEnvironment.ResMgr.GetString("sException"), ex.ToString());
                // On failure, the DataSet's schema is written to SchedulerSchema.xml.
                writeSchedJobsToXml(schedjobs);
            }

            try
            {
                cmd.Dispose();
                cmd = sysEnv.DB.CreateSqlCommand();
                cmd.CommandType = CommandType.Text;
                // Adds a state row for each scheduler job that lacks one. This runs after the
                // Fill, so the inner join leaves a new job out of this pass; it can be loaded from
                // the next pass on.
                cmd.CommandText = "insert into schedulerjobStates (schedulerjobid)   select schedulerjobid from schedulerjobs     where schedulerjobid NOT IN (select schedulerjobid from schedulerjobstates);";
                affected = sysEnv.DB.ExecuteNonQuery(cmd);
                if (affected > 0)
                {
                    sysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Jobs, TSEnvironment.ResMgr.GetString("sDebug"), "Tabelle SchedulerJobstates: " + affected.ToString() + " Zeilen eingefügt");
                }
            }
            catch (Exception ex)
            {
                sysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.SQL | TSLogCategories.Jobs, TSEnvironment.ResMgr.GetString("sException"), ex.ToString());
            }
        }

        private void readFailedJobs()
        {
            string sql;
            int retriesCreated = 0;
            int fillResult = -1;
            DataSet failedJobs = new DataSet();
            SqlCommand cmd = sysEnv.DB.CreateSqlCommand();
            // Selects failed first-attempt subtasks (JobState -1, TrialNo 1) whose CurrentJob has
            // fewer than maxSubTaskTrials trials and JobState -1 or 100, excluding SetToDevice
            // jobs. A retry inserted below gets TrialNo Trials + 1, which is at least 2 when
            // Trials started at 1 as Insert sets it, so retries are not picked up again here.
            sql = "select distinct s.*, c.trials from subtasksnowtodo s, currentjobs c   where s.JobState = -1     and s.TrialNo = 1     and s.currentjobid = c.currentjobid     and c.trials < " + sysEnv.maxSubTaskTrials.ToString() + "    and (c.JobState = -1 OR c.JobState = 100)     and s.job != '" + TSAppReqCmds.SetToDevice.ToString().Trim() + "';";
            fillResult = sysEnv.DB.Fill(failedJobs, "FailedJobs", sql);
            if (failedJobs.Tables["FailedJobs"] != null)
            {
                foreach (DataRow row in failedJobs.Tables["FailedJobs"].Rows)
                {
                    // Each row has its own try, so a failing row is logged and the remaining rows
                    // are still processed.
                    try
                    {
                        long subTaskID = Convert.ToInt64(row["SubTaskID"]);
                        long currentJobID = Convert.ToInt64(row["CurrentJobID"]);
                        string job = row["Job"].ToString().Trim();
                        string jobPara = row["JobPara"].ToString().Trim();
                        int deviceID = Convert.ToInt32(row["DeviceID"]);
                        int priority = Convert.ToInt32(row["Priority"]);
                        int timeOut = Convert.ToInt32(row["TimeOut"]);
                        int trials = Convert.ToInt32(row["Trials"]);
                        // A retry is made only when the device's ConnectLevel is at least 50 or
                        // the priority is at least 100. Otherwise the row stays unchanged and is
                        // selected again on a later pass.
                        if (TSTerminal.ConnectLevel(deviceID, sysEnv, logger) >= 50L || priority >= 100)
                        {
                            cmd.Dispose();
                            cmd = sysEnv.DB.CreateSqlCommand();
                            cmd.CommandType = CommandType.Text;
                            cmd.Parameters.Add("@SubTaskID", SqlDbType.BigInt).Value = subTaskID;
                            // Setting the failed subtask to 4 takes it out of this query's
                            // JobState -1 filter and out of the timeout update in
                            // readSchedulerJobs, so one failure yields one retry.
                            cmd.Parameters.Add("@JobState", SqlDbType.Int).Value = 4;
                            cmd.CommandText = "UPDATE SubTasksNowToDo  SET JobState = @JobState WHERE SubTaskID = @SubTaskID;";
                            sysEnv.DB.ExecuteNonQuery(cmd, TSLogCategories.Debug | TSLogCategories.SQL | TSLogCategories.Jobs, "Wiederhole SubTask");
                            cmd.Dispose();

                            cmd = sysEnv.DB.CreateSqlCommand();
                            cmd.CommandType = CommandType.Text;
                            cmd.Parameters.Add("@CurrentJobID", SqlDbType.BigInt).Value = currentJobID;
                            cmd.Parameters.Add("@JobState", SqlDbType.Int).Value = 4;
                            // The stored Trials is incremented only when the CurrentJob is not
                            // already in state 4 or 2. The local trials value below is incremented
                            // in every case.
                            cmd.CommandText = "UPDATE CurrentJobs  SET JobState = @JobState    ,Trials=Trials+1    ,ProgressPercent=0 WHERE CurrentJobID = @CurrentJobID  AND JobState != @JobState  AND JobState != " + 2.ToString() + "; \r\n";
                            sysEnv.DB.ExecuteNonQuery(cmd, TSLogCategories.Debug | TSLogCategories.SQL | TSLogCategories.Jobs, "CurrentJob auf Wiederholen setzen");
                            cmd.Dispose();

                            cmd = sysEnv.DB.CreateSqlCommand();
                            cmd.CommandType = CommandType.Text;
                            cmd.Parameters.Add("@CurrentJobID", SqlDbType.BigInt).Value = currentJobID;
                            cmd.Parameters.Add("@Job", SqlDbType.Char).Value = job;
                            // The parameter string, and a copy with ";SubTaskID=<id>" appended,
                            // are passed to TSEnvironment.UpdateParaString in Update mode. Its
                            // result is what the new subtask carries as JobPara.
                            jobPara = TSEnvironment.UpdateParaString(jobPara, jobPara + ";SubTaskID=" + subTaskID.ToString(), TSUpdateParaStringProcessingMode.Update);
                            cmd.Parameters.Add("@JobPara", SqlDbType.Char).Value = jobPara;
                            cmd.Parameters.Add("@Priority", SqlDbType.Int).Value = priority;
                            cmd.Parameters.Add("@TimeOut", SqlDbType.Int).Value = timeOut;
                            cmd.Parameters.Add("@DeviceID", SqlDbType.Int).Value = deviceID;
                            cmd.Parameters.Add("@JobState", SqlDbType.Int).Value = 0;
                            trials++;
                            cmd.Parameters.Add("@Trials", SqlDbType.Int).Value = trials;
                            // One batch inserts the retry subtask with JobState 0 and raises the
                            // CurrentJob's SubTasksTotal and SubTasksNotReady counters by one
                            // each, in step with the added row.
                            cmd.CommandText = "INSERT INTO SubTasksNowToDo  (CurrentJobID, Job, JobPara, Priority, TimeOut, DeviceID, JobState, RequestTime, TrialNo) VALUES  (@CurrentJobID, @Job, @JobPara, @Priority, @TimeOut, @DeviceID, @JobState, Getdate(), @Trials);UPDATE CurrentJobs  SET SubTasksTotal = SubTasksTotal + 1    ,SubTasksNotReady = SubTasksNotReady + 1 WHERE CurrentJobID = @CurrentJobID;";
                            int insertedRows = sysEnv.DB.ExecuteNonQuery(cmd, TSLogCategories.Debug | TSLogCategories.SQL | TSLogCategories.Jobs, "baue Subtask");
                            // Counted for each attempted insert, before insertedRows is checked.
                            retriesCreated++;
                            if (insertedRows > 0)
                            {
                                sysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sCurrentJob"), "Wiederholung für Job=" + job.Trim() + " erzeugt; JobPara=" + jobPara + "; CurrentJobID=" + currentJobID.ToString() + "; Trials=" + trials.ToString(), deviceID, null);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        sysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sException"), "Erstellen Wiederholungssubtask. " + ex.ToString());
                    }
                }
            }
            else
            {
                sysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.SQL, TSEnvironment.ResMgr.GetString("sNoData"), "FailJobs nicht im DataSet gefunden");
            }
            if (retriesCreated > 0)
            {
                sysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.System, TSEnvironment.ResMgr.GetString("sCurrentJob"), retriesCreated.ToString() + " WiederholungsSubtasks erstellt.");
            }
        }

        private void writeSchedJobsToXml(DataSet schedjobs)
        {
            // Serialises only the schema, not the rows, into a string for sysEnv.WriteFile. Any
            // error is swallowed, so nothing is thrown back into the catch block in
            // readSchedulerJobs.
            try
            {
                StringBuilder builder = new StringBuilder();
                StringWriter writer = new StringWriter(builder);
                schedjobs.WriteXmlSchema(writer);
                sysEnv.WriteFile("SchedulerSchema.xml", writer.ToString());
            }
            catch (Exception)
            {
            }
        }

        public DateTime NextStartTimeforJob(string sTimeFrom, string sTimeTo, int CycleSeconds, int CycleSecondsOffset, DateTime lastRun)
        {
            // Uses the current scan interval fields, so SetScanInterval must have run first in
            // this pass.
            return NextStartTimeforJob(scanIntervalBegin, scanIntervalEnd, sTimeFrom, sTimeTo, CycleSeconds, CycleSecondsOffset, lastRun);
        }

        public DateTime NextStartTimeforJob(DateTime IntervallBegin, DateTime IntervallEnd, string sTimeFrom, string sTimeTo, int CycleSeconds, int CycleSecondsOffset, DateTime lastRun)
        {
            DateTime nextStart;
            DateTime timeFrom = TimeString2DateTime(sTimeFrom);
            // The offset shifts the window start and with it the whole cycle grid. For example,
            // TimeFrom 08:00, offset 300 and cycle 900 give slots at 08:05, 08:20 and 08:35.
            timeFrom = timeFrom.AddSeconds(CycleSecondsOffset);
            DateTime timeTo = TimeString2DateTime(sTimeTo);
            if (timeTo < timeFrom)
            {
                // A TimeTo earlier than TimeFrom means the window crosses midnight; 22:00 to 02:00
                // becomes 22:00 today to 02:00 tomorrow.
                timeTo = timeTo.AddHours(24d);
            }
            sysEnv.DB.LogEvent(TSLogCategories.Development | TSLogCategories.Jobs, TSEnvironment.ResMgr.GetString("sDebug"), "timeFrom=" + timeFrom.ToString() + "; timeTo=" + timeTo.ToString() + "; IntervallBegin=" + IntervallBegin.ToString() + "; IntervallEnd=" + IntervallEnd.ToString() + "; CycleSeconds=" + CycleSeconds.ToString());
            // No overlap between the window and the scan interval means the job is not due. The
            // non-short-circuit | evaluates both comparisons, which have no side effects.
            if (timeTo < IntervallBegin | IntervallEnd < timeFrom)
            {
                return new DateTime(0L);
            }
            if (IntervallBegin < timeFrom)
            {
                IntervallBegin = timeFrom;
            }
            if (timeTo < IntervallEnd)
            {
                IntervallEnd = timeTo;
            }
            // Aligns to the last cycle slot at or before the clamped interval end, counting whole
            // seconds from timeFrom. For example, timeFrom 08:00, cycle 900 and end 08:47:10 give
            // 2830 s, remainder 130 and nextStart 08:45:00. A CycleSeconds of 0 makes % throw
            // DivideByZeroException.
            long remainder = (IntervallEnd.Ticks / TimeSpan.TicksPerSecond - timeFrom.Ticks / TimeSpan.TicksPerSecond) % CycleSeconds;
            long nextStartSeconds = IntervallEnd.Ticks / TimeSpan.TicksPerSecond - remainder;
            nextStart = new DateTime(nextStartSeconds * TimeSpan.TicksPerSecond);
            if (lastRun == new DateTime(0L))
            {
                // A job that has never run starts now instead of at the slot.
                nextStart = DateTime.Now;
                sysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Jobs, TSEnvironment.ResMgr.GetString("sDebug"), "Job noch nie ausgeführt. Jetzt starten; timeFrom=" + timeFrom.ToString() + "; timeTo=" + timeTo.ToString() + "; IntervallBegin=" + IntervallBegin.ToString() + "; IntervallEnd=" + IntervallEnd.ToString() + "; CycleSeconds=" + CycleSeconds.ToString() + "; lastRun=" + lastRun.ToString() + "; nextStart=" + nextStart.ToString());
            }
            // If the last run lies more than one cycle plus the offset before the clamped interval
            // begin, a slot was missed and the job starts now. For a never-run job this check also
            // holds, so it stays at now.
            if (lastRun.AddSeconds(CycleSeconds).AddSeconds(CycleSecondsOffset) < IntervallBegin)
            {
                sysEnv.DB.LogEvent(TSLogCategories.Development | TSLogCategories.Jobs, TSEnvironment.ResMgr.GetString("sDebug"), "TimeFrom erreicht. Jetzt starten; timeFrom=" + timeFrom.ToString() + "; timeTo=" + timeTo.ToString() + "; IntervallBegin=" + IntervallBegin.ToString() + "; IntervallEnd=" + IntervallEnd.ToString() + "; CycleSeconds=" + CycleSeconds.ToString() + "; lastRun=" + lastRun.ToString() + "; nextStartNormal=" + nextStart.ToString() + "; nextStartSofort=" + DateTime.Now.ToString());
                nextStart = DateTime.Now;
            }
            // A slot is returned only if it lies strictly after the interval begin, so each slot
            // fires in the one pass whose interval contains it. With nextStart 08:45:00, a begin
            // of 08:44:58 returns it, while a begin of 08:47:08 gives DateTime(0).
            if (IntervallBegin < nextStart)
            {
                sysEnv.DB.LogEvent(TSLogCategories.Development | TSLogCategories.Jobs, TSEnvironment.ResMgr.GetString("sDebug"), "NextStart berechnet. timeFrom=" + timeFrom.ToString() + "; timeTo=" + timeTo.ToString() + "; IntervallBegin=" + IntervallBegin.ToString() + "; IntervallEnd=" + IntervallEnd.ToString() + "; CycleSeconds=" + CycleSeconds.ToString() + "; nextStart=" + nextStart.ToString());
                return nextStart;
            }
            sysEnv.DB.LogEvent(TSLogCategories.Development | TSLogCategories.Jobs, TSEnvironment.ResMgr.GetString("sDebug"), "nicht fällig. timeFrom=" + timeFrom.ToString() + "; timeTo=" + timeTo.ToString() + "; IntervallBegin=" + IntervallBegin.ToString() + "; IntervallEnd=" + IntervallEnd.ToString() + "; CycleSeconds=" + CycleSeconds.ToString() + "; nextStart=" + nextStart.ToString());
            return new DateTime(0L);
        }

        private DateTime NextStartTimeforJob(long schedulerJobID, string execTime, string execLatestTime, DateTime lastrun, out int timeOut)
        {
            DateTime nextStart;
            DateTime execStart = TimeString2DateTime(execTime);
            DateTime execLatest = TimeString2DateTime(execLatestTime);
            DateTime now = DateTime.Now;
            // An ExecLatestTime earlier than ExecTime rolls over to the next day. DateTime(0),
            // from "0" or an unparsable value, is excluded from this.
            if (execLatest < execStart && !execLatest.Equals(new DateTime(0L)))
            {
                execLatest = execLatest.AddHours(24d);
            }
            if (execLatest.Equals(new DateTime(0L)))
            {
                // Without a latest time, the window and the returned timeout are one hour;
                // ExecTime 06:00 gives a window of 06:00 to 07:00 and timeOut 3600.
                timeOut = 3600;
                execLatest = execStart.AddSeconds(timeOut);
            }
            else
            {
                TimeSpan remaining = execLatest - now;
                // Otherwise the timeout is the number of seconds left until ExecLatestTime; at
                // 06:20 with a latest time of 07:00 it is 2400. It turns negative once the window
                // has passed, but the job is then not due.
                timeOut = (int)(remaining.Ticks / TimeSpan.TicksPerSecond);
            }
            sysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Jobs, TSEnvironment.ResMgr.GetString("sDebug"), "execTime=" + execStart.ToString() + "; execLatestTime=" + execLatest.ToString() + "; timeOut=" + timeOut.ToString());
            // The job is due only inside the window, and only if LastRun is earlier than today's
            // ExecTime. A run recorded at or after ExecTime today makes it not due.
            if (execStart <= now && now <= execLatest && lastrun < execStart)
            {
                string sql;
                int fillResult = -1;
                // Looks for an unfinished CurrentJobs row for this scheduler job, requested within
                // the window, with the bounds written as invariant ISO-style literals. A positive
                // Fill result means such a row exists, so the job is not started again.
                sql = "SELECT * FROM dbo.CurrentJobs  WHERE ReqID = " + schedulerJobID.ToString().Trim() + "  AND Progresspercent < 100  AND Endtime IS NULL   AND RequestTime BETWEEN '" + execStart.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture) + "' AND '" + execLatest.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture) + "';";
                DataSet currentJobs = new DataSet();
                fillResult = sysEnv.DB.Fill(currentJobs, "CurrentJobs", sql);
                if (fillResult > 0)
                {
                    nextStart = new DateTime(0L);
                }
                else
                {
                    nextStart = now;
                }
            }
            else
            {
                nextStart = new DateTime(0L);
            }
            return nextStart;
        }
    }
}
