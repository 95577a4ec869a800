/*
 * Creates one row in the CurrentJobs table per call and logs the outcome with the elapsed time.
 * TScheduler calls it once it has decided a scheduler job is due, passing the SchedulerJobID as
 * the request ID. A CurrentJobs row with JobState 0 is what readSchedulerJobs later checks to keep
 * the same scheduler job from being queued again.
 */
using System;
using System.Data;
using System.Data.SqlClient;

namespace RENBETIX.TService.BusinessLayer.Service
{
    using TSLogCategories = global::TService.TSLogCategories;
    using TSAppReqStates = global::TService.TSAppReqStates;

    public class TSCurrentJobMaker
    {
        private TSEnvironment sysEnv;
        private TSLogger logger;

        public TSCurrentJobMaker(TSLogger logger, TSEnvironment sysenv)
        {
            this.logger = logger;
            sysEnv = sysenv;
        }

        /// <summary>
        /// Shorthand for a first attempt: it fixes trials at 1, discards the generated CurrentJobID
        /// and returns only the affected-row count.
        /// </summary>
        public int Insert(long reqID, string job, string jobPara, int priority, int timeOut, DateTime requestTime)
        {
            long newCurrentJobId;
            return InsertCurrentJob(reqID, job, jobPara, priority, timeOut, requestTime, 1, out newCurrentJobId);
        }

        public int InsertCurrentJob(long reqID, string job, string jobPara, int priority, int timeOut, DateTime requestTime, int trials, out long newCurrentJobId)
        {
            // Start tick count, used only for the elapsed milliseconds written to the log. For
            // example, 25,000,000 ticks elapsed gives 2500 ms.
            long startTicks = DateTime.Now.Ticks;
            int affected = 0;
            SqlCommand cmd = sysEnv.DB.CreateSqlCommand();
            // The key comes from sysEnv.nextLongID and is assigned to the out parameter before the
            // insert runs, so the caller has it even when the insert affects no rows.
            newCurrentJobId = sysEnv.nextLongID;
            cmd.CommandType = CommandType.Text;
            cmd.Parameters.Add("@CurrentJobID", SqlDbType.BigInt).Value = newCurrentJobId;
            cmd.Parameters.Add("@ReqID", SqlDbType.BigInt).Value = reqID;
            cmd.Parameters.Add("@Job", SqlDbType.Char).Value = job;
            cmd.Parameters.Add("@JobPara", SqlDbType.Char).Value = jobPara;
            cmd.Parameters.Add("@Priority", SqlDbType.Int).Value = priority;
            cmd.Parameters.Add("@TimeOut", SqlDbType.Int).Value = timeOut;
            cmd.Parameters.Add("@RequestTime", SqlDbType.DateTime).Value = requestTime;
            cmd.Parameters.Add("@JobState", SqlDbType.Int).Value = 0;
            cmd.Parameters.Add("@ProgressPercent", SqlDbType.Int).Value = 0;
            cmd.Parameters.Add("@Trials", SqlDbType.Int).Value = trials;
            cmd.CommandText = "INSERT INTO CurrentJobs  (CurrentJobID, ReqID, Job,JobPara,Priority,TimeOut,RequestTime,JobState,ProgressPercent,trials) VALUES  (@CurrentJobID, @ReqID, @Job, @JobPara, @Priority, @TimeOut, GETDATE(),  @JobState, @ProgressPercent,@Trials)";
            affected = sysEnv.DB.ExecuteNonQuery(cmd, TSLogCategories.Debug | TSLogCategories.Jobs, "");
            // A count of zero or less is logged as an error. The count is returned in both cases,
            // so the caller decides what a failed insert means.
            if (affected > 0)
            {
                sysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Jobs, TSEnvironment.ResMgr.GetString("sCurrentJob"), job + "; JobPara=" + jobPara + " RequestID=" + reqID.ToString(), 0, null, TSAppReqStates.BeforeWork.ToString(), (DateTime.Now.Ticks - startTicks) / TimeSpan.TicksPerMillisecond);
            }
            else
            {
                sysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Jobs, TSEnvironment.ResMgr.GetString("sCurrentJob"), job + "; JobPara=" + jobPara + " RequestID=" + reqID.ToString() + " nicht eingefügt.", 0, null, TSAppReqStates.BeforeWork.ToString(), (DateTime.Now.Ticks - startTicks) / TimeSpan.TicksPerMillisecond);
            }
            return affected;
        }
    }
}
