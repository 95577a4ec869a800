/*
 * Takes pending device subtasks from the SubTasksNowToDo table one at a time, runs each against a
 * cached terminal object and writes the outcome back to SubTasksNowToDo, CurrentJobs and
 * SchedulerJobStates. Run loops until stop is set and calls RunNextSubTask, which selects the top
 * row in state 0, claims it, makes sure _Terminal matches the row's DeviceID through
 * CheckTerminalObject, and then either cancels the subtask for a poor connection or hands it to
 * RunSubTask. RunSubTask connects to the terminal and branches on the job name; some jobs queue
 * follow-up jobs through buildGetTENotEofJob and buildCurrentJob, which read nextSubTaskRow and so
 * only work while RunNextSubTask is processing that row. After the run the subtask is marked -1 or
 * 101, successful rows are deleted, and the parent job's counters, progress and final state are
 * recomputed. _Terminal is kept between passes and is dropped after an exception, a device change
 * or about 60 seconds of age.
 */
using System;
using System.Text;
using System.Diagnostics;
using System.Threading;
using System.Data;
using System.Data.SqlClient;
using System.Security.AccessControl;

using RENBETIX.TService.TerminalLayer.Models;
using RENBETIX.TService.TerminalLayer.Models.Time;
using RENBETIX.TService.TerminalLayer.Services;
using RENBETIX.TService.PersistenceLayer.Service;
using TService;

namespace RENBETIX.TService.BusinessLayer.Service
{
	/// <summary>
	/// TSSubTaskHandler - holen und starten anstehender Subtasks
	/// </summary>
	public class TSSubTaskHandler
	{
		#region " Member Variablen/Deklarationen "
		/// <summary>
		/// Volatile so that another thread can set it and the Run loop sees the change at its next
		/// check; a pass already inside RunNextSubTask runs to its end before the loop exits.
		/// </summary>
		public volatile bool stop= false;
		private TSLogger logger;
		private TSEnvironment sysEnv;
		/// <summary>
		/// Set at the start of every pass of Run, before RunNextSubTask, so it holds the time the
		/// current or most recent pass began.
		/// </summary>
		public DateTime LastRunTime = DateTime.Now;
		/// <summary>
		/// Counts consecutive empty polls, each of which slept 250 ms in RunNextSubTask; it is
		/// logged and reset to 0 as soon as a pass finds a subtask again.
		/// </summary>
		private int lastWaitDuration = 0;
        /// <summary>
        /// Replaced by a new instance on every buildCurrentJob call.
        /// </summary>
        private TSCurrentJobMaker jobmaker;
		/// <summary>
		/// Terminal object cached across passes; reused while the DeviceID matches and it is under
		/// 60 seconds old, null when none is built, after DeInitTerminalObject or when building
		/// failed.
		/// </summary>
		TSTerminal _Terminal=null;
        /// <summary>
        /// Kept as fields rather than locals because buildCurrentJob and buildGetTENotEofJob read
        /// Priority, TimeOut and CurrentJobID of the subtask being processed from nextSubTaskRow.
        /// </summary>
        private DataSet nextSubTaskData;
        private DataRow nextSubTaskRow;
		#endregion

		#region " Methoden "
		/// <summary>
		/// Only stores the logger and environment; no database access happens here, and the
		/// terminal is built lazily on the first subtask.
		/// </summary>
		public TSSubTaskHandler(TSLogger logger, TSEnvironment sysenv)
		{
			this.logger = logger;
			sysEnv = sysenv;
		}

		/// <summary>
		/// Thread body: repeats RunNextSubTask until stop is set, logging start and stop through
		/// sysEnv.DB.
		/// </summary>
		public void Run()
		{
			try
			{
				// Any exception thrown before the loop or by the stop logging falls to the outer
				// catch and goes to the Windows event log under the source TService.
				sysEnv.DB.LogEvent(TSLogCategories.Message | TSLogCategories.System,TSEnvironment.ResMgr.GetString("sStarted"),"TSSubTaskHandler");
				Stopwatch PerfCounter = new Stopwatch();
				while (!stop)
				{
					LastRunTime = DateTime.Now;
					long cstart = LastRunTime.Ticks;
                    // Also published in the static TSEnvironment field so other code can see when
                    // subtasks were last polled.
                    TSEnvironment.lastCheckSubTasksToRun = LastRunTime;
					try
					{
						// Times one whole pass; the elapsed milliseconds are passed to the debug
						// log entry below.
						PerfCounter.Restart();
						RunNextSubTask();
						sysEnv.DB.LogEvent(TSLogCategories.Development | TSLogCategories.System, TSEnvironment.ResMgr.GetString("sDebug"), "RunNextSubTask verarbeitet", 0, null, null, PerfCounter.ElapsedMilliseconds);
					}
					catch (Exception e2)
					{
						sysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.System, TSEnvironment.ResMgr.GetString("sException"), $"{e2}");
						// Dropping the terminal after a failed pass makes CheckTerminalObject
						// build a fresh one on the next subtask instead of reusing an object in an
						// unknown state; the 500 ms sleep keeps a repeating failure from spinning
						// the loop.
						DeInitTerminalObject();
						Thread.Sleep(500);
					}
				}

				// Runs once after stop was seen; the Disposed check avoids calling DisConnect on a
				// terminal that was already disposed.
				if(_Terminal != null && !_Terminal.Disposed)
				{
					_Terminal.DisConnect();
				}

				sysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.System,TSEnvironment.ResMgr.GetString("sStopped"),"TSSubTaskHandler");
			}
			catch(Exception e)
			{
				EventLog.WriteEntry("TService", "TSSubTaskHandler: "+ e.ToString(),EventLogEntryType.Error);
			}
		}

        /// <summary>
        /// One polling step: select and claim the next subtask, run it, then update subtask and job
        /// state; when nothing is pending it sleeps 250 ms and returns.
        /// </summary>
        public void RunNextSubTask()
        {
			sysEnv.DB.LogEvent(TSLogCategories.Development | TSLogCategories.Subtask, TSEnvironment.ResMgr.GetString("sDebug"), "Enter Method");

			// x2 holds the duration of the last timed step in milliseconds and x1 accumulates all
			// of them for this call.
			long x1 = 0, x2 = 0;
			// Created stopped; each timed section starts with Restart, and ElapsedMilliseconds
			// reads 0 before the first Restart.
			Stopwatch PerfCounter = new Stopwatch();
			// Defaults to Error, so every path that does not reach RunSubTask or that throws
			// inside it leaves Error, and only an explicit Ok from RunSubTask lets the success
			// update run.
			TSSetToDeviceResult result = TSSetToDeviceResult.Error;
			SqlCommand SQLCommand = sysEnv.DB.CreateSqlCommand();
            // Log-Zeitmessung
            long startTime = DateTime.Now.Ticks;

            long subTaskID = 0;
			long currentJobID = 0;
            int trialNo = 0;
            // ### Select Subtasks Now To Do
            const int stInGetDB = 0;  //define from TSClient.dll
            int noOfSubTasks;
            // Set only just before RunSubTask is called, so a subtask that was cancelled for low
            // connection quality or had no terminal is not updated a second time by the Error or
            // Ok blocks.
            bool subTaskStarted= false;

            // TOP 1 takes exactly one subtask per pass: highest Priority first, then the oldest
            // RequestTime, then the lowest SubTaskID as tie-break.
            string sql = "SELECT TOP 1 * FROM dbo.SubTasksNowToDo";
            sql += "  WHERE JobState = " + stInGetDB.ToString();
            sql += " ORDER BY Priority DESC, RequestTime ASC, SubTaskID ASC ";

            nextSubTaskData = new DataSet();
            // Fill returns the number of rows loaded; both that count and the table's row count
            // must be positive before the row is read.
            noOfSubTasks = sysEnv.DB.Fill(nextSubTaskData, "SubTasksNowToDo", sql);
            if ((noOfSubTasks > 0) && (nextSubTaskData.Tables["SubTasksNowToDo"].Rows.Count > 0))
            {
                // The wait is logged only once, on the first subtask found after one or more empty
                // polls.
                if (lastWaitDuration > 0)
                {
                    x2 = PerfCounter.ElapsedMilliseconds;
                    x1 += x2;
                    sysEnv.DB.LogEvent(TSLogCategories.Development | TSLogCategories.Subtask, TSEnvironment.ResMgr.GetString("sDebug"), lastWaitDuration.ToString() + "s gewartet weil (SELECT COUNT(*) FROM dbo.SubTasksNowToDo WHERE JobState=" + stInGetDB.ToString() + ")==0", 0, null, null, x2);
                    lastWaitDuration = 0;
                }
                sysEnv.DB.LogEvent(TSLogCategories.Development | TSLogCategories.Message, TSEnvironment.ResMgr.GetString("sDebug"), this?.ToString() + ".SubTasksNowToDo.Rows.Count=" + nextSubTaskData.Tables["SubTasksNowToDo"].Rows.Count.ToString(), 0, null, null, PerfCounter.ElapsedMilliseconds);

                PerfCounter.Restart();
                string job = "";
                string jobpara = "";
                long repeatedSubTaskID = 0;
                int deviceID;
                try
                {
                    // Only the first row is used; it stays in nextSubTaskRow for the rest of the
                    // call and for the follow-up job builders.
                    nextSubTaskRow = nextSubTaskData.Tables["SubTasksNowToDo"].Rows[0];
                    subTaskID = Convert.ToInt64(nextSubTaskRow["SubTaskID"]);
                    currentJobID = Convert.ToInt64(nextSubTaskRow["CurrentJobID"]);
                    trialNo = Convert.ToInt32(nextSubTaskRow["TrialNo"]);
                    job = nextSubTaskRow["Job"].ToString().Trim();
                    jobpara = nextSubTaskRow["JobPara"].ToString().Trim();
                    // Subtask auf InProgress setzen um ihn einer Instanz des TSSubTaskHanlder zuzuordnen
                    const int stInProgress = 2; //define from TSClient.dll

                    // entweder wird %SubTaskID=<int>% durch Aufruf von RecallTEFromDeviceRepeat erzeugt (bewirkt eine Vorsortierung)
                    string repeatedSubTaskIDString = TSEnvironment.GetKeyValue("subTaskID", jobpara);
                    // A subTaskID key in JobPara marks this subtask as a repeat of an earlier one;
                    // a missing or non-numeric value gives 0, meaning no repeat. For example
                    // JobPara "subTaskID=4711;" gives 4711 and the parent job is set to Repeating.
                    if (string.IsNullOrEmpty(repeatedSubTaskIDString))
                    {
                        repeatedSubTaskID = 0;
                    }
                    else
                    {
                        if (!long.TryParse(repeatedSubTaskIDString, out repeatedSubTaskID))
                        {
                            repeatedSubTaskID = 0;
                        }
                    }
                    // The command created at the start is disposed and replaced; every later
                    // update follows the same dispose-then-create pattern on the same variable.
                    SQLCommand.Dispose();
                    SQLCommand = sysEnv.DB.CreateSqlCommand();
                    SQLCommand.CommandType = CommandType.Text;
                    // The subtask row gets state 2 while the parent CurrentJobs row gets
                    // InProgress or Repeating depending on repeatedSubTaskID.
                    SQLCommand.Parameters.Add("@JobState", SqlDbType.Int).Value = stInProgress;
                    TSAppReqStates stJ;
                    if (repeatedSubTaskID == 0)
                    {
                        stJ = TSAppReqStates.InProgress;
                    }
                    else
                    {
                        stJ = TSAppReqStates.Repeating;
                    }
                    SQLCommand.Parameters.Add("@JobStateCurr", SqlDbType.Int).Value = (int)stJ;
                    SQLCommand.Parameters.Add("@CurrentJobID", SqlDbType.BigInt).Value = currentJobID;
                    // Three statements in one batch: claim the subtask with its StartTime, set the
                    // parent job's state, and set the parent's StartTime only while it is still
                    // NULL, so the first subtask of a job fixes the job's start.
                    SQLCommand.CommandText = "UPDATE SubTasksNowToDo ";
                    SQLCommand.CommandText += "   SET jobState = @JobState,";
                    SQLCommand.CommandText += "       StartTime = getdate()";
                    SQLCommand.CommandText += " WHERE SubTaskID = " + subTaskID.ToString() + ";";
                    SQLCommand.CommandText += "UPDATE CurrentJobs ";
                    SQLCommand.CommandText += "   SET " + " JobState=@JobStateCurr";
                    SQLCommand.CommandText += " WHERE " + " CurrentJobID=@CurrentJobID;";
                    SQLCommand.CommandText += "UPDATE CurrentJobs ";
                    SQLCommand.CommandText += "   SET " + " StartTime=getdate()";
                    SQLCommand.CommandText += " WHERE " + " CurrentJobID=@CurrentJobID";
                    SQLCommand.CommandText += "   AND " + " starttime IS NULL;";
                    // ExecuteNonQuery nur rückmelden wenn erfolgreich
                    noOfSubTasks = sysEnv.DB.ExecuteNonQuery(SQLCommand);
                    x2 = PerfCounter.ElapsedMilliseconds;
                    x1 += x2;
                    if (noOfSubTasks > 0)
                    {
                        sysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Jobs, TSEnvironment.ResMgr.GetString("sCurrentJob"), "Verarbeite CurrentJobID=" + currentJobID.ToString() + "; Job=" + job + "; JobPara=" + jobpara, 0, null, stJ.ToString(), x2);

                    }
                }
                catch (Exception ex)
                {
                    // A failure while reading the row or claiming it is logged and processing goes
                    // on with whatever values were read, so the terminal step below still runs.
                    sysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.SQL | TSLogCategories.Subtask, TSEnvironment.ResMgr.GetString("sCurrentJob"), "Jobdaten einlesen. " + ex.ToString());
                }

                // Cast directly to int, so the DeviceID column must hold a non-null int; otherwise
                // this throws out of RunNextSubTask and Run's catch drops the terminal.
                deviceID = (int)nextSubTaskRow["DeviceID"];
                sysEnv.DB.LogEvent(
                    TSLogCategories.Debug | TSLogCategories.Subtask,
                    TSEnvironment.ResMgr.GetString("sDebug"),
                    "vor Start Subtask  " +
                    job.Trim() + "(" +
                    jobpara.Trim() + ")",
                    deviceID,
                    null,
                    null,
                    (DateTime.Now.Ticks - startTime) / System.TimeSpan.TicksPerMillisecond
                );

                ///////////////////////////////////////////////////
                //Die Erstellung des Junk bei wenigen Devices immer auf das Terminal bezogen.
                //Wenn mehrere Terminals gleichzeitige Aktionen anstossen, dann soll dies möglich sein. Z.B GetDB von TE von bis zu 100 Terminals hintereinander.
                //Terminal auch einem Junk zugeordnet um zu prüfen ob die Porteinstellungen zum junk passen.
                PerfCounter.Restart();

                //Änderung: Terminalobjekt periodisch reinitialisieren, bzw. immer dann wenn es noch nicht vorhanden ist.
                //(Es kann angenommen werde, daß die Konfiguration des Terminals keinen Schregselefekten unterworfen ist ! Ich weiss es ist ein Hack :) )
                CheckTerminalObject(deviceID);
				// Without a terminal the subtask cannot run: it is set to -1 with an EndTime, and
				// subTaskStarted stays false, so only the job bookkeeping further down runs for
				// it.
				if (_Terminal == null)
				{
					sysEnv.DB.LogEvent(
						TSLogCategories.Error | TSLogCategories.Subtask,
						TSEnvironment.ResMgr.GetString("sSubTask"),
						"Job=" + job + ": BuildTerminal für SubTaskID " + subTaskID.ToString() + " fehlgeschlagen.",
						deviceID,
						null,
						"Error",
						(DateTime.Now.Ticks - startTime) / System.TimeSpan.TicksPerMillisecond
					);
					//Subtask auf Status in Bearbeitung=-1 stellen
					try
					{
                        SQLCommand.Dispose();
						SQLCommand = sysEnv.DB.CreateSqlCommand();
						SQLCommand.CommandType = CommandType.Text;
						SQLCommand.Parameters.Add("@JobState", SqlDbType.Int).Value = -1;
						SQLCommand.CommandText = "UPDATE SubTasksNowToDo ";
						SQLCommand.CommandText += "SET JobState = @JobState,";
						SQLCommand.CommandText += "   EndTime = GETDATE()";
						SQLCommand.CommandText += " WHERE SubTaskID = " + subTaskID.ToString();
                        // After this first execute the command is either pointed at the repeated
                        // original subtask, which also gets -1, or, with no repeat, executed again
                        // unchanged.
                        noOfSubTasks = sysEnv.DB.ExecuteNonQuery(SQLCommand);
						if (repeatedSubTaskID != 0)
						{
							SQLCommand.Parameters.Add("@RepeatedSubTaskID", SqlDbType.BigInt).Value = repeatedSubTaskID;
							SQLCommand.CommandText = "UPDATE SubTasksNowToDo ";
							SQLCommand.CommandText += "SET JobState = @JobState";
							SQLCommand.CommandText += " WHERE SubTaskID = @RepeatedSubTaskID;";
						}
                        noOfSubTasks = sysEnv.DB.ExecuteNonQuery(SQLCommand);
                        x2 = PerfCounter.ElapsedMilliseconds;
                        x1 += x2;
                        sysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Subtask,
                                           TSEnvironment.ResMgr.GetString("sDebug"),
                                           "Terminal == null",
                                           0,
                                           null,
                                           null,
                                           x2
                        );
					}
					catch (Exception ex)
					{
						sysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.SQL | TSLogCategories.Subtask,
											TSEnvironment.ResMgr.GetString("sException"),
											"Subtask aktualisieren. " + ex.ToString(),
											deviceID,
											null
						);
					}
				}
				//#### Run Subtask
				sysEnv.DB.LogEvent(TSLogCategories.Development | TSLogCategories.Subtask, TSEnvironment.ResMgr.GetString("sDebug"), "Method BeforeRunSubtask", 0, null, null, (DateTime.Now.Ticks - startTime) / System.TimeSpan.TicksPerMillisecond);
				// Connection quality gate: jobs below priority 99 run only when ConnectLevel for
				// the device is at least 50. For example priority 1 with level 30 is cancelled,
				// priority 1 with level 60 runs, and priority 99 runs at any level.
				if (_Terminal != null)
				{
					//HIer wird jetzt entschieden ob der Verbindungsaufbau von Eile oder tunlichst zu unterlassen ist!
					//Standardmässig haben Jobs für diesen Job die Priorität 1 und somit wird die Qualität der Verbindung überprüft.
					//Erst ab 99 wird der Verbindungsaufbau durchgeführt, ungeachtet der Verbindungsqualität.
                    if ((int)nextSubTaskRow["Priority"] < 99
						&& TSTerminal.ConnectLevel(deviceID, sysEnv, logger) < 50)
					{
						//Verbindungsqualität ist schlecht. Subtask wird nicht ausgeführt und als erfolgreich storniert. Somit wird Abgleich beim nächstenmal ausgeführt.
						PerfCounter.Restart();
						// The cancelled subtask and, for a repeat, its original are set to -1 with
						// the same two-execute sequence as the missing-terminal case;
						// subTaskStarted stays false.
						try
						{
							//Subtask auf erfolgreich erledigt stellen
                            SQLCommand.Dispose();
                            SQLCommand = sysEnv.DB.CreateSqlCommand();
							SQLCommand.CommandType = CommandType.Text;
							SQLCommand.Parameters.Add("@JobState", SqlDbType.Int).Value = -1;
							SQLCommand.CommandText = "UPDATE SubTasksNowToDo ";
							SQLCommand.CommandText += "SET JobState = @JobState,";
							SQLCommand.CommandText += "   EndTime = GETDATE()";
							SQLCommand.CommandText += " WHERE SubTaskID = " + subTaskID.ToString();
                            noOfSubTasks = sysEnv.DB.ExecuteNonQuery(SQLCommand);
							if (repeatedSubTaskID != 0)
							{
								SQLCommand.Parameters.Add("@RepeatedSubTaskID", SqlDbType.BigInt).Value = repeatedSubTaskID;
								SQLCommand.CommandText = "UPDATE SubTasksNowToDo ";
								SQLCommand.CommandText += "SET JobState = @JobState";
								SQLCommand.CommandText += " WHERE SubTaskID = @RepeatedSubTaskID;";
							}

                            noOfSubTasks = sysEnv.DB.ExecuteNonQuery(SQLCommand);
                            x2 = PerfCounter.ElapsedMilliseconds;
                            x1 += x2;
                            sysEnv.DB.LogEvent(TSLogCategories.Message | TSLogCategories.Device,
												TSEnvironment.ResMgr.GetString("sCommunicationQuality"),
												"Verbindungsqualität zu niedrig; Job=" + job + " storniert. JobPara=" + jobpara + "; SubTaskID=" + subTaskID.ToString(),
												_Terminal.DeviceID, _Terminal.ProtocolType,
												null,
												x2
							);
						}
						catch (Exception ex)
						{
							sysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.SQL | TSLogCategories.Subtask,
												TSEnvironment.ResMgr.GetString("sException"),
												"Subtask Canceled. " + ex.ToString()
							);
						}
					}
					else
					{
						//Gib Feedback wievielte SubTask gerade in Bearbeitung ist. Prozentzahl wird bei GetJobResult abgefragt.
						using (SqlCommand progressCommand = sysEnv.DB.CreateSqlCommand())
						{
							// Only while no subtask of the job has finished (SubTasksTotal equals
							// SubTasksNotReady) the progress is set to 25 divided by
							// SubTasksTotal; with integer columns SQL Server divides integers, so
							// 4 subtasks give 6 and 30 give 0.
							try
							{
								progressCommand.CommandType = System.Data.CommandType.Text;
								progressCommand.Parameters.Add("@CurrentJobID", System.Data.SqlDbType.BigInt).Value = currentJobID;
								progressCommand.CommandText = "UPDATE CurrentJobs ";
								progressCommand.CommandText += "SET ProgressPercent = (25 / SubTasksTotal)";
								progressCommand.CommandText += "WHERE " + " CurrentJobID = @CurrentJobID";
								progressCommand.CommandText += "  AND " + " SubTasksTotal > 0";
								progressCommand.CommandText += "  AND " + " SubTasksNotReady > 0";
								progressCommand.CommandText += "  AND " + " SubTasksTotal = SubTasksNotReady;";
								sysEnv.DB.ExecuteNonQuery(progressCommand);
							}
							catch (Exception ex)
							{
								sysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.Subtask,
														TSEnvironment.ResMgr.GetString("sSubTask"),
														"Update ProgressPercent vor SubTask: " + ex.ToString(),
														_Terminal.DeviceID, _Terminal.ProtocolType
								);
							}
						}
						// The timing from here covers only RunSubTask and the result log.
						PerfCounter.Restart();
						try
						{
							subTaskStarted = true;
							// Passes the raw row values rather than the trimmed locals; RunSubTask
							// trims the job name itself.
							result = RunSubTask((string)nextSubTaskRow["Job"], (string)nextSubTaskRow["JobPara"]);
                            x2 = PerfCounter.ElapsedMilliseconds;
                            x1 += x2;
                            if (result == TSSetToDeviceResult.Error)
							{
								sysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device | TSLogCategories.Subtask,
													TSEnvironment.ResMgr.GetString("sSubTask"),
													"Job=" + job + "; JobPara=" + jobpara + " SubTaskID=" + subTaskID.ToString(),
													_Terminal.DeviceID, _Terminal.ProtocolType,
													result.ToString(),
													x2
								);
							}
							else
							{
								sysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device |TSLogCategories.Subtask,
													TSEnvironment.ResMgr.GetString("sSubTask"),
													"Job=" + job + "; JobPara=" + jobpara,
													_Terminal.DeviceID, _Terminal.ProtocolType,
													result.ToString(),
													x2
								);
							}
						}
						catch (Exception ex)
						{
							// An exception counts as Error, and the terminal is disconnected so
							// the next subtask starts from a closed connection.
							result = TSSetToDeviceResult.Error;
							if (_Terminal != null)
							{
								sysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.Subtask,
													TSEnvironment.ResMgr.GetString("sSubTask"),
													string.Format("RunSubTask: {0}", ex),
													_Terminal.DeviceID, _Terminal.ProtocolType

								);
								_Terminal.DisConnect();
							}
							else
							{
								sysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.Subtask,
													TSEnvironment.ResMgr.GetString("sSubTask"),
													string.Format("RunSubTask: {0}", ex)
								);
							}
						}
					}
					sysEnv.DB.LogEvent(TSLogCategories.Development | TSLogCategories.Subtask, TSEnvironment.ResMgr.GetString("sDebug"), "Method AfterRunSubtask", 0, null, null, (DateTime.Now.Ticks - startTime) / System.TimeSpan.TicksPerMillisecond);
				}
				try
				{
					PerfCounter.Restart();
					// A started subtask that returned Error is set to -1 with an EndTime; for a
					// repeat the original subtask gets -1 in the same batch, so both count as
					// failed in the job totals below.
					if (result == TSSetToDeviceResult.Error & subTaskStarted)
					{
						//Subtask auf fehlerhaft gelöst: repeat oder failed.
                        SQLCommand.Dispose();
                        SQLCommand = sysEnv.DB.CreateSqlCommand();
						SQLCommand.CommandType = System.Data.CommandType.Text;
						SQLCommand.Parameters.Add("@JobState", System.Data.SqlDbType.Int).Value = -1;
						SQLCommand.Parameters.Add("@SubTaskId", System.Data.SqlDbType.BigInt).Value = subTaskID;
						SQLCommand.CommandText = "UPDATE SubTasksNowToDo ";
						SQLCommand.CommandText += "SET JobState = @JobState,";
						SQLCommand.CommandText += "   EndTime = GETDATE()";
						SQLCommand.CommandText += " WHERE SubTaskID = @SubTaskId; \r\n";
						if (repeatedSubTaskID != 0)
						{
							SQLCommand.Parameters.Add("@RepeatedSubTaskID", SqlDbType.BigInt).Value = repeatedSubTaskID;
							SQLCommand.CommandText += "UPDATE SubTasksNowToDo ";
							SQLCommand.CommandText += "SET JobState = @JobState";
							SQLCommand.CommandText += " WHERE SubTaskID = @RepeatedSubTaskID;";
						}
                        noOfSubTasks = sysEnv.DB.ExecuteNonQuery(SQLCommand);
                        x2 = PerfCounter.ElapsedMilliseconds;
                        x1 += x2;
                        if (repeatedSubTaskID != 0)
						{
							sysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device | TSLogCategories.Subtask,
												TSEnvironment.ResMgr.GetString("sSubTask"),
												"SubTaskID=" + subTaskID.ToString() + " als Wiederholung für SubTask=" + repeatedSubTaskID.ToString() + " fehlgeschlagen.",
												_Terminal.DeviceID, _Terminal.ProtocolType,
												result.ToString(),
												x2
							);
						}
						else
						{
							sysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Subtask,
												TSEnvironment.ResMgr.GetString("sSubTask"),
												"SubTaskID=" + subTaskID.ToString() + " als Wiederholung.",
												_Terminal.DeviceID, _Terminal.ProtocolType,
												result.ToString(),
												x2
							);

						}
					}
				}
				catch (Exception ex)
				{
					sysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.SQL | TSLogCategories.Subtask,
										TSEnvironment.ResMgr.GetString("sSubTask"),
										"Subtask Failed. " + ex.ToString(),
										_Terminal.DeviceID, _Terminal.ProtocolType
					);
				}
				try
				{
					PerfCounter.Restart();
					// A started subtask that returned Ok gets state 101 and is then deleted
					// further down; the row with SubTaskID equal to repeatedSubTaskID is deleted
					// here, which with no repeat targets SubTaskID 0.
					if (result == TSSetToDeviceResult.Ok & subTaskStarted)
					{
						//Subtask erfolgreich: Subtask auf erfolgreich erledigt stellen und löschen
                        SQLCommand.Dispose();
						SQLCommand = sysEnv.DB.CreateSqlCommand();
						SQLCommand.CommandType = System.Data.CommandType.Text;
						SQLCommand.Parameters.Add("@JobState", System.Data.SqlDbType.Int).Value = 101; //Erfolgreich
						SQLCommand.Parameters.Add("@SubTaskId", System.Data.SqlDbType.BigInt).Value = subTaskID;
						SQLCommand.CommandText = "UPDATE SubTasksNowToDo ";
						SQLCommand.CommandText += "SET JobState = @JobState,";
						SQLCommand.CommandText += "   EndTime = GETDATE()";
						SQLCommand.CommandText += " WHERE SubTaskID = @SubTaskId; \r\n"; //Erfolg dokumentieren
						SQLCommand.Parameters.Add("@RepeatedSubTaskID", SqlDbType.BigInt).Value = repeatedSubTaskID;
						SQLCommand.CommandText += "DELETE SubTasksNowToDo ";
						SQLCommand.CommandText += " WHERE SubTaskID = @RepeatedSubTaskID;\r\n";      //nachgelaufene Subtask löschen (war ggfs JobState-1 in Abteufung)
						// Also removes other subtasks whose JobPara names the same repeated
						// original. The pattern requires a non-digit or the end of the text after
						// the number, so for 42 it matches "SubTaskID=42;" and a trailing
						// "SubTaskID=42" but not "SubTaskID=421".
						if (repeatedSubTaskID != 0)
						{
							SQLCommand.CommandText += "DELETE SubTasksNowToDo ";
							SQLCommand.CommandText += " WHERE (jobPara LIKE '%SubTaskID=" + repeatedSubTaskID.ToString("#") + "[^0-9]%'";
							SQLCommand.CommandText += "    OR RTRIM(jobPara) LIKE '%SubTaskID=" + repeatedSubTaskID.ToString("#") + "');";
						}
                        noOfSubTasks = sysEnv.DB.ExecuteNonQuery(SQLCommand);
                        x2 = PerfCounter.ElapsedMilliseconds;
                        x1 += x2;
						// The retry-success message is logged only when rows were affected and
						// this was not the first trial.
						if (noOfSubTasks > 0 && trialNo>1)
						{
							sysEnv.DB.LogEvent(TSLogCategories.Message | TSLogCategories.Device | TSLogCategories.Subtask,
												TSEnvironment.ResMgr.GetString("sSubTask"),
												"Wiederholung Job=" + nextSubTaskRow["Job"].ToString().Trim() + "; JobPara=" + jobpara + " nach Versuch " + trialNo.ToString() + " erfolgreich. SubtaskID=" + subTaskID.ToString(),
												_Terminal.DeviceID, _Terminal.ProtocolType,
												result.ToString(),
												x2
							);
						}
						sysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Subtask,
											TSEnvironment.ResMgr.GetString("sSubTask"),
											"Wiederholung Job=" + nextSubTaskRow["Job"].ToString().Trim() + ";",
											_Terminal.DeviceID, _Terminal.ProtocolType,
											result.ToString(),
											x2
						);
					}
				}
				catch (Exception ex)
				{
					sysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.SQL | TSLogCategories.Subtask,
										TSEnvironment.ResMgr.GetString("sSubTask"),
										"Subtask executed. " + ex.ToString(), 
										_Terminal.DeviceID, _Terminal.ProtocolType, "Error", 0
					);
				}
				//#Laufende Aktion aktualisieren
				DataSet jdata = new DataSet();
				DataTable jtab = new DataTable();
				try
				{
					PerfCounter.Restart();
					SQLCommand.Dispose();
					SQLCommand = sysEnv.DB.CreateSqlCommand();
					SQLCommand.CommandType = System.Data.CommandType.Text;
					SQLCommand.Parameters.Add("@JobState", System.Data.SqlDbType.Int).Value = -1;
					SQLCommand.Parameters.Add("@SubTaskId", System.Data.SqlDbType.BigInt).Value = subTaskID;
					// Only rows in state 101 are deleted, so successful subtasks disappear while
					// -1 rows stay and are counted as failed in the next batch.
					SQLCommand.CommandText = "DELETE SubTasksNowToDo ";
					SQLCommand.CommandText += " WHERE SubTaskID = @SubTaskId ";
					SQLCommand.CommandText += "   AND JobState = " + 101.ToString();
                    noOfSubTasks = sysEnv.DB.ExecuteNonQuery(SQLCommand);
					x2 = PerfCounter.ElapsedMilliseconds;
					x1 += x2;
					if (_Terminal == null)
					{
						sysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.SQL | TSLogCategories.Subtask, TSEnvironment.ResMgr.GetString("sSubTask"), "Job=" + job +
										"; Erfolgreiche SubTasks gelöscht:" + noOfSubTasks.ToString(),
										0, null, null,
										x2
						);
					}
					else
					{
						sysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.SQL | TSLogCategories.Subtask, TSEnvironment.ResMgr.GetString("sSubTask"), "Job=" + job +
										"; Erfolgreiche SubTasks gelöscht:" + noOfSubTasks.ToString(),
										_Terminal.DeviceID, _Terminal.ProtocolType,
										"Ok",
										x2
						);
					}
					PerfCounter.Restart();
					SQLCommand.Dispose();
					SQLCommand = sysEnv.DB.CreateSqlCommand();
					SQLCommand.CommandType = System.Data.CommandType.Text;
					SQLCommand.Parameters.Add("@CurrentJobID", System.Data.SqlDbType.BigInt).Value = currentJobID;
					SQLCommand.Parameters.Add("@JobState", System.Data.SqlDbType.Int).Value = -1;
					// SubTasksNotReady counts the job's remaining rows in any state other than -1
					// (pending, in progress or still running elsewhere), SubTasksFailed counts the
					// -1 rows.
					SQLCommand.CommandText = "UPDATE CurrentJobs ";
					SQLCommand.CommandText += "   SET " + " SubTasksNotReady = " +
											   "(select count(*) from SubTasksNowToDo" +
											   " where CurrentJobID = @CurrentJobID" +
											   " and JobState != @JobState)," +
						"       SubTasksFailed = " +
											"(select count(*) from SubTasksNowToDo" +
											" where CurrentJobID = @CurrentJobID" +
											" and JobState = @JobState)";
					
					SQLCommand.CommandText += " WHERE" + " CurrentJobID=@CurrentJobID;\r\n";

					// Integer percentage of finished subtasks, guarded against division by zero;
					// for example 10 total and 4 not ready gives 60.
					SQLCommand.CommandText += "UPDATE CurrentJobs ";
					SQLCommand.CommandText += "   SET " + " ProgressPercent" +
					"=100*(SubTasksTotal-SubTasksNotReady)/SubTasksTotal";
					SQLCommand.CommandText += " WHERE" + " CurrentJobID=@CurrentJobID";
					SQLCommand.CommandText += "   AND " +" SubTasksTotal>0;\r\n";

					//Erst auf erfolgreich stellen andernfalls Abgleichlogik sofort nochmal getriggert.
					SQLCommand.CommandText += "UPDATE CurrentJobs ";
					SQLCommand.CommandText += "   SET " + " JobState=" + 101.ToString();
					SQLCommand.CommandText += "      ,ProgressPercent=100";
					SQLCommand.CommandText += "      ,EndTime=getdate()";
					SQLCommand.CommandText += " WHERE" + " CurrentJobID=@CurrentJobID";
					SQLCommand.CommandText += "   AND " + " SubTasksNotReady=0";
					SQLCommand.CommandText += "   AND " + " ISNULL(SubTasksFailed,0) = 0;\r\n";

					SQLCommand.CommandText += "UPDATE CurrentJobs ";
					SQLCommand.CommandText += "   SET " + " JobState=" + 100.ToString();
					SQLCommand.CommandText += "      ,ProgressPercent=100";
					SQLCommand.CommandText += "      ,EndTime=getdate()";
					SQLCommand.CommandText += " WHERE" + " CurrentJobID=@CurrentJobID";
					SQLCommand.CommandText += "   AND " + " SubTasksNotReady=0";
					SQLCommand.CommandText += "   AND " + " ISNULL(SubTasksFailed,0) > 0";
					SQLCommand.CommandText += "   AND " + " ISNULL(SubTasksFailed,0) != SubTasksTotal;\r\n";

					SQLCommand.CommandText += "UPDATE CurrentJobs ";
					SQLCommand.CommandText += "   SET " + " JobState=@JobState";
					SQLCommand.CommandText += "      ,ProgressPercent=100";
					SQLCommand.CommandText += "      ,EndTime=getdate()";
					SQLCommand.CommandText += " WHERE" + " CurrentJobID=@CurrentJobID";
					SQLCommand.CommandText += "   AND " + " SubTasksNotReady=0";
					SQLCommand.CommandText += "   AND " + " ISNULL(SubTasksFailed,0) = SubTasksTotal;\r\n";

					// Copies the job's final state and the run time to the scheduler entry whose
					// SchedulerJobID equals the job's ReqID; while the job still has open subtasks
					// the WHERE matches nothing.
					SQLCommand.CommandText += "UPDATE SchedulerJobStates ";
					SQLCommand.CommandText += "   SET " + " LastRun=GETDATE()";
					SQLCommand.CommandText += "      ,LastRunJobState=(SELECT JobState FROM CurrentJobs" +
											  "                            WHERE" + " CurrentJobID=@CurrentJobID" +
											  "                            AND " + " SubTasksNotReady=0)";
					SQLCommand.CommandText += " WHERE " + " SchedulerJobID IN (SELECT ReqID FROM CurrentJobs ";
					SQLCommand.CommandText += "    WHERE" + " CurrentJobID=@CurrentJobID";
					SQLCommand.CommandText += "       AND " + " SubTasksNotReady=0 );\r\n"; //Es werden alle Jobstatus übernommen

					noOfSubTasks = sysEnv.DB.ExecuteNonQuery(SQLCommand);
					x2 = PerfCounter.ElapsedMilliseconds;
					x1 += x2;
					sysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Subtask, TSEnvironment.ResMgr.GetString("sDebug"), "Jobstatus aktualisieren", 0, null, null, x2);
					//#Abgeschlossenen Job aus CurrentJobs löschen - nicht die Subtask - wird von DB-OnDelete verarbeitet
					PerfCounter.Restart();
					// Reads the job back only if it is finished in one of the three final states;
					// currentJobID is a long, so embedding it as text keeps the statement numeric.
					sql = "SELECT * FROM CurrentJobs ";
					sql += "WHERE" + " CurrentJobID=" + currentJobID.ToString().Trim();
					sql += "  AND" + " SubTasksNotReady=0 "; //letzter SubTask ist aktualisiert
					sql += "  AND ("; //bestimmen welche Stati 101 =  aus Load entfernen.
					sql += "    JobState = " + 101.ToString(); //Erfolg
					sql += "    OR JobState = " + 100.ToString(); //Fehlgeschlagen
					sql += "    OR JobState = " + (-1).ToString();    //erledigt behinhaltet Fehler
					sql += "  );"; // 100=fehlerhaft ist auch erledigt
					sysEnv.DB.Fill(jdata, "JobFinished", sql);
					jtab = jdata.Tables["JobFinished"];
					x2 = PerfCounter.ElapsedMilliseconds;
					x1 += x2;
					sysEnv.DB.LogEvent(TSLogCategories.Development | TSLogCategories.Subtask, TSEnvironment.ResMgr.GetString("sDebug"), "Currentjob selektieren", 0, null, null, x2);
				}
				catch (Exception ex)
				{
					sysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.SQL | TSLogCategories.Jobs,TSEnvironment.ResMgr.GetString("sCurrentJob"),"Currentjob aktualisieren. " + ex.ToString());
				}
				sysEnv.DB.LogEvent(TSLogCategories.Development | TSLogCategories.Subtask, TSEnvironment.ResMgr.GetString("sDebug"), "Method AfterUpdateStates", 0, null, null, (DateTime.Now.Ticks - startTime) / System.TimeSpan.TicksPerMillisecond);
				try
				{
					PerfCounter.Restart();
					// Logs one line per finished job with its state name, job, parameters, subtask
					// total and run time.
					if (jtab.Rows.Count > 0)
					{
						foreach (DataRow nfrow in jtab.Rows)
						{
							string jobState = ((TSAppReqStates)Convert.ToInt32(nfrow["JobState"])).ToString();
							string job1 = ((string)nfrow["Job"]).Trim();
							string jobpara1 = ((string)nfrow["JobPara"]).Trim();
							string anz = "0";
							if (!nfrow.IsNull("SubTasksTotal"))
							{
								anz = Convert.ToInt32(nfrow["SubTasksTotal"]).ToString().Trim();
							}
							// -1 marks a missing start or end time; divided by TicksPerMillisecond
							// with integer division it is logged as 0.
							long dt = -1;
							if (!nfrow.IsNull("Starttime") && !nfrow.IsNull("Endtime"))
							{
								dt = Convert.ToDateTime(nfrow["Endtime"]).Ticks - Convert.ToDateTime(nfrow["Starttime"]).Ticks;
							}
							sysEnv.DB.LogEvent(
								TSLogCategories.Debug | TSLogCategories.Jobs,
								TSEnvironment.ResMgr.GetString("sCurrentJob"),
								"Job=" + job1 + "; JobPara=" + jobpara1 + "; CurrentJobID=" + currentJobID.ToString() + "; SubTasksTotal=" + anz + "; ",
								0, null, jobState, dt / System.TimeSpan.TicksPerMillisecond
							);
						}
					}
					x2 = PerfCounter.ElapsedMilliseconds;
					x1 += x2;
					sysEnv.DB.LogEvent(TSLogCategories.Development | TSLogCategories.Jobs, TSEnvironment.ResMgr.GetString("sCurrentJob"), "beendeter Job", 0, null, null, x2);
				}
				catch (Exception ex)
				{
					sysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.SQL | TSLogCategories.Jobs, TSEnvironment.ResMgr.GetString("sCurrentJob"), "Fehler beim Loggen. " + ex.ToString());
				}
				sysEnv.DB.LogEvent(TSLogCategories.Development | TSLogCategories.Subtask, TSEnvironment.ResMgr.GetString("sDebug"), "End Method", 0, null, null, (DateTime.Now.Ticks - startTime) / System.TimeSpan.TicksPerMillisecond);
			}
			else
			{
				// Nothing pending: short pause so the Run loop does not hammer the database, and
				// the wait counter grows by one.
				Thread.Sleep(250);
				lastWaitDuration++;
				sysEnv.DB.LogEvent(TSLogCategories.Development | TSLogCategories.Subtask, TSEnvironment.ResMgr.GetString("sDebug"), "Kein Subtask vorhanden.");
			}
			// Disposes whichever command is current at the end, on both the found and the empty
			// path.
			SQLCommand.Dispose();
		}

		private void InitTerminalObject(int deviceID)
		{
			// Building is delegated to TSTerminalFactoryService; on an exception the error is
			// logged and _Terminal keeps its previous value, which is null when called from
			// CheckTerminalObject.
			try
			{
				TSTerminalFactoryService terminalFactory = new TSTerminalFactoryService(logger,sysEnv);
				_Terminal = terminalFactory.BuildTerminal(deviceID);
			}
			catch (Exception ex)
			{
				sysEnv.DB.LogEvent( TSLogCategories.Exception | TSLogCategories.Subtask, TSEnvironment.ResMgr.GetString("sException"), "InitTerminalObject " + ex.ToString(),deviceID, null);
			}
		}

		private void DeInitTerminalObject()
		{
			// Nothing to do when no terminal is cached.
			if (_Terminal != null)
			{
				try
				{
					_Terminal.DeInit();
				}
				catch (Exception ex)
				{
					sysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.Subtask, TSEnvironment.ResMgr.GetString("sException"), "DeInitTerminalObject " + ex.ToString());
				}
				finally{
					// Cleared in finally so a DeInit that throws still leaves no cached terminal,
					// and the next CheckTerminalObject builds a new one.
					_Terminal=null;
				}
			}
		}

		/// <summary>
		/// Termimal instanziieren solange ohne Job gewartet/gepollt wird.
		/// </summary>
		/// <param name="deviceID"></param>
		private void CheckTerminalObject(int deviceID)
		{
			//Termial ist TXStick: bisher max. 1 virtuelles COM-Kabel
			//Die Terminaleigenschaften ändern sich nur wenn mit dem gleichen COM-Kabel mehrere Terminals abgefragt werden. Nach 60 sec neu beginnen.
			if (_Terminal != null && _Terminal.GetType().IsSubclassOf(typeof(ITXStickDevice))
				                  && _Terminal.DeviceID == deviceID)
			{
				// For a terminal of the checked type that is asked for the same device again, an
				// age over 60 seconds resets CreateTime to now, so the age check below keeps it
				// instead of rebuilding it.
				if (_Terminal.CreateTime < DateTime.Now.AddSeconds(-60))
				{
					_Terminal.CreateTime = DateTime.Now;
				}
			}
			//Terminalobject reinitialisieren falls TXStick nach 60sec nicht mehr gebraucht wird 
			//oder wenn Terminal geändert wird oder kein Terminal abgefragt wird.
			if (_Terminal != null && _Terminal.DeviceID != deviceID || _Terminal != null && _Terminal.CreateTime < DateTime.Now.AddSeconds(-60))
			{
				// && binds tighter than ||: the cached terminal is dropped when it belongs to
				// another device or is older than 60 seconds. For example the same device with
				// CreateTime 70 seconds ago is rebuilt unless the branch above just reset its
				// CreateTime.
				sysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Subtask, TSEnvironment.ResMgr.GetString("sSubTask"), "CheckTerminalObject DeviceId=" + _Terminal.DeviceID.ToString() + " - Dispose folgt", _Terminal.DeviceID, null);
				DeInitTerminalObject();
			}
			//Terminalobject zuweisen falls neues Terminal benötigt wird
			if (_Terminal == null)
			{
				// Reached with null after the drop above or when no terminal existed yet; if
				// building fails _Terminal stays null and RunNextSubTask marks the subtask -1.
				InitTerminalObject(deviceID);
			}
		}

        /// <summary>
        /// einen Job starten
        /// </summary>
        private void buildCurrentJob(string job,string jobpara)
        {
            int prio;
            int timeOut;
            long parentCurrentJobID;
            // Priority, timeout and parent job ID are inherited from the subtask currently in
            // nextSubTaskRow, so this is only meaningful while RunNextSubTask is processing that
            // row.
            prio = (int)nextSubTaskRow["Priority"];       //Prio > 1 steht im Widerspruch zu CurrentJobProcessor
            timeOut = (int)nextSubTaskRow["TimeOut"];
            parentCurrentJobID = Convert.ToInt64(nextSubTaskRow["CurrentJobID"]);
            // The new job's parameters are merged through TSEnvironment.UpdateParaString in Update
            // mode with a "DeviceID=<id>; " entry from the current terminal, which ties the new
            // job to the same device.
            string inerited = "DeviceID=" + _Terminal.DeviceID.ToString() + "; ";
            jobpara = TSEnvironment.UpdateParaString(jobpara, (inerited + " " + jobpara),
                                                     TSUpdateParaStringProcessingMode.Update);
            jobmaker = new TSCurrentJobMaker(logger, sysEnv);
            // Inserts the new job under the parent CurrentJobID with start time now.
            int nJobs = jobmaker.Insert(parentCurrentJobID, job, jobpara, prio, timeOut,DateTime.Now);
        }

		/// <summary>
		/// Bei erfolgreichem Abgleich oder wenn noch nicht fertig Mal einen neuen GetTE anstossen
		/// Entweder man hat das Terminal komplett fertig gelesen oder muss fortsetzen 
		/// bzw. es kam ein Fehler beim ersten GetTE.
        /// </summary>
        /// <param name="job"></param>
        private void buildGetTENotEofJob(string job)
		{
			try
			{
				// Looks for another GetTEFromDevice job for the same device that is still in state
				// 0, 1, 2 or 4, excluding the job being processed now. The [^0-9] after the ID
				// keeps DeviceID 5 from matching "DeviceID=51; ...", and the RTRIM equality
				// catches a JobPara that is exactly "DeviceID=5".
				string sql = "SELECT * FROM dbo.CurrentJobs ";
				sql += " WHERE job LIKE '"+TSAppReqCmds.GetTEFromDevice.ToString()+"%'";
				sql += "   AND (jobpara LIKE 'DeviceID=" + _Terminal.DeviceID.ToString() + "[^0-9]%'";
				sql += "    OR RTRIM(jobpara) = 'DeviceID=" + _Terminal.DeviceID.ToString() + "')";
				sql += "   AND (JobState = " + 0.ToString();
				sql += "    OR JobState = " + 1.ToString();
				sql += "    OR JobState = " + 2.ToString();//in Bearbeitung
				sql += "    OR JobState = " + 4.ToString();//Pausiert
				sql += "   ) ";
                sql += "   AND CurrentJobID != " + Convert.ToInt64(nextSubTaskRow["CurrentJobID"]).ToString();
				DataSet jdata = new DataSet();
				sysEnv.DB.Fill(jdata, "CurrentJobs", sql);
				// A new GetTE job is queued only when no such job exists, so repeated NotEOF
				// results do not stack duplicate jobs for one device; buildCurrentJob adds the
				// DeviceID to the empty parameters.
				if (jdata.Tables["CurrentJobs"].Rows.Count == 0)
				{
					sysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Subtask, TSEnvironment.ResMgr.GetString("sDebug"), "neuen Job für GetTE erstellen weil !EOF");
					buildCurrentJob(job, "");
				}
			}
			catch (Exception ex)
			{
				sysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.SQL | TSLogCategories.Subtask, TSEnvironment.ResMgr.GetString("sException"),
										"Neuer Job für GetTE nachdem Terminal nicht EOF.; " + ex.ToString(),
										_Terminal.DeviceID, _Terminal.ProtocolType
				);
			}
		}

		/// <summary>
		/// Einen Subtask eines Devices starten. Dabei die Verbindung zum Device herstellen, Terminal oder Clerk hochladen, weitere Konfigurationen 
		/// bzw. Abfragen von TE oder OpMode durchführen.
		/// </summary>
		/// <param name="job">
		///DelBaseLogFile                       //Löschen RTR LOGBASEDIR-Datei
		///DelStateLogFile                      //Löschen RTR LOGMTASTATEDIR-Datei
		///GetTEFromDevice                      //Termereignisse einlesen
		///RecallTEFromDevice                   //Termereignisse aus dem Speicher des TE (Terminals) in die DB übertragen
		///SetIDCardsToDevice                   //Ausweise auf das Gerät schreiben
		///SetToDevice                          //Daten auf das Gerät schreiben, Datenpool auf dem Terminal aktualisieren
		///SetHardwareDefToDevice               //HW-Def auf Terminal schreiben
		///DeleteTEFromDevice                   //Löscht nach dem Recall bis einschl. SubTaskID alle akt. TE vom Terminal
        ///GetOpModeFromDevice                  //Opmode holen
        ///ExecuteInterface                     //Startet die Parse-Routinen
        ///ParseTE                              //Lädt die vorher geholten TE im neuen Format in die TEMaster-Tabelle (Überwachung);
		///</param>
		/// <param name="jobpara">
		///Force=0|1;
		///IDCards=;
		///IDCardData=;
		///IDCardFileDate=;
		///IDCardsAll=;
		///SetHardwareDefToDeviceActions=; bzw. ActionSet=;
		///DeviceAction=;
		///Action=Automatic;
		///</param>
		private TSSetToDeviceResult RunSubTask(string job, string jobpara)
		{
			// Start ticks for the duration logged on the failure and end entries.
			long startTime = DateTime.Now.Ticks;
			TSSetToDeviceResult result = TSSetToDeviceResult.Error;
			sysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Subtask, TSEnvironment.ResMgr.GetString("sSubTask"), "Beginn Job=" + job + "; JobPara=" + jobpara);
			job = job.Trim();
			// These four jobs skip the connection block; DelBaseLogFile, DelStateLogFile and
			// ParseTE are handled after it, using the terminal without a Connect here. The |
			// operators evaluate every comparison.
			if (job.Equals(TSAppReqCmds.DelBaseLogFile.ToString(), StringComparison.OrdinalIgnoreCase)
								  | job.Equals(TSAppReqCmds.DelStateLogFile.ToString(), StringComparison.OrdinalIgnoreCase)
								  | job.Equals(TSAppReqCmds.ParseTE.ToString(), StringComparison.OrdinalIgnoreCase)
								  | job.Equals(TSAppReqCmds.ExecuteInterface.ToString(), StringComparison.OrdinalIgnoreCase))
			{
				sysEnv.DB.LogEvent(TSLogCategories.Development | TSLogCategories.Subtask, TSEnvironment.ResMgr.GetString("sDebug"), "Für diesen Job wird keine Verbindung zum Terminal benötigt. Job=" + job + "; JobPara=" + jobpara, _Terminal.DeviceID, _Terminal.ProtocolType, null, 0);
			}
			else if (job == TSAppReqCmds.GetOpModeFromDevice.ToString())
			{
                //Action=Automatic : führt nur aus, wenn letztes GetOpModeOk zu lange her ist.
                if (TSEnvironment.GetKeyValue("Action", jobpara).Equals("Automatic", StringComparison.OrdinalIgnoreCase))
                {
                    sysEnv.DB.LogEvent(TSLogCategories.Development | TSLogCategories.Subtask, TSEnvironment.ResMgr.GetString("sDebug"), "Automatisches GetOPMode. Job=" + job + "; JobPara=" + jobpara, _Terminal.DeviceID, _Terminal.ProtocolType, null, 0);
                    if (_Terminal.LastGetOpModeOk <= System.DateTime.Now.AddHours(-1*sysEnv.OPModeValidityHours))
                    {
                        _Terminal.Connect();
                        if (_Terminal.Connected)
                        {
                            result = _Terminal.GetOpModeFromDevice();
                            sysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Subtask, TSEnvironment.ResMgr.GetString("sDebug"), "Letztes GetOPMode liegt länger als " + sysEnv.OPModeValidityHours.ToString() + "zurück. OPMode aktualisieren. Job=" + job + "; JobPara=" + jobpara, _Terminal.DeviceID, _Terminal.ProtocolType, result.ToString(), 0);
                        }
                        else
                        {
                            sysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device | TSLogCategories.Subtask, TSEnvironment.ResMgr.GetString("sConnectionNotOpened"), "Job=" + job + "; JobPara=" + jobpara, _Terminal.DeviceID, _Terminal.ProtocolType, result.ToString(), (DateTime.Now.Ticks - startTime) / System.TimeSpan.TicksPerMillisecond);
                        }
                        // Disconnects after every attempt, whether Connect succeeded or not.
                        _Terminal.DisConnect();
                    }
                    else
                    {
                        //stattdessen opMode als gültig zurück melden.
                        result = TSSetToDeviceResult.Ok;
                        sysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Subtask, TSEnvironment.ResMgr.GetString("sDebug"), "Kein Aktualisierungsbedarf. LastGetOPModeOk=" + _Terminal.LastGetOpModeOk.ToString() + "zurück. Job=" + job + "; JobPara=" + jobpara, _Terminal.DeviceID, _Terminal.ProtocolType, result.ToString(), 0);
                    }
                }
                else
                {
                    // Without Action=Automatic the operation mode is read on every call; an
                    // unopened connection leaves the result at Error.
                    _Terminal.Connect();
                    if (_Terminal.Connected)
                    {
                        result = _Terminal.GetOpModeFromDevice();
                    }
                    else
                    {
                        sysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device | TSLogCategories.Subtask, TSEnvironment.ResMgr.GetString("sConnectionNotOpened"), "Job=" + job + "; JobPara=" + jobpara, _Terminal.DeviceID, _Terminal.ProtocolType, result.ToString(), (DateTime.Now.Ticks - startTime) / System.TimeSpan.TicksPerMillisecond);
                    }
                    _Terminal.DisConnect();
                }
			}
			else
			{
				// All remaining jobs share one Connect and the DisConnect at the end of the block;
				// each job name matches at most one of the if branches below, and a name that
				// matches none returns Error.
				_Terminal.Connect();
				
				if (_Terminal.Connected)
				{
					if (job == TSAppReqCmds.GetTEFromDevice.ToString())
					{
						TSGetTEResult grede;
						// Force=1 in JobPara calls GetTE2DB(true); any other value or a missing
						// key uses the default call.
						if (TSEnvironment.GetKeyValue("Force", jobpara).Equals("1"))
						{
							grede = _Terminal.GetTE2DB(true);
						}
						else
						{
                            grede = _Terminal.GetTE2DB();
						}
						// NotEOF means events are still left on the terminal, so a follow-up GetTE
						// job is queued; any result other than Error, including NotEOF, counts as
						// Ok.
						if (grede == TSGetTEResult.NotEOF)
						{
							buildGetTENotEofJob(TSAppReqCmds.GetTEFromDevice.ToString()); //Sofort nochmal aufrufen, weil RTR-Terminal übermäßig viele Terminalereignisse in der UDP hat.
						}
						if (grede != TSGetTEResult.Error)
						{
							result = TSSetToDeviceResult.Ok;
						}
					}
					if (job == TSAppReqCmds.RecallTEFromDevice.ToString())
					{
						result = _Terminal.RecallTEFromDevice();
					}
					if (job == TSAppReqCmds.DeleteTEFromDevice.ToString())
					{
						result = _Terminal.DeleteTEFromDevice();
					}

					if (job == TSAppReqCmds.SetIDCardsToDevice.ToString())
					{
						// Card source in order of precedence: an ASCII buffer in IDCardData, then
						// IDCardsAll for every card, then a comma-separated list in IDCards.
						string data = TSEnvironment.GetKeyValue("IDCardData", jobpara);
						if (!data.Equals(""))
						{
							//ASCII Datei wiederholt hochladen und Terminal regelmässig neu starten
							DateTime fdt=DateTime.Today;
							// An unparsable or missing IDCardFileDate is ignored and today's date
							// is used.
							try
							{
								fdt = DateTime.Parse(TSEnvironment.GetKeyValue("IDCardFileDate", jobpara));
							}
							catch
							{ }
							result = _Terminal.SendIDCardsFromASCIIBuffer(data,fdt);
						}
						else if (!TSEnvironment.GetKeyValue("IDCardsAll", jobpara).Equals(""))
						{
							// The condition " 1=1 " selects all cards from the database.
							string s_IDsString = " 1=1 ";
							result = _Terminal.SendIDCardsFromDB(s_IDsString);
						}
						else
						{
							data = TSEnvironment.GetKeyValue("IDCards", jobpara);
							char[] seps = { ',' };
							string[] IDsString = data.Split(seps,StringSplitOptions.RemoveEmptyEntries);
							// Builds an OR list on s.CardCode with single quotes doubled; for
							// example "A1,B'2" gives " (1=2 OR s.CardCode='A1' OR
							// s.CardCode='B''2')", and an empty list leaves " (1=2)", which
							// selects no card.
							string s_IDsString = " (1=2";
							foreach (string IDString in IDsString)
							{
								s_IDsString+= " OR s.CardCode='" + IDString.Replace("'", "''") + "'";
							}
							s_IDsString+=")";
							result = _Terminal.SendIDCardsFromDB(s_IDsString);
						}
					}
					if (job == TSAppReqCmds.SetHardwareDefToDevice.ToString())
					{
						// The action bit set comes from SetHardwareDefToDeviceActions or, when
						// that is empty, from ActionSet; a non-numeric value logs an error, sets
						// Error and uses 0.
						string dAction = TSEnvironment.GetKeyValue("SetHardwareDefToDeviceActions", jobpara);
						if (dAction.Equals(""))
						{
							dAction = TSEnvironment.GetKeyValue("ActionSet", jobpara);
						}
						try
						{
							int iAction;
							if (!int.TryParse(dAction, out iAction))
							{
								iAction = 0;
								sysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Jobs | TSLogCategories.Subtask,
													TSEnvironment.ResMgr.GetString("sSubTask"),
													"Ungültiger oder fehlender Jobparameter; Job=" + job + "; JobPara=" + jobpara,
													_Terminal.DeviceID, _Terminal.ProtocolType, "Error"
								);
								result = TSSetToDeviceResult.Error;
							}
							else
							{
								result = _Terminal.SetHardwareDefToDevice((TSSetHardwareDefToDeviceActions)iAction);
							}
							// When the TransferIDCardsFromDB bit is set, a SetIDCardsToDevice job
							// is queued for this device whether or not the hardware definition
							// transfer itself returned Ok.
							if ((iAction & (int)TSSetHardwareDefToDeviceActions.TransferIDCardsFromDB) != 0)
							{
								buildCurrentJob(TSAppReqCmds.SetIDCardsToDevice.ToString(), "SetIDCardToDeviceMode=" + 1.ToString() + "; ");
							}
						}
						catch (Exception ex)
						{
							sysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.Device | TSLogCategories.Subtask,
												TSEnvironment.ResMgr.GetString("sSubTask"),
												"Subtask SetHardwareDefToDevice; " + ex.ToString(),
												_Terminal.DeviceID, _Terminal.ProtocolType, "Error"
							);
						}
					}
					//#Achtung Aufrufer können hier nicht mehr interaktiv agieren!
					if (job == TSAppReqCmds.SetToDevice.ToString())
					{
						// DeviceAction must be an integer; it is passed to SetToDevice together
						// with the complete JobPara, and a missing or non-numeric value logs an
						// error and returns Error.
						string dAction = TSEnvironment.GetKeyValue("DeviceAction", jobpara);
						try
						{
							int iAction;
							if (!int.TryParse(dAction, out iAction))
							{
								iAction = 0;
								sysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Jobs | TSLogCategories.Subtask,
													TSEnvironment.ResMgr.GetString("sSubTask"),
													"Ungültiger oder fehlender Jobparameter; Job=" + job + "; JobPara=" + jobpara,
													_Terminal.DeviceID, _Terminal.ProtocolType, "Error"
								);
								result = TSSetToDeviceResult.Error;
							}
							else
							{
								result = _Terminal.SetToDevice(iAction, jobpara);
							}
						}
						catch (Exception ex)
						{
							sysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.Device | TSLogCategories.Subtask,
												TSEnvironment.ResMgr.GetString("sSubTask"),
												"Subtask SetToDevice; Job=" + job + "; JobPara=" + jobpara + "; " + ex.ToString(),
												_Terminal.DeviceID, _Terminal.ProtocolType, "Error"
							);
						}
					}
				}
				else
				{
					// Connection failure leaves the result at Error, which RunNextSubTask turns
					// into state -1.
					sysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device | TSLogCategories.Subtask, TSEnvironment.ResMgr.GetString("sConnectionNotOpened"), "Job=" + job + "; JobPara=" + jobpara, _Terminal.DeviceID, _Terminal.ProtocolType, result.ToString(), (DateTime.Now.Ticks - startTime) / System.TimeSpan.TicksPerMillisecond);
				}
				_Terminal.DisConnect();
			}
			// Reached after the branches above, so for these names the result comes from the
			// terminal's delete call.
			if (job == TSAppReqCmds.DelBaseLogFile.ToString()) //Der Fall: Client muss die RTR-LOGBASE-Datei löschen.
			{
				result = _Terminal.DelBaseLogFile();
			}
			if (job == TSAppReqCmds.DelStateLogFile.ToString()) //Der Fall: Client muss die RTR-LOGSTATE-Datei löschen.
			{
				result = _Terminal.DelStateLogFile();
			}
			if (job == TSAppReqCmds.ParseTE.ToString())
			{
				// Unlicensed terminals are not parsed, but ParseTE still returns Ok in both cases,
				// so the subtask is treated as done either way.
				if(_Terminal.IsLicensed)
				{
					_Terminal.ParseTE(true);
					_Terminal.DeleteNoLicence();
				}
				else 
				{
					sysEnv.DB.LogEvent(TSLogCategories.Message | TSLogCategories.Device, 
										TSEnvironment.ResMgr.GetString("sTerminalLicence"), 
										"Terminalereignisse von nichtlizenzierten Terminals werden nicht geparst.", 
										_Terminal.DeviceID, _Terminal.ProtocolType);
				}
				result = TSSetToDeviceResult.Ok;
			}
			
			// Logs the end of every job with its result and elapsed milliseconds before the result
			// goes back to RunNextSubTask.
			sysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Subtask, TSEnvironment.ResMgr.GetString("sSubTask"), "Ende Job=" + job + "; JobPara=" + jobpara, _Terminal.DeviceID, _Terminal.ProtocolType, result.ToString(), (DateTime.Now.Ticks - startTime) / System.TimeSpan.TicksPerMillisecond);
			return result;
		}

		#endregion
    }
}
