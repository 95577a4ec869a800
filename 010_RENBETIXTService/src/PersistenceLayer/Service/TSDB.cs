/*
 * Wraps the service's SQL Server access and its database logging. ExecuteNonQuery, Fill,
 * FillSchema, TryTSDBConnect and bulkInsert run on the shared sqlConn, which SqlConnOpen creates
 * anew and SqlConnUnLock closes, all inside a lock on the static lockvar. ExecuteScalar,
 * ExecuteReader and CleanUpDatabase's check open connections of their own. The operations report
 * through the LogEvent overloads, which end in LogDB: it filters by category, hands the entry to
 * the file logger and, when database logging is on, queues an INSERT INTO LOG on the thread pool.
 * UpdateDataBase migrates the schema step by step against MetaData.DBVersion, and CleanUpDatabase
 * purges aged rows.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Text;
using System.Threading;
using TService;
using RENBETIX.TService.BusinessLayer.Service;
using RENBETIX.TService.TerminalLayer.Models;

namespace RENBETIX.TService.PersistenceLayer.Service
{
    /// <summary>
    /// Each instance holds its own connection string, logger, log directory and category filter.
    /// All instances share lockvar, NUM_TRIES and MAX_TRIES, so the lock serialises
    /// shared-connection work across every instance and the failure count is common to them.
    /// </summary>
    public class TSDB
    {
        /// <summary>
        /// Replaced by a new SqlConnection on every SqlConnOpen call and closed by SqlConnClose. It
        /// is open only between those two calls, which the callers make inside lock (lockvar), so
        /// code outside the lock must not count on it being open.
        /// </summary>
        public SqlConnection sqlConn;
        private string dataStorageConnectionString;
        /// <summary>
        /// Static, so every TSDB instance synchronises on the same object. ExecuteNonQuery, both
        /// Fill overloads, FillSchema, TryTSDBConnect and bulkInsert hold it from SqlConnOpen until
        /// the shared connection is closed again.
        /// </summary>
        public static object lockvar = "";
        /// <summary>
        /// Timeout in seconds given to commands built by CreateSqlCommand. CleanUpDatabase
        /// overrides the timeout on its commands with multiples of TSEnvironment.SqlCommandTimeout,
        /// or 0 for the Log batches.
        /// </summary>
        public int sqlCommandTimeout = 15;
        /// <summary>
        /// Count of consecutive failed opens in SqlConnOpen, shared by all instances. It is reset
        /// to 0 by a successful open and by the constructor. Together with MAX_TRIES it only
        /// selects the wording of the log message; it does not stop further attempts.
        /// </summary>
        public static int NUM_TRIES;
        public static int MAX_TRIES = 3;    //Anzahl der Verbindungsversuche zur DB
        private TSLogger logger;
        private string logDirPath;
        private TSEnvironment sysEnv;
        /// <summary>
        /// True only between a successful SqlConnOpen and the next SqlConnClose. Callers test it
        /// right after SqlConnOpen to decide whether their statement may run.
        /// </summary>
        private bool connected;

        /// <summary>
        /// Used in LogDB in two ways. A filter with no bit inside this mask counts as a level-only
        /// filter. An event passes the subsystem test only if it shares a bit inside the mask with
        /// the filter.
        /// </summary>
        private const int LogSubSystemMask = 0xFFFF;     // Bits der Subsysteme in TSLogCategories

        /// <summary>
        /// Starts as DefaultAll, but the constructor overwrites it with the logger's filter. Later
        /// changes through LogFilterByCategory affect only this instance's LogDB decisions.
        /// </summary>
        private TSLogCategories logFilterByCategory = TSLogCategories.DefaultAll;

        /// <summary>
        /// Keeps the references it is given and opens no connection; the first database call or
        /// TryTSDBConnect does that. Resetting the static NUM_TRIES here restarts the failure count
        /// for every instance.
        /// </summary>
        public TSDB(TSLogger logger, String dataStorageConnectionString, string logDirPath, RENBETIX.TService.BusinessLayer.Service.TSEnvironment env)
        {
            this.logger = logger;
            this.logDirPath = logDirPath;
            this.dataStorageConnectionString = dataStorageConnectionString;
            this.sysEnv = env;
            NUM_TRIES = 0;
            // Copied once, as an enum value, so later changes to the logger's own filter are not
            // seen by this instance.
            logFilterByCategory = logger.LogFilterByCategory;
        }

        public TSLogCategories LogFilterByCategory
        {
            get
            {
                return this.logFilterByCategory;
            }

            set
            {
                this.logFilterByCategory = value;
            }
        }

        /// <summary>
        /// Ausführen eines SQL-Statements
        /// </summary>
        /// <param name="cmd">SQLCommandStatement</param>
        /// <returns>Anzahl der von diesem Statement betroffenen Sätze</returns>
        public int ExecuteNonQuery(SqlCommand cmd)
        {
            // Passes 0 and an empty message. Because the extra Development entry needs a non-empty
            // message, none is written for this call. The command is still disposed when
            // ExecuteNonQuery returns.
            return ExecuteNonQuery(cmd, 0, "");
        }

        /// <summary>
        /// Ausführen eines SQL-Statements
        /// </summary>
        /// <param name="sql">SQL-Statement als String</param>
        /// <returns>Anzahl der von diesem Statement betroffenen Sätze</returns>
        public int ExecuteNonQuery(String sql)
        {
            // CreateSqlCommand supplies the timeout from sqlCommandTimeout. The text runs as
            // CommandType.Text, the SqlCommand default, and ExecuteNonQuery attaches the
            // connection.
            SqlCommand cmd = CreateSqlCommand();
            cmd.CommandText = sql;
            return ExecuteNonQuery(cmd, 0, "");
        }

        
        /// <summary>
        /// Ausführen eines SQL-Statements
        /// </summary>
        /// <param name="cmd">SQLCommandStatement</param>
        /// <param name="logCategory">Log-Categorie</param>
        /// <param name="logMessage">Error-Message, die im Log geschreiben wird (ReturnValue &lt; 0)</param>
        /// <returns>Anzahl der von diesem Statement betroffenen Sätze</returns>
        public int ExecuteNonQuery(SqlCommand cmd, TSLogCategories logCategory, string logMessage)
        {
            // Result codes are as follows. -1 means the connection could not be opened, or ADO.NET
            // reported no row count and the return value was not 0. -100 means execution threw.
            // Any other value is the row count. Callers such as UpdateDataBase treat anything
            // above -1 as success.
            int affectedRows = -1;
            bool isLogInsert = false;
            string sqlCmdString = String.Empty;
            Exception execException = null;
            // DateTime ticks are 100 ns, so (now - startTime) / 10000 in the log calls below gives
            // milliseconds. For example, 2,500,000 ticks become 250 ms. The time includes waiting
            // for the lock.
            long startTime = DateTime.Now.Ticks;
            bool connWasOk = false;

            // Held from opening to closing the shared sqlConn. No other locked method of any
            // instance can replace or close the connection while the statement runs.
            lock (lockvar)
            {
                SqlConnOpen();

                // Any connection already set on the command is replaced by the freshly opened
                // shared one. A command built on another SqlConnection, as in CleanUpDatabase,
                // therefore runs here on sqlConn. The assignment happens even when opening failed.
                cmd.Connection = this.sqlConn;
                if (!connected)
                {
                    // Logged file-only, since the last argument is true. connWasOk stays false, so
                    // none of the entries after the lock are written. The method returns -1 and
                    // the command is left undisposed.
                    this.LogEvent(TSLogCategories.Error | TSLogCategories.SQL | TSLogCategories.System, TSEnvironment.ResMgr.GetString("sConnectionClosed"), "Datenbankverbindung konnte nicht geöffnet werden.", true);
                }
                else
                {
                    connWasOk = true;
                    try
                    {
                        // Adds an extra parameter that receives the batch's RETURN value. It stays
                        // on the command, which the finally block disposes.
                        cmd.Parameters.Add("@RETURN_VALUE", SqlDbType.Int).Direction = ParameterDirection.ReturnValue;
                        affectedRows = cmd.ExecuteNonQuery();
                        int returnValue = Convert.ToInt32(cmd.Parameters["@RETURN_VALUE"].Value);

                        // Statements without a row count, such as DDL or batches under SET
                        // NOCOUNT, make ExecuteNonQuery return -1. When the return value reads 0,
                        // the result is turned into 0, so such a batch counts as success for
                        // callers testing > -1. Example: ALTER TABLE gives affectedRows -1 and
                        // returnValue 0, so the method returns 0.
                        if (affectedRows == -1 && returnValue == 0)
                        {
                            affectedRows = returnValue;
                        }
                    }
                    catch (Exception ex)
                    {
                        // -100 marks an exception and is distinct from the -1 of an unopened
                        // connection or missing row count. Both are below 0 and both produce the
                        // error entry after the lock.
                        affectedRows = -100;
                        string msg = String.Empty;
                        string dtl = String.Empty;
                        execException = ex;
                        // A failing insert into the Log table is recognised by its command text.
                        // For it, @Message and @Details are read so the lost log text survives in
                        // the file log. The failure is logged file-only, so it cannot queue yet
                        // another database log insert. Reading the parameters throws when they are
                        // absent, and the empty catch absorbs that.
                        if (!String.IsNullOrEmpty(cmd.CommandText) && cmd.CommandText.IndexOf("INSERT INTO LOG", StringComparison.OrdinalIgnoreCase) != -1)
                        {
                            isLogInsert = true;
                            try
                            {
                                if (cmd.Parameters != null)
                                {
                                    msg = Convert.ToString(cmd.Parameters["@Message"].Value);
                                    dtl = Convert.ToString(cmd.Parameters["@Details"].Value);
                                }
                            }
                            catch { }
                        }
                        if (isLogInsert)
                        {
                            this.LogEvent(TSLogCategories.Exception | TSLogCategories.SQL | TSLogCategories.System, TSEnvironment.ResMgr.GetString("sException"),
                            "Fehler beim Loggen in DB. Message=" + msg + "; Details=" + dtl + "; " + ex.ToString() + "; " + (String.IsNullOrEmpty(cmd.CommandText) ? "" : cmd.CommandText), true);
                        }
                    }
                    finally
                    {
                        // Closes the shared connection even after an exception. Through
                        // SqlConnClose it also sets connected to false for the next caller.
                        SqlConnUnLock();

                        // Command text and parameter values are captured before Dispose, because
                        // the log entries after the lock still need them.
                        sqlCmdString = this.SqlCmdToString(cmd);
                        if (cmd != null)
                            cmd.Dispose();
                    }
                }
            }

            // This logging runs after the lock is released, so time spent in the logger does not
            // hold up other database calls. It is skipped entirely for failed log inserts, which
            // were already reported file-only.
            if (connWasOk && !isLogInsert)
            {
                //im Exception-Fehler-Fall Exception loggen
                if (execException != null)
                    this.LogEvent(TSLogCategories.Exception | TSLogCategories.SQL | TSLogCategories.System, TSEnvironment.ResMgr.GetString("sException"),
                        execException.ToString() + "; "+sqlCmdString, 0, null, null, (DateTime.Now.Ticks - startTime) / 10000);

                // Written only when the caller passes both a category other than None and a
                // non-empty message. The caller's category itself is not used for the entry, which
                // always goes out as Development | SQL together with the row count.
                if (logCategory != TSLogCategories.None && !String.IsNullOrEmpty(logMessage))
                {
                    // evtl. eine zusätzlichen DevLog schreiben
                    this.LogEvent(TSLogCategories.Development | TSLogCategories.SQL, TSEnvironment.ResMgr.GetString("sDebug"), "AffectedRows=" + affectedRows + "; " + logMessage + "; " + sqlCmdString, 0, null, null, (DateTime.Now.Ticks - startTime) / 10000);
                }

                // Every negative result gets an error entry. Successful statements other than log
                // inserts get a Development "SQL beendet" entry with the elapsed milliseconds.
                if (affectedRows < 0)
                    this.LogEvent(TSLogCategories.Error | TSLogCategories.SQL, TSEnvironment.ResMgr.GetString("sError"), "Fehler beim Ausführen SQL-Statement: " + sqlCmdString, 0, null, null, (DateTime.Now.Ticks - startTime) / 10000);
                else if (!String.IsNullOrEmpty(cmd.CommandText) && cmd.CommandText.IndexOf("INSERT INTO LOG", StringComparison.OrdinalIgnoreCase) == -1)
                    this.LogEvent(TSLogCategories.Development | TSLogCategories.SQL, TSEnvironment.ResMgr.GetString("sDebug"), "SQL beendet. " + (String.IsNullOrEmpty(sqlCmdString) ? "" : sqlCmdString), 0, null, null, (DateTime.Now.Ticks - startTime) / 10000);
            }

            return affectedRows;
        }

        /// <summary>
        /// Ausführen eines SQL-Statements
        /// </summary>
        /// <param name="dataSet">DataSet wo das Ergebnis geschrieben wird</param>
        /// <param name="srcTableName">Table-Name im DataSet</param>
        /// <param name="sql">Query-Statement</param>
        /// <returns>Anzahl der von diesem Statement betroffenen Sätze</returns>
        public int Fill(DataSet dataSet, string srcTableName, string sql)
        {
            // Returns the adapter's row count. It returns -1 when the connection failed or Fill
            // threw, and -100 when the named table is missing from the DataSet afterwards.
            // Failures are logged and never rethrown, so callers must check the result or the
            // DataSet.
            Stopwatch sw = new Stopwatch();
            sw.Start();
            int rowsAffected = -1;
            lock (lockvar)
            {
                SqlConnOpen();
                if (connected)
                {
                    try
                    {
                        // The adapter gets the already open shared connection. A DataAdapter
                        // leaves an open connection open, so closing is left to SqlConnUnLock in
                        // the finally block.
                        SqlDataAdapter da = new SqlDataAdapter(sql, this.sqlConn);
                        // Row conversion errors reach da_fillerror before the adapter throws them
                        // into the catch below.
                        da.FillError += new FillErrorEventHandler(this.da_fillerror);
                        rowsAffected = da.Fill(dataSet, srcTableName);
                        // A query that returns no result set adds no table. In that case the
                        // schema of the whole DataSet is written to
                        // logDirPath\LOGTS\<ticks>.<table>.xml, and the result becomes -100. For
                        // example, srcTableName "MetaData" gives a file ending in ".MetaData.xml".
                        if (!dataSet.Tables.Contains(srcTableName))
                        {
                            this.LogEvent(TSLogCategories.Error | TSLogCategories.SQL, TSEnvironment.ResMgr.GetString("sFillDataSet"), "Tabelle " + srcTableName + " nicht im DataSet; SQL=" + sql, 0, null, null, sw.ElapsedMilliseconds);
                            dataSet.WriteXmlSchema(this.logDirPath + "\\LOGTS\\" + DateTime.Now.Ticks.ToString() + "." + srcTableName + ".xml");
                            rowsAffected = -100;
                        }
                    }
                    catch (Exception ex)
                    {
                        this.LogEvent(TSLogCategories.Exception | TSLogCategories.SQL | TSLogCategories.System, TSEnvironment.ResMgr.GetString("sFillDataSet"), "SQL=" + (String.IsNullOrEmpty(sql) ? "" : sql) + "; " + ex.ToString(), 0, null, null, sw.ElapsedMilliseconds);
                    }
                    finally
                    {
                        SqlConnUnLock();
                    }
                }
                else
                {
                    this.LogEvent(TSLogCategories.Error | TSLogCategories.SQL | TSLogCategories.System, TSEnvironment.ResMgr.GetString("sConnectionClosed"), "Datenbankverbindung konnte nicht geöffnet werden. SQL=" + (String.IsNullOrEmpty(sql) ? "" : sql), true);
                }
            }

            (sw).Stop(); ;
            // The closing Development entry is written on every path, failures included. Its
            // duration covers the lock wait as well as the query.
            this.LogEvent(TSLogCategories.Development | TSLogCategories.SQL, TSEnvironment.ResMgr.GetString("sDebug"), "SQL beendet. " + (String.IsNullOrEmpty(sql) ? "" : sql), 0, null, null, sw.ElapsedMilliseconds);
            return rowsAffected;
        }

        /// <summary>
        /// Ausführen eines SQL-Statements
        /// </summary>
        /// <param name="dataSet">DataSet wo das Ergebnis geschrieben wird</param>
        /// <param name="sql">Query-Statement</param>
        /// <returns>Anzahl der von diesem Statement betroffenen Sätze</returns>
        public int Fill(DataSet dataSet, string sql)
        {
            // Lets the adapter name the tables itself, Table, Table1 and so on for several result
            // sets, so there is no missing-table check. Returns the row count, or -1 when the
            // connection failed or Fill threw.
            Stopwatch sw = new Stopwatch();
            sw.Start();
            int rowsAffected = -1;
            lock (lockvar)
            {
                SqlConnOpen();
                if (connected)
                {
                    try
                    {
                        SqlDataAdapter da = new SqlDataAdapter(sql, this.sqlConn);
                        da.FillError += new FillErrorEventHandler(this.da_fillerror);
                        rowsAffected = da.Fill(dataSet);
                    }
                    catch (Exception ex)
                    {
                        this.LogEvent(TSLogCategories.Exception | TSLogCategories.SQL | TSLogCategories.System, TSEnvironment.ResMgr.GetString("sFillDataSet"), "SQL=" + (String.IsNullOrEmpty(sql) ? "" : sql) + "; " + ex.ToString(), 0, null, null, sw.ElapsedMilliseconds);
                    }
                    finally
                    {
                        SqlConnUnLock();
                    }
                }
                else
                {
                    this.LogEvent(TSLogCategories.Error | TSLogCategories.SQL | TSLogCategories.System, TSEnvironment.ResMgr.GetString("sConnectionClosed"), "Datenbankverbindung konnte nicht geöffnet werden. SQL=" + (String.IsNullOrEmpty(sql) ? "" : sql), true);
                }
            }

            (sw).Stop(); ;
            this.LogEvent(TSLogCategories.Development | TSLogCategories.SQL, TSEnvironment.ResMgr.GetString("sDebug"), "SQL beendet. " + (String.IsNullOrEmpty(sql) ? "" : sql), 0, null, null, sw.ElapsedMilliseconds);
            return rowsAffected;
        }

        /// <summary>
        /// Ausführen eines SQL-Statements
        /// </summary>
        /// <param name="dataSet">DataSet wo das Ergebnis geschrieben wird</param>
        /// <param name="srcTableName">Table-Name im DataSet</param>
        /// <param name="sql">Query-Statement</param>
        /// <param name="withData">Werden neben dem Schema auch die Daten gelesen</param>
        /// <returns>Array of DataTables containing source schema.</returns>
        public DataTable[] FillSchema(DataSet dataSet, string srcTableName, string sql, bool withData)
        {
            // Adds the source schema for srcTableName to the DataSet: columns, types and key
            // information. When withData is true it also fills the rows. Returns the tables
            // FillSchema added, or null when the connection or the call failed. A table still
            // missing afterwards is logged, and the DataSet schema is written to the LOGTS folder
            // as in Fill.
            Stopwatch sw = new Stopwatch();
            sw.Start();
            DataTable[] res = null;
            int rowsAffected = -1;
            lock (lockvar)
            {
                SqlConnOpen();
                if (connected)
                {
                    try
                    {
                        SqlDataAdapter da = new SqlDataAdapter(sql, this.sqlConn);
                        da.FillError += new FillErrorEventHandler(this.da_fillerror);
                        // SchemaType.Source keeps the column names exactly as the query returns
                        // them, ignoring table mappings on the adapter.
                        res = da.FillSchema(dataSet, SchemaType.Source, srcTableName);

                        if (withData)
                        {
                            // Fill adds the rows to the table FillSchema just prepared, so the
                            // declared primary key applies while rows are loaded.
                            rowsAffected = da.Fill(dataSet, srcTableName);
                        }
                        if (!dataSet.Tables.Contains(srcTableName))
                        {
                            this.LogEvent(TSLogCategories.Error | TSLogCategories.SQL, TSEnvironment.ResMgr.GetString("sFillDataSet"), "Tabelle " + srcTableName + " nicht im DataSet; SQL=" + sql, 0, null, null, sw.ElapsedMilliseconds);
                            dataSet.WriteXmlSchema(this.logDirPath + "\\LOGTS\\" + DateTime.Now.Ticks.ToString() + "." + srcTableName + ".xml");
                            rowsAffected = -100;
                        }
                    }
                    catch (Exception ex)
                    {
                        this.LogEvent(TSLogCategories.Exception | TSLogCategories.SQL | TSLogCategories.System, TSEnvironment.ResMgr.GetString("sFillDataSet"), "SQL=" + (String.IsNullOrEmpty(sql) ? "" : sql) + "; " + ex.ToString(), 0, null, null, sw.ElapsedMilliseconds);
                    }
                    finally
                    {
                        SqlConnUnLock();
                    }
                }
                else
                {
                    this.LogEvent(TSLogCategories.Error | TSLogCategories.SQL | TSLogCategories.System, TSEnvironment.ResMgr.GetString("sConnectionClosed"), "Datenbankverbindung konnte nicht geöffnet werden. SQL=" + (String.IsNullOrEmpty(sql) ? "" : sql), true);
                }
            }

            (sw).Stop(); ;
            this.LogEvent(TSLogCategories.Development | TSLogCategories.SQL, TSEnvironment.ResMgr.GetString("sDebug"), "SQL beendet. " + (String.IsNullOrEmpty(sql) ? "" : sql), 0, null, null, sw.ElapsedMilliseconds);
            return res;
        }

        /// <summary>
        /// Ausführen eines SQL-Statements
        /// </summary>
        /// <param name="sql">SQL-Statement als String</param>
        /// <returns>Skalarer Wert</returns>
        public object ExecuteScalar(String sql)
        {
            // Opens its own connection from the connection string instead of the shared sqlConn,
            // and takes no lock, so it can run while another thread holds lockvar. Returns the
            // first column of the first row. It returns null on failure or when the query returns
            // no row; a NULL column arrives as DBNull.Value and is not reported as an error.
            String sqlCmdString = String.Empty;

            Stopwatch sw = new Stopwatch();
            sw.Start();

            object result = null;
            using (SqlConnection sqlconn = new SqlConnection(this.dataStorageConnectionString))
            {
                try
                {
                    this.LogEvent(TSLogCategories.Debug | TSLogCategories.System, TSEnvironment.ResMgr.GetString("sDebug"), "DB öffnen", true);
                    sqlconn.Open();
                    // Open throws on failure rather than leaving the state closed, so failures
                    // normally reach the catch; this state test is a second guard.
                    if (sqlconn.State != ConnectionState.Open)
                    {
                        this.LogEvent(TSLogCategories.Error | TSLogCategories.SQL | TSLogCategories.System, TSEnvironment.ResMgr.GetString("sConnectionClosed"), "Datenbankverbindung konnte nicht geöffnet werden.", true);
                    }
                    else
                    {

                        SqlCommand cmd = new SqlCommand(sql, sqlconn);
                        // Captured before execution so that an exception entry can still show the
                        // statement.
                        sqlCmdString = this.SqlCmdToString(cmd);
                        result = cmd.ExecuteScalar();
                    }
                }
                catch (Exception ex)
                {
                    this.LogEvent(TSLogCategories.Exception | TSLogCategories.SQL, TSEnvironment.ResMgr.GetString("sException"), ex.ToString() + "; SQL="+sqlCmdString, 0, null, null, sw.ElapsedMilliseconds);
                }
                finally
                {
                    // The using block disposes the connection anyway. Close is wrapped so that a
                    // failure while closing does not replace the result already read.
                    try { sqlconn.Close(); }
                    catch { }
                    sw.Stop();
                }
            }

            // null covers both an exception and an empty result set, so a query that simply finds
            // no row is also logged as an error.
            if (result == null)
            {
                this.LogEvent(TSLogCategories.Error | TSLogCategories.SQL, TSEnvironment.ResMgr.GetString("sError"), "Fehler beim Ausführen SQL-Statement: " + sqlCmdString, 0, null, null, sw.ElapsedMilliseconds);
            }

            this.LogEvent(TSLogCategories.Development | TSLogCategories.SQL, TSEnvironment.ResMgr.GetString("sDebug"), "SQL beendet. " + (String.IsNullOrEmpty(sqlCmdString) ? "" : sqlCmdString), 0, null, null, sw.ElapsedMilliseconds);
            return result;
        }

        /// <summary>
        /// Evtl language Wartezeiten bei Stored Procedures werden beachtet
        /// </summary>
        /// <param name="sqlSelect">SQL-Statement als String</param>
        /// <param name="tableName">Name für DataTable</param>
        /// <returns></returns>
        public DataTable ExecuteReader(String sqlSelect,String tableName)
        {
            // Loads the whole result into a new DataTable named tableName, which keeps its default
            // name when tableName is empty. It uses a private connection and does not take
            // lockvar. Returns null after any failure; a query with no rows returns an empty
            // table.
            String sqlCmdString = String.Empty;
            Stopwatch sw = new Stopwatch();
            sw.Start();

            DataTable resultDataTable = new DataTable();
            if (!String.IsNullOrEmpty(tableName))
                resultDataTable.TableName = tableName;
            using (SqlConnection sqlconn = new SqlConnection(this.dataStorageConnectionString))
            {
                try
                {
                    this.LogEvent(TSLogCategories.Debug | TSLogCategories.System, TSEnvironment.ResMgr.GetString("sDebug"), "DB öffnen", true);
                    sqlconn.Open();
                    if (sqlconn.State != ConnectionState.Open)
                    {
                        this.LogEvent(TSLogCategories.Error | TSLogCategories.SQL | TSLogCategories.System, TSEnvironment.ResMgr.GetString("sConnectionClosed"), "Datenbankverbindung konnte nicht geöffnet werden.", true);
                    }
                    else
                    {

                        SqlCommand cmd = new SqlCommand(sqlSelect, sqlconn);
                        sqlCmdString = this.SqlCmdToString(cmd);

                        SqlDataReader sqlDataReader = cmd.ExecuteReader();        // use ExecuteReader, because SP can need some time (lockwait, etc)
                        try
                        {
                            try
                            {
                                resultDataTable.Load(sqlDataReader);
                            }
                            catch (Exception ex)
                            {
                                // Wrapping marks the failure as one that happened while reading
                                // rows, not while opening or executing. The outer catch logs the
                                // wrapper, whose ToString includes the inner exception.
                                throw new Exception("Daten lesen.", ex);
                            }
                        }
                        finally
                        {
                            // Closed in the finally block, so the reader is released even when
                            // Load throws.
                            sqlDataReader.Close();
                        }
                    }
                }
                catch (Exception ex)
                {
                    resultDataTable = null;
                    this.LogEvent(TSLogCategories.Exception | TSLogCategories.SQL, TSEnvironment.ResMgr.GetString("sException"), ex.ToString() + "; SQL=" + sqlCmdString, 0, null, null, sw.ElapsedMilliseconds);
                }
                finally
                {
                    try { sqlconn.Close(); }
                    catch { }
                }
            }

            if (resultDataTable == null)
            {
                this.LogEvent(TSLogCategories.Error | TSLogCategories.SQL, TSEnvironment.ResMgr.GetString("sError"), "Fehler beim Ausführen SQL-Statement: " + sqlCmdString, 0, null, null, sw.ElapsedMilliseconds);
            }

            this.LogEvent(TSLogCategories.Development | TSLogCategories.SQL, TSEnvironment.ResMgr.GetString("sDebug"), "SQL beendet. " + (String.IsNullOrEmpty(sqlCmdString) ? "" : sqlCmdString), 0, null, null, sw.ElapsedMilliseconds);
            sw.Stop();
            return resultDataTable;
        }

        /// <summary>
        ///    Create a SqlCommand object with standard parameters
        /// </summary>
        /// <returns>SqlCommand</returns>
        public SqlCommand CreateSqlCommand()
        {
            // Sets the timeout from sqlCommandTimeout, 15 seconds unless changed, and subscribes
            // cmd_statecomplete. Text, parameters and connection are left to the caller;
            // ExecuteNonQuery assigns the connection.
            SqlCommand cmd = new SqlCommand();
            cmd.CommandTimeout = this.sqlCommandTimeout;
            cmd.StatementCompleted += new StatementCompletedEventHandler(this.cmd_statecomplete);
            return cmd;
        }

        /// <summary>
        /// Mehrmaliges Testen, ob DB-Verbindung aufgebaut werden kann.
        /// </summary>
        /// <param name="maxAttemps">Anzahl der maximalen Versuche</param>
        /// <returns></returns>
        public bool TryTSDBConnect(int maxAttemps)
        {
            // Each attempt opens the shared connection under lockvar. When it opens, the attempt
            // records success and closes the connection again at once. After failed attempt n the
            // thread sleeps n² seconds: with maxAttemps 3 the pauses are 1, 4 and 9 seconds, plus
            // the 2-second pause SqlConnOpen adds after a SqlException. Returns true if any
            // attempt opened the connection. A maxAttemps of 0 or less makes no attempt and
            // returns false.
            int attempt = 0;
            bool connSuccess = false;
            int sleepTime = 0;

            while (!this.connected && attempt < maxAttemps)
            {
                attempt++;
                bool opened;
                lock (lockvar)
                {
                    SqlConnOpen();
                    opened = this.connected;
                    if (opened)
                    {
                        connSuccess = true;
                        SqlConnUnLock();
                    }
                }
                if (!opened)
                {
                    sleepTime = attempt * attempt;
                    this.LogEvent(TSLogCategories.Error | TSLogCategories.SQL | TSLogCategories.System, TSEnvironment.ResMgr.GetString("sOpenDatabaseConn"), "Datenbankverbindung nicht geöffnet. Keine Verbindung zur Tservice-Datenbank. " + attempt + ". Versuch von "+maxAttemps.ToString() +" Warte " + sleepTime + " Sekunden bis zum nächsten Versuch.", true);
                    Thread.Sleep(new TimeSpan(0, 0, sleepTime));
                }
            }
            if (!connSuccess)
            {
                LogEvent(TSLogCategories.Error | TSLogCategories.SQL | TSLogCategories.System, TSEnvironment.ResMgr.GetString("sConnectionClosed"), "Verbindungversuch zur TService-Datenbank ist nach " + attempt + " Versuchen endgültig fehlgeschlagen.", true);
            }
            return connSuccess;
        }

        /// <summary>
        /// Gegenstück zu SqlConnOpen(): schließt die Verbindung wieder.
        /// </summary>
        public void SqlConnUnLock()
        {
            // Only closes the connection and releases no lock itself. The callers' lock (lockvar)
            // block is what serialises access.
            SqlConnClose();
        }

        /// <summary>
        /// Errors while closing are logged file-only and swallowed. connected is cleared in every
        /// case, so a caller never sees a stale true after a close.
        /// </summary>
        public void SqlConnClose()
        {
            try
            {
                if (this.sqlConn != null)
                    this.sqlConn.Close();
            }
            catch (SqlException ex)
            {
                this.LogEvent(TSLogCategories.Exception | TSLogCategories.SQL | TSLogCategories.System, TSEnvironment.ResMgr.GetString("sCloseDatabaseConn"), ex.State.ToString() + " error number " + ex.Number + "; Meldung: " + ex.Message, true);
            }
            catch (Exception ex)
            {
                this.LogEvent(TSLogCategories.Exception | TSLogCategories.SQL | TSLogCategories.System, TSEnvironment.ResMgr.GetString("sCloseDatabaseConn"), ex.ToString(), true);
            }
            finally
            {
                this.connected = false;
            }
        }

        public string SqlCmdToString(SqlCommand cmd)
        {
            string parameterList = "";
            if (cmd != null)
            {
                if (cmd.Parameters != null)
                {
                    foreach (SqlParameter par in cmd.Parameters)
                    {
                        try
                        {
                            parameterList += par.ParameterName + "=" + (par.Value != null ? par.Value.ToString().Trim() : "") + "\r\n";
                        }
                        catch { }
                    }
                }
                else
                {
                    return "NULL-Reference auf cmd.Parameters";
                }
                return (String.IsNullOrEmpty(cmd.CommandText) ? "" : cmd.CommandText) + "\r\n" + parameterList + "\r\n";
            }
            else
            {
                return "NULL-Reference auf cmd";
            }
        }



        /// <summary>
        /// Löschen von zu alten Datenbank-Sätzen 
        /// </summary>
        /// <param name="tableName">Tabellen-Name</param>
        /// <param name="KeepDays">Anzahl der Tage</param>
        public void CleanUpDatabase(string tableName, int KeepDays)
        {
            // Deletes aged rows for two table groups, chosen by tableName. "TE" purges event rows
            // older than KeepDays and then orphaned TEExtended rows. "LOG" purges the Log table in
            // batches, then LogMethods and LogMessages entries whose lastLog is older than
            // KeepDays. Any other name is only logged as invalid. The local connection only checks
            // that the database can be opened; the deletes run through ExecuteNonQuery, which
            // moves each command onto the shared connection.
            int affRows = 0;

            // asynchrone Verarbeitung im Verbindungsstring zulassen
            SqlConnectionStringBuilder sb = new SqlConnectionStringBuilder(this.dataStorageConnectionString);
            sb.AsynchronousProcessing = true;

            using (SqlConnection sqlconn = new SqlConnection(sb.ConnectionString))
            {
                // This first command is built directly on the local connection, without
                // CreateSqlCommand. ExecuteNonQuery later replaces its connection with the shared
                // one.
                SqlCommand cmd = new SqlCommand(null, sqlconn);
                cmd.CommandType = CommandType.Text;
                cmd.CommandTimeout = TSEnvironment.SqlCommandTimeout * 2;
                try
                {
                    sqlconn.Open();
                    // Returns without deleting anything when the local connection does not reach
                    // the open state.
                    if (sqlconn.State != ConnectionState.Open)
                    {
                        this.LogEvent(TSLogCategories.Error | TSLogCategories.SQL | TSLogCategories.System, TSEnvironment.ResMgr.GetString("sConnectionClosed"), "Datenbankverbindung konnte nicht geöffnet werden.", true);
                        return;
                    }

                    switch (tableName)
                    {
                        case "TE":
                            // The cut-off is the current local time minus KeepDays. For example,
                            // KeepDays 30 keeps events fetched within the last 30 days.
                            cmd.Parameters.Add("@TEDelDate", SqlDbType.DateTime).Value = DateTime.Now.AddDays(-1 * KeepDays);
                            // Only events in state SavedInDB or Ignored are removed, and at most
                            // 1000 per call, so a larger backlog shrinks over several runs.
                            cmd.CommandText = "DELETE TOP(1000) FROM TE WHERE TEGetTime < @TEDelDate " +
                                                " AND (TEStorageState = " + ((int)TSTEStorage.SavedInDB).ToString() +
                                                "   OR TEStorageState = " + ((int)TSTEStorage.Ignored).ToString() + "); ";
                            // Category Message | System together with a text makes ExecuteNonQuery
                            // add its Development entry. The count is also logged as a Message
                            // entry, where -1 or -100 marks a failed delete.
                            affRows = this.ExecuteNonQuery(cmd, TSLogCategories.Message | TSLogCategories.System, TSEnvironment.ResMgr.GetString("sCleanUpDatabase") + " - In Tabelle " + tableName);
                            LogEvent(TSLogCategories.Message | TSLogCategories.System, TSEnvironment.ResMgr.GetString("sCleanUpDatabase"), TSEnvironment.ResMgr.GetString("sCleanUpDatabase") + " - In Tabelle " + tableName + " " + affRows.ToString() + " Sätze gelöscht.");

                            // A new command is needed because ExecuteNonQuery disposed the
                            // previous one.
                            cmd = this.CreateSqlCommand();
                            cmd.CommandType = CommandType.Text;
                            cmd.CommandTimeout = TSEnvironment.SqlCommandTimeout * 2;
                            // Removes extension rows whose event no longer exists in TE, including
                            // those orphaned by the delete just before.
                            cmd.CommandText = "DELETE FROM TEExtended WHERE teventid NOT IN (SELECT teventid FROM te) ";
                            affRows = this.ExecuteNonQuery(cmd, TSLogCategories.Message | TSLogCategories.System, TSEnvironment.ResMgr.GetString("sCleanUpDatabase") + " - In Tabelle TEExtended");
                            LogEvent(TSLogCategories.Message | TSLogCategories.System, TSEnvironment.ResMgr.GetString("sCleanUpDatabase"), TSEnvironment.ResMgr.GetString("sCleanUpDatabase") + " - In Tabelle TEExtended " + affRows.ToString() + " Sätze gelöscht.");

                            break;
                        case "LOG":

                            cmd = this.CreateSqlCommand();
                            cmd.CommandType = CommandType.Text;
                            cmd.CommandTimeout = 0;     // infinit
                            // bsize is the counted row total at or below which the loop stops;
                            // tsize is the batch size put into DELETE TOP.
                            int bsize = 1000;
                            int tsize = 1000;
                            int dcount = 0;
                            // If ExecuteScalar fails it returns null, and the (int) unboxing then
                            // throws. The outer catch logs that, so nothing is deleted from any
                            // Log table in this run.
                            int countRows = (int)this.ExecuteScalar("SELECT count(*) as LogCount FROM Log WITH (NOLOCK);");             // keine exakte Zahl notwendig
                            LogEvent(TSLogCategories.Debug | TSLogCategories.System, TSEnvironment.ResMgr.GetString("sCleanUpDatabase"), TSEnvironment.ResMgr.GetString("sCleanUpDatabase") + " - " + countRows.ToString() + " Logsätze gefunden.");

                            // Deletes batches of tsize rows older than KeepDays while more than
                            // bsize rows are counted, lowering the count by what each batch
                            // removed. A batch that deletes nothing or fails (0 or below) ends the
                            // loop. Example: with 3500 counted and all old, batches delete 1000,
                            // 1000 and 1000; the 500 left end the loop. With a count of 1000 or
                            // less, nothing is deleted from Log.
                            while (countRows > bsize)
                            {
                                if (countRows < tsize)
                                {
                                    tsize = countRows - bsize;
                                }
                                // KeepDays goes into the statement text. KeepDays 30 gives WHERE
                                // time < DATEADD(dd, -30, GETDATE()), evaluated with the server's
                                // clock.
                                cmd.CommandText = "DELETE TOP (" + tsize + ") FROM Log WHERE time < DATEADD(dd, -" + KeepDays + ", GETDATE()) ";
                                // The single-argument overload writes no extra Development entry.
                                // A -100 from a failed batch ends the loop at the check below.
                                affRows = this.ExecuteNonQuery(cmd);
                                dcount = dcount + affRows;
                                countRows = countRows - affRows;
                                LogEvent(TSLogCategories.Debug | TSLogCategories.System, TSEnvironment.ResMgr.GetString("sCleanUpDatabase"), TSEnvironment.ResMgr.GetString("sCleanUpDatabase") + " - " + affRows.ToString() + " Logsätze gelöscht.");
                                if (affRows <= 0)
                                {
                                    break;
                                }
                            }

                            LogEvent(TSLogCategories.Message | TSLogCategories.System, TSEnvironment.ResMgr.GetString("sCleanUpDatabase"), "In Tabelle Log " + dcount.ToString() + " Sätze gelöscht.");

                            cmd = this.CreateSqlCommand();
                            cmd.CommandType = CommandType.Text;
                            cmd.CommandTimeout = TSEnvironment.SqlCommandTimeout * 4;
                            // Removes method names whose lastLog is older than KeepDays. lastLog
                            // is refreshed by the tr_logstatistics trigger created in the 1.5.0001
                            // update, and logmessages below is purged the same way.
                            cmd.CommandText = "DELETE logmethods WHERE lastLog < DATEADD(dd, -" + KeepDays + ", GETDATE()) ";
                            affRows = this.ExecuteNonQuery(cmd, TSLogCategories.Message | TSLogCategories.System, TSEnvironment.ResMgr.GetString("sCleanUpDatabase") + " - In Tabelle LogMethods");
                            LogEvent(TSLogCategories.Message | TSLogCategories.System, TSEnvironment.ResMgr.GetString("sCleanUpDatabase"), TSEnvironment.ResMgr.GetString("sCleanUpDatabase") + " - In Tabelle LogMethods " + affRows.ToString() + " Sätze gelöscht.");

                            cmd = this.CreateSqlCommand();
                            cmd.CommandType = CommandType.Text;
                            cmd.CommandTimeout = TSEnvironment.SqlCommandTimeout * 4;
                            cmd.CommandText = "DELETE logmessages WHERE lastlog < DATEADD(dd, -" + KeepDays + ", GETDATE()) ";
                            affRows = this.ExecuteNonQuery(cmd, TSLogCategories.Message | TSLogCategories.System, TSEnvironment.ResMgr.GetString("sCleanUpDatabase") + " - In Tabelle LogMessages");
                            LogEvent(TSLogCategories.Message | TSLogCategories.System, TSEnvironment.ResMgr.GetString("sCleanUpDatabase"), TSEnvironment.ResMgr.GetString("sCleanUpDatabase") + " - In Tabelle LogMessages " + affRows.ToString() + " Sätze gelöscht.");

                            break;
                        default:
                            this.LogEvent(TSLogCategories.Error | TSLogCategories.System, TSEnvironment.ResMgr.GetString("sCleanUpDatabase"), "Ungültiger Tabellenname " + tableName, 0, null, null, 0);
                            break;
                    }
                }
                catch (Exception ex)
                {
                    // Covers failures outside ExecuteNonQuery, for example when the local
                    // connection cannot be opened or the Log count comes back null.
                    this.LogEvent(TSLogCategories.Exception | TSLogCategories.System, TSEnvironment.ResMgr.GetString("sCleanUpDatabase"), ex.ToString());
                }
            }
        }

        /// <summary>
        /// DB auf aktuellen Stand bringen falls ältere Version vorhanden. Verwendung für Tservice
        /// </summary>
        public void UpdateDataBase()
        {
            // Reads the schema version from MetaData, then runs, in ascending order, each
            // migration step whose version is above it. Each step that succeeds writes its own
            // version into MetaData.DBVersion, so a run that stops part way resumes at the next
            // step on the following call. From 1.3.0007 on, a step is skipped once any earlier
            // step has failed; the steps before it run regardless.
            Version curDBVersion = new Version("0.0.0.0");             // aktuelle Datenbank-Version
            int mdDBServerVersion = 0;                                    // Hauptversion des SQL-Servers
            string sql;

            bool errAtUpdate = false;

            System.Data.DataSet dataSet = new DataSet();                 // Rückgabe der gefundenen Daten

            // @@microsoftversion divided by 2^24 keeps only its bits above the low 24, which the
            // code stores as the server's major version.
            this.Fill(dataSet, "MetaData", "SELECT DBVersion, (@@microsoftversion / power(2, 24)) as DBServerVersion FROM Metadata");

            try
            {
                DataTable metaData = dataSet.Tables["MetaData"];
                // The cast fails for a NULL DBVersion, and new Version fails for text it cannot
                // parse. Both land in the catch below, as does a MetaData table missing because
                // Fill failed.
                string dbVersion = (string)metaData.Rows[0]["DBVersion"];
                curDBVersion = new Version(dbVersion);

                mdDBServerVersion = (int)metaData.Rows[0]["DBServerVersion"];
            }
            catch (Exception ex)
            {
                this.LogEvent(TSLogCategories.Exception | TSLogCategories.SQL, "Update Datenbank", "TService Datenbank-Version oder SQL-Server-Version nicht bestimmbar. " + ex.ToString(), 0, null, null, 0);
                // Without a readable version nothing is migrated. This covers no MetaData row, a
                // NULL or unparsable DBVersion, or an unreadable server version.
                curDBVersion = null;
            }
            if (curDBVersion == null)
                return;

            bool databaseLogfileStatus = TSEnvironment.databaseLog;                  //Status für Log in DB wegspeichern
            // For databases below 1.5.0002, database logging stays off until the steps up to
            // 1.5.0001 have run. Meanwhile LogDB writes only to the file logger while those steps
            // drop and rebuild the Log table and its trigger. The saved status is restored even
            // when a step fails.
            if (curDBVersion.CompareTo(new Version("1.5.0002")) < 0)                 // Logging in Logdatenbank wird bei einem Update zurückgesetzt
            {
                if (TSEnvironment.databaseLog == true)
                {
                    TSEnvironment.databaseLog = false;                               // Logging in Logdatenbank ist zurückgesetzt, bei einem Update
                }
            }


            // Every step follows the same pattern: compare, run the batch through ExecuteNonQuery,
            // and on a result above -1 stamp the step's version. Version.ToString drops leading
            // zeros, so "1.3.0001" is stored as "1.3.1", which parses back to an equal version.
            Version version = new Version("1.2.3010");
            if (curDBVersion.CompareTo(version) < 0)
            {
                // Adds nullable columns only, so existing TE rows stay as they are.
                sql = "ALTER TABLE dbo.TE ADD ReaderNo int NULL; " +
                      "ALTER TABLE dbo.TE ADD DoorNo   int NULL; ";
                if (ExecuteNonQuery(sql) > -1)
                {
                    ExecuteNonQuery("Update dbo.MetaData SET DBVersion='" + version + "'");
                }
                else
                {
                    errAtUpdate = true;
                }
            }
            version = new Version("1.2.3011");
            if (curDBVersion.CompareTo(version) < 0)
            {
                // Drops AreaTimes together with its rows and recreates it with the primary key
                // (AccessProfileID, AreaZoneID).
                sql = "DROP TABLE dbo.AreaTimes; " +
                      "CREATE TABLE dbo.AreaTimes (" +
                        "AccessProfileID int NOT NULL, " +
                        "AreaZoneID int NOT NULL,  " +
                        "TimeZoneID int NOT NULL,  " +
                        "IdentMode int NULL,  " +
                        "LastTSUpdate datetime NULL CONSTRAINT [DF_AreaTimes_LastTSUpdate] DEFAULT GETDATE(),  " +
                        "CONSTRAINT [PK_AreaTimes] PRIMARY KEY CLUSTERED ([AccessProfileID],[AreaZoneID]) ON [PRIMARY] " +
                        ") ON [PRIMARY];";
                if (ExecuteNonQuery(sql) > -1)
                {
                    ExecuteNonQuery("Update dbo.MetaData SET DBVersion='" + version + "'");
                }
                else
                {
                    errAtUpdate = true;
                }
            }
            version = new Version("1.2.3017");
            if (curDBVersion.CompareTo(version) < 0)
            {
                // Rows existing at this point get NULL in the new column, because the default
                // applies only to rows inserted later. The 1.3.0007 step fills those NULLs with 0.
                sql = "ALTER TABLE dbo.IDCardSetStates ADD UpdateEffectMode int NULL CONSTRAINT [DF_IDCardSetStates_UpdateEffectMode] DEFAULT 0; ";
                if (ExecuteNonQuery(sql) > -1)
                {
                    ExecuteNonQuery("Update dbo.MetaData SET DBVersion='" + version + "'");
                }
                else
                {
                    errAtUpdate = true;
                }
            }
            version = new Version("1.2.3018");
            if (curDBVersion.CompareTo(version) < 0)
            {
                // Adds default constraints only. Existing TerminalStates rows keep their current
                // values.
                sql = "alter table TerminalStates ADD CONSTRAINT [DF_TerminalStates_ConnStates] DEFAULT (0) FOR ConnStates; " +
                      "alter table TerminalStates ADD CONSTRAINT [DF_TerminalStates_ConnTests] DEFAULT (0) FOR ConnTests; " +
                      "alter table TerminalStates ADD CONSTRAINT [DF_TerminalStates_ConnQosPercent] DEFAULT (0) FOR ConnQosPercent; " +
                      "alter table TerminalStates ADD CONSTRAINT [DF_TerminalStates_ConnLastOk] DEFAULT ('01.01.1900 00:00') FOR ConnLastOk; " +
                      "alter table TerminalStates ADD CONSTRAINT [DF_TerminalStates_ConnLastErr] DEFAULT ('01.01.1900 00:00') FOR ConnLastErr; ";
                if (ExecuteNonQuery(sql) > -1)
                {
                    ExecuteNonQuery("Update dbo.MetaData SET DBVersion='" + version + "'");
                }
                else
                {
                    errAtUpdate = true;
                }
            }

            version = new Version("1.3.0001");
            if (curDBVersion.CompareTo(version) < 0)
            {
                sql = "alter table SubTasksNowToDo add EndTime datetime NULL; " +
                    "alter table CurrentJobs add SubTasksFailed int NULL; " +
                    "alter table CurrentJobs add Trials int NULL CONSTRAINT [DF_CurrentJobs_Trials] DEFAULT 1; " +
                    "alter table SubTasksNowToDo add TrialNo int NULL CONSTRAINT [DF_SubTasksNowToDo_TrialNo] DEFAULT 1; " +

                    // Neues Feld in SchedulerJobs
                    "ALTER TABLE dbo.SchedulerJobs ADD ExecTime char(8) NULL; " +                 // Startzeitpunkt
                    "ALTER TABLE dbo.SchedulerJobs ADD ExecLatestTime char(8) NULL; " +           // Latest Startzeitpunkt

                    // Neues Feld in MetaData
                    "ALTER TABLE dbo.MetaData ADD TServiceMachineName varchar(250) NULL; ";
                if (ExecuteNonQuery(sql) > -1)
                {
                    ExecuteNonQuery("Update dbo.MetaData SET DBVersion='" + version + "'");
                }
                else
                {
                    errAtUpdate = true;
                }
            }

            version = new Version("1.3.0002");
            // Skipped on a server whose major version is below 8. DBVersion then never carries
            // 1.3.0002, but later steps stamp their own higher versions. The statement targets the
            // database named TService, whatever database the connection string selects.
            if (curDBVersion.CompareTo(version) < 0 && mdDBServerVersion >= 8) // nur SQL-Server-Version 8 und >
            {
                sql = "ALTER DATABASE TService SET RECOVERY SIMPLE; ";
                if (ExecuteNonQuery(sql) > -1)
                {
                    ExecuteNonQuery("Update dbo.MetaData SET DBVersion='" + version + "'");
                }
                else
                {
                    errAtUpdate = true;
                }
            }
            version = new Version("1.3.0003");
            if (curDBVersion.CompareTo(version) < 0)
            {
                // LogMessage is added as NOT NULL, so it needs the default of '' to fill the rows
                // already in Log.
                sql = "alter table Log add LogType int NULL; " +
                    "alter table Log add LogMessage nvarchar(500) NOT NULL CONSTRAINT [DF_Log_LogMessage] DEFAULT (''); " +
                    "alter table Log add DeviceID int NULL; " +
                    "alter table Log add Method varchar(50) NULL; " +
                    "alter table Log add Duration int NULL; " +
                    "alter table Log add ErrorNo int NULL; " +
                    "alter table Log alter column LogEntry nvarchar(2000) NULL; ";
                if (ExecuteNonQuery(sql) > -1)
                {
                    ExecuteNonQuery("Update dbo.MetaData SET DBVersion='" + version + "'");
                }
                else
                {
                    errAtUpdate = true;
                }
            }
            version = new Version("1.3.0004");
            if (curDBVersion.CompareTo(version) < 0)
            {
                sql = "alter table Terminals add BookOkTimeOut int;" +
                    "alter table Terminals add BookLogicalOrder int;" +

                    "alter table IDCards add Description nvarchar(50) NULL;" +

                    "alter table IDCardSetStates add LastSendData nvarchar(100) NULL;" +

                    "alter table SchedulerJobs add Description nvarchar(50) NULL;" +
                    "alter table SchedulerJobs add LastRunJobState int NULL CONSTRAINT [DF_SchedulerJobs_LastRunJobState] DEFAULT 0;" +
                    "alter table SchedulerJobs add CycleSecondsOffSet int NULL CONSTRAINT [DF_SchedulerJobs_CycleSecondsOffSet] DEFAULT 0;" +

                    "alter table TerminalStates alter column OpMode nvarchar(200) NULL;" +
                    "alter table TerminalStates alter column LastErrorMessage nvarchar(150) NULL;" +
                    "alter table TerminalStates add HWDefLastCompleteOk datetime NULL CONSTRAINT [DF_TerminalStates_HWDefLastCompleteOk] DEFAULT ('01.01.1900 00:00');" +
                    "alter table TerminalStates add SetTimeLastCompleteOk datetime NULL CONSTRAINT [DF_TerminalStates_SetTimeLastCompleteOk] DEFAULT ('01.01.1900 00:00');";
                if (ExecuteNonQuery(sql) > -1)
                {
                    ExecuteNonQuery("Update dbo.MetaData SET DBVersion='" + version + "'");
                }
                else
                {
                    errAtUpdate = true;
                }
            }

            version = new Version("1.3.0005");
            if (curDBVersion.CompareTo(version) < 0)
            {
                sql = "alter table SubTasksNowToDo alter column JobPara nvarchar(350) NULL;";
                if (ExecuteNonQuery(sql) > -1)
                {
                    ExecuteNonQuery("Update dbo.MetaData SET DBVersion='" + version + "'");
                }
                else
                {
                    errAtUpdate = true;
                    // Failures from this step on are reported straight to logger.LogEvent, not
                    // through this class's LogDB, so no database log insert is queued for them.
                    logger.LogEvent(TSLogCategories.Error | TSLogCategories.System, TSEnvironment.ResMgr.GetString("sDatabaseUpdate"), "Fehler beim Update Version=" + version + "; SQL=" + sql);
                }
            }
            version = new Version("1.3.0007");
            // First step skipped once errAtUpdate is set; every later step carries the same guard.
            if (curDBVersion.CompareTo(version) < 0 && !errAtUpdate)
            {
                sql = "update idcardsetstates set updateeffectMode = 0 where updateeffectmode IS NULL;";
                if (ExecuteNonQuery(sql) > -1)
                {
                    ExecuteNonQuery("Update dbo.MetaData SET DBVersion='" + version + "'");
                }
                else
                {
                    errAtUpdate = true;
                    logger.LogEvent(TSLogCategories.Error | TSLogCategories.System, TSEnvironment.ResMgr.GetString("sDatabaseUpdate"), "Fehler beim Update Version=" + version + "; SQL=" + sql);
                }
            }
            version = new Version("1.4.0005");
            if (curDBVersion.CompareTo(version) < 0 && !errAtUpdate)
            {
                // Drops the Log table with all its entries and recreates it. ID is an identity
                // column whose primary key is indexed in descending order, and Message, Details
                // and Method get the sizes LogDB's parameters use.
                sql = "drop table log;" +
                      "CREATE TABLE dbo.Log (" +
                      "      ID int IDENTITY(1,1) CONSTRAINT [PK_Log] PRIMARY KEY NONCLUSTERED (ID DESC), " +
                      "     Time datetime NOT NULL CONSTRAINT [DF_Log_Time] DEFAULT (getdate()), " +
                      "    LogCategory int NOT NULL CONSTRAINT [DF_Log_LogCategory] DEFAULT (0), " +
                      "    LogSCategory varchar(20) NOT NULL CONSTRAINT [DF_Log_LogSCategory] DEFAULT ('unknown'), " +
                      "    DeviceID int NULL, " + // kommt ggf. weg (im Details angeben)
                      "    Protocol varchar(5) NULL, " + // kommt ggf. weg (im Details angeben)
                      "    Message varchar(75) NOT NULL CONSTRAINT [DF_Log_Message] DEFAULT (''), " +
                      "    Details varchar(2000) NULL, " +
                      "    Method varchar(50) NULL, " +
                      "    Result varchar(20) NULL, " +
                      "    AppMemory int NULL, " +
                      "    Duration int NULL, " +
                      "     Thread varchar(50) NULL);"; // kommt ggf. weg (im Details angeben)
                if (ExecuteNonQuery(sql) > -1)
                {
                    ExecuteNonQuery("Update dbo.MetaData SET DBVersion='" + version + "'");
                }
                else
                {
                    errAtUpdate = true;
                    logger.LogEvent(TSLogCategories.Error | TSLogCategories.System, TSEnvironment.ResMgr.GetString("sDatabaseUpdate"), "Fehler beim Update Version=" + version + "; SQL=" + sql);
                }
            }
            version = new Version("1.4.0007");
            if (curDBVersion.CompareTo(version) < 0 && !errAtUpdate)
            {
                // Replaces the TeParProject, TeParCategory, TeParKst and TeParExtended columns of
                // TE by six generic Extended columns and the raw UnparsedTE text. Values in the
                // dropped columns are lost.
                sql = "alter table TE add Extended1 varchar(20) NULL;" +
                      "alter table TE add Extended2 varchar(20) NULL;" +
                      "alter table TE add Extended3 varchar(20) NULL;" +
                      "alter table TE add Extended4 varchar(20) NULL;" +
                      "alter table TE add Extended5 varchar(20) NULL;" +
                      "alter table TE add Extended6 varchar(20) NULL;" +
                      "alter table TE add UnparsedTE nvarchar(1024) NULL;" +
                      "alter table TE drop column TeParProject;" +
                      "alter table TE drop column TeParCategory;" +
                      "alter table TE drop column TeParKst;" +
                      "alter table TE drop column TeParExtended;" +
                      "CREATE TABLE dbo.TEExtended (" +
                      "      TEventID int NOT NULL,    " +
                      " FieldName varchar(16) NOT NULL,    " +
                      " FieldValue varchar(40) NULL);" +
                      "CREATE TABLE dbo.Structures (" +
                      "     StructureID int CONSTRAINT [PK_Structures] PRIMARY KEY CLUSTERED,    " +
                      " StructureName varchar(16) NOT NULL,    " +
                      " DeviceID int NULL, " +
                      "CONSTRAINT [UN_Structures_StructureNameDeviceID] UNIQUE (StructureName, DeviceID));" +
                      "CREATE TABLE dbo.StructureFields (" +
                      "      StructureID int NOT NULL,    " +
                      " FieldPos int NOT NULL,    " +
                      " FieldType int NOT NULL,    " +
                      " FieldName varchar(16) NOT NULL,    " +
                      " FieldLen int NULL, " +
                      "CONSTRAINT [PK_StructureFields] PRIMARY KEY CLUSTERED ([StructureID],[FieldPos]) ON [PRIMARY], " +
                      "CONSTRAINT [UN_StructureFields_StructureIDFieldName] UNIQUE (StructureID, FieldName));";
                // The first batch reshapes TE and creates TEExtended, Structures and
                // StructureFields. The second runs only if the first succeeded and inserts
                // structure 1, "TE_AE4", with its ten field definitions. The version is stamped
                // only after both have succeeded.
                if (ExecuteNonQuery(sql) <= -1)
                {
                    errAtUpdate = true;
                    logger.LogEvent(TSLogCategories.Error | TSLogCategories.System, TSEnvironment.ResMgr.GetString("sDatabaseUpdate"), "Fehler beim Update Version=" + version + "; SQL=" + sql);
                }
                // Field types are written as the integer values of TSTEStructureFieldType, so
                // these rows keep their meaning only while those enum members keep their numbers.
                sql = "INSERT INTO Structures (StructureID, StructureName) VALUES (1, 'TE_AE4');" +
                    // CardCode
                    "INSERT INTO StructureFields (StructureID, FieldPos, FieldLen, FieldType, FieldName) " +
                    "    VALUES (1, 0, 22, " + $"{(int)TSTEStructureFieldType.FieldTypeString}" + ", 'CardCode');" +
                    // EventTime
                    "INSERT INTO StructureFields (StructureID, FieldPos, FieldType, FieldName) " +
                    "    VALUES (1, 1, " + $"{(int)TSTEStructureFieldType.FieldTypeTETime}" + ", 'TETime');" +
                    // En/Ex-Kennung
                    "INSERT INTO StructureFields (StructureID, FieldPos, FieldLen, FieldType, FieldName) " +
                    "    VALUES (1, 2, 5, " + $"{(int)TSTEStructureFieldType.FieldTypeInt}" + ", 'Kennung');" +
                    // TAL-Extended
                    "INSERT INTO StructureFields (StructureID, FieldPos, FieldLen, FieldType, FieldName) " +
                    "    VALUES (1, 3, 2, " + $"{(int)TSTEStructureFieldType.FieldTypeString}" + ", 'TEParFG');" +
                    // Extended-1
                    "INSERT INTO StructureFields (StructureID, FieldPos, FieldLen, FieldType, FieldName) " +
                    "    VALUES (1, 4, 20, " + $"{(int)TSTEStructureFieldType.FieldTypeString}" + ", 'Extended1');" +
                    // Extended-2
                    "INSERT INTO StructureFields (StructureID, FieldPos, FieldLen, FieldType, FieldName) " +
                    "    VALUES (1, 5, 20, " + $"{(int)TSTEStructureFieldType.FieldTypeString}" + ", 'Extended2');" +
                    // Extended-3
                    "INSERT INTO StructureFields (StructureID, FieldPos, FieldLen, FieldType, FieldName) " +
                    "    VALUES (1, 6, 20, " + $"{(int)TSTEStructureFieldType.FieldTypeString}" + ", 'Extended3');" +
                    // Extended-4
                    "INSERT INTO StructureFields (StructureID, FieldPos, FieldLen, FieldType, FieldName) " +
                    "    VALUES (1, 7, 20, " + $"{(int)TSTEStructureFieldType.FieldTypeString}" + ", 'Extended4');" +
                    // Extended-5
                    "INSERT INTO StructureFields (StructureID, FieldPos, FieldLen, FieldType, FieldName) " +
                    "    VALUES (1, 8, 20, " + $"{(int)TSTEStructureFieldType.FieldTypeString}" + ", 'Extended5');" +
                    // Extended-6
                    "INSERT INTO StructureFields (StructureID, FieldPos, FieldLen, FieldType, FieldName) " +
                    "    VALUES (1, 9, 20, " + $"{(int)TSTEStructureFieldType.FieldTypeString}" + ", 'Extended6');";
                if (!errAtUpdate)
                {
                    if (ExecuteNonQuery(sql) <= -1)
                    {
                        errAtUpdate = true;
                        logger.LogEvent(TSLogCategories.Error | TSLogCategories.System, TSEnvironment.ResMgr.GetString("sDatabaseUpdate"), "Fehler beim Update Version=" + version + "; SQL=" + sql);
                    }
                    else
                    {

                        ExecuteNonQuery("Update dbo.MetaData SET DBVersion='" + version + "'");
                    }
                }
            }
            version = new Version("1.4.0008");
            if (curDBVersion.CompareTo(version) < 0 && !errAtUpdate)
            {
                // Three batches run in order: new link tables and column changes, copying the
                // existing links, and dropping SelectListEntries.SelectListID. The copy must
                // precede the drop because it reads that column. Each later batch runs only if the
                // earlier ones succeeded, and the version is stamped after the drop.
                sql = "CREATE TABLE dbo.SelectListsTerminals (" +
                      "      DeviceID int NOT NULL,    " +
                      " SelectListID int NOT NULL,    " +
                      " LastTSUpdate datetime NULL CONSTRAINT [DF_SelectListsTerminals_LastTSUpdate] DEFAULT GETDATE(), " +
                      " CONSTRAINT [PK_SelectListsTerminals] PRIMARY KEY CLUSTERED ([DeviceID],[SelectListID]) ON [PRIMARY]); " +
                      " CREATE TABLE dbo.SelectListsSelectListEntries( SelectListID int NOT NULL,  SelectListEntryID int NOT NULL,   LastTSUpdate datetime NULL CONSTRAINT [DF_SelectListsSelectListEntries_LastTSUpdate] DEFAULT GETDATE(), " +
                      " CONSTRAINT [PK_SelectListsSelectListEntries] PRIMARY KEY CLUSTERED ([SelectListID],[SelectListEntryID]) ON [PRIMARY]); " +
                      "ALTER TABLE SelectLists add Name varchar(16) NULL;" +
                      "ALTER TABLE SelectListEntries alter column EntryKey varchar(20) NULL;" +
                      "ALTER table SelectListEntries drop column EnabledTGroups;" +
                      "ALTER TABLE CardReaders alter column ReaderType char(50) NULL;" +
                      "ALTER TABLE Doors alter column DoorType char(50)  NULL;" +
                      "ALTER TABLE Terminals alter column DeviceType char(50) NOT NULL;";
                if (ExecuteNonQuery(sql) <= -1)
                {
                    errAtUpdate = true;
                    logger.LogEvent(TSLogCategories.Error | TSLogCategories.System, TSEnvironment.ResMgr.GetString("sDatabaseUpdate"), "Fehler beim Update Version=" + version + "; SQL=" + sql);
                }
                // Links every existing select list to DeviceID 0, and every entry to the select
                // list it belonged to.
                sql = "INSERT SelectListsTerminals (DeviceID,SelectListID) " +
                      " SELECT 0 AS DeviceID, SelectListID FROM SelectLists;" +
                      "INSERT SelectListsSelectListEntries (SelectListID,SelectListEntryID) " +
                      " SELECT SelectListID,SelectListEntryID FROM SelectListEntries;";
                if (!errAtUpdate)
                {
                    if (ExecuteNonQuery(sql) <= -1)
                    {
                        errAtUpdate = true;
                        logger.LogEvent(TSLogCategories.Error | TSLogCategories.System, TSEnvironment.ResMgr.GetString("sDatabaseUpdate"), "Fehler beim Update Version=" + version + "; SQL=" + sql);
                    }
                }
                sql = "ALTER TABLE SelectListEntries DROP COLUMN SelectListID;";
                if (!errAtUpdate)
                {
                    if (ExecuteNonQuery(sql) <= -1)
                    {
                        errAtUpdate = true;
                        logger.LogEvent(TSLogCategories.Error | TSLogCategories.System, TSEnvironment.ResMgr.GetString("sDatabaseUpdate"), "Fehler beim Update Version=" + version + "; SQL=" + sql);
                    }
                    else
                    {
                        ExecuteNonQuery("Update dbo.MetaData SET DBVersion='" + version + "'");
                    }
                }
            }
            version = new Version("1.4.0009");
            if (curDBVersion.CompareTo(version) < 0 && !errAtUpdate)
            {
                // Adding the CHECK constraint validates existing rows, so the step fails when
                // SelectListEntries already holds an EntryKey of '0'.
                sql = "ALTER TABLE IDCardSetStates alter column LastSendData nvarchar(250) NULL;" +
                      "ALTER TABLE TerminalStates add ResetLastCompleteOk datetime NULL CONSTRAINT [DF_TerminalStates_ResetLastCompleteOk] DEFAULT (\'01.01.1900 00:00\');" +
                      "alter table selectlistentries add CONSTRAINT CH_SelectListEntries_EntryKey CHECK (EntryKey != '0'); ";
                if (ExecuteNonQuery(sql) <= -1)
                {
                    errAtUpdate = true;
                    logger.LogEvent(TSLogCategories.Error | TSLogCategories.System, TSEnvironment.ResMgr.GetString("sDatabaseUpdate"), "Fehler beim Update Version=" + version + "; SQL=" + sql);
                }
                else
                {
                    ExecuteNonQuery("Update dbo.MetaData SET DBVersion='" + version + "'");
                }

            }
            version = new Version("1.4.0010");
            if (curDBVersion.CompareTo(version) < 0 && !errAtUpdate)
            {
                // Creates the LogMessages and LogMethods lookup tables and indexes the Log table.
                // The trigger that fills the lookups follows in a separate batch, because SQL
                // Server requires CREATE TRIGGER to be the first statement of its batch.
                sql = $"ALTER TABLE TerminalStates ADD IsLicensed int NULL; " +
                      $"ALTER TABLE Terminals ADD GlobalTimeZoneDSTChange int NULL; " +
                      $"CREATE TABLE dbo.LogMessages (" +
                      $"      [Message] [varchar](75) CONSTRAINT PK_LogMessages PRIMARY KEY " +
                      $"   ) ON [PRIMARY]; " +
                      $"CREATE TABLE dbo.LogMethods (" +
                      $"      [Method] [varchar](50) CONSTRAINT PK_LogMethods PRIMARY KEY " +
                      $"   ) ON [PRIMARY]; " +
                      $"CREATE CLUSTERED INDEX I_Log_Time ON Log (Time DESC) ON [PRIMARY]; " +
                      $"CREATE NONCLUSTERED INDEX I_Log_LogCategory ON Log (LogCategory ASC) ON [PRIMARY]; " +
                      $"CREATE NONCLUSTERED INDEX I_Log_Message ON Log (Message ASC) ON [PRIMARY]; " +
                      $"CREATE NONCLUSTERED INDEX I_Log_DeviceID ON Log (DeviceID ASC) ON [PRIMARY]; ";
                if (ExecuteNonQuery(sql) <= -1)
                {
                    errAtUpdate = true;
                    logger.LogEvent(TSLogCategories.Error | TSLogCategories.System, TSEnvironment.ResMgr.GetString("sDatabaseUpdate"), "Fehler beim Update Version=" + version + "; SQL=" + sql);
                }
                // After an insert into Log, the trigger adds the row's message and method to the
                // lookup tables when they are not yet listed there.
                sql = $"CREATE TRIGGER dbo.tr_logstatistics " +
                      $"  ON dbo.LOG" +
                      $"   AFTER INSERT" +
                      $"  AS " +
                      $"  BEGIN " +
                      $"   SET NOCOUNT ON" +
                      $"    DECLARE @message varchar(75)" +
                      $"   SET @message = (SELECT message FROM inserted)" +
                      $"   DECLARE @method varchar(50)" +
                      $"   SET @method = (SELECT method FROM inserted) " +
                      $"   IF((Select count(*) from logmessages WHERE message = @message) = 0) " +
                      $"     INSERT INTO logmessages (Message) VALUES (@message) " +
                      $"   IF((Select count(*) from logMethods WHERE method = @method) = 0) " +
                      $"     INSERT INTO logMethods (Method) VALUES (@method) " +
                      $"  END";
                if (!errAtUpdate)
                {
                    if (ExecuteNonQuery(sql) <= -1)
                    {
                        errAtUpdate = true;
                        logger.LogEvent(TSLogCategories.Error | TSLogCategories.System, TSEnvironment.ResMgr.GetString("sDatabaseUpdate"), "Fehler beim Update Version=" + version + "; SQL=" + sql);
                    }
                }
                if (!errAtUpdate)
                {
                    sql = "Update dbo.MetaData SET DBVersion='" + version + "'; ";
                    ExecuteNonQuery(sql);
                }
            }
            version = new Version("1.4.0020");
            if (curDBVersion.CompareTo(version) < 0 && !errAtUpdate)
            {
                // Narrows DeviceAdress to char(3). SQL Server refuses the change when existing
                // values would be truncated, and that failure then stops all later steps.
                sql = "ALTER TABLE Terminals ALTER COLUMN DeviceAdress char(3) NULL;";
                if (ExecuteNonQuery(sql) <= -1)
                {
                    errAtUpdate = true;
                    logger.LogEvent(TSLogCategories.Error | TSLogCategories.System, TSEnvironment.ResMgr.GetString("sDatabaseUpdate"), "Fehler beim Update Version=" + version + "; SQL=" + sql);
                }
                if (!errAtUpdate)
                {
                    // The trigger aborts an insert or update and rolls it back when another card,
                    // with a different CardCode, already has the same non-null PIN. Example: card
                    // A has PIN 1234; setting PIN 1234 on card B raises the error and undoes the
                    // statement.
                    sql = "CREATE TRIGGER dbo.TR_IDCards_UNIQUEPIN ON dbo.IDCards " +
                        "  FOR INSERT, UPDATE " +
                        "  AS " +
                        "  IF EXISTS (SELECT * FROM IDCards c" +
                        "      INNER JOIN inserted i " +
                        "      ON c.CardCode != i.CardCode" +
                        "      AND c.pin = i.pin " +
                        "     WHERE i.pin IS NOT NULL) " +
                        "  BEGIN " +
                        "    RAISERROR ('Ausnahmefehler aufgetreten. Doppelter Wert kann nicht in Tabelle IDCards Spalte PIN eingefügt werden.', 16, 1) " +
                        "    ROLLBACK TRANSACTION " +
                        "  END";
                    if (ExecuteNonQuery(sql) <= -1)
                    {
                        errAtUpdate = true;
                        this.logger.LogEvent(TSLogCategories.Error | TSLogCategories.System, TSEnvironment.ResMgr.GetString("sDatabaseUpdate"), "Fehler beim Update Version=" + version + "; SQL=" + sql);
                    }
                }
                if (!errAtUpdate)
                {
                    ExecuteNonQuery("Update dbo.MetaData SET DBVersion='" + version + "'");
                }
            }
            version = new Version("1.5.0000");
            if (curDBVersion.CompareTo(version) < 0 && !errAtUpdate)
            {
                // Adds the LastLog columns that the new trigger will update and drops the old
                // trigger. The 1.5.0001 step recreates it.
                sql = "ALTER TABLE SelectListEntries ADD EntryType int NULL;" +
                "ALTER TABLE LogMethods ADD LastLog datetime NULL CONSTRAINT [DF_LogMethods_LastLog] DEFAULT GETDATE();" +
                "ALTER TABLE LogMessages ADD LastLog datetime NULL CONSTRAINT [DF_LogMessages_LastLog] DEFAULT GETDATE(); " +
                "DROP TRIGGER dbo.tr_logstatistics;";

                if (ExecuteNonQuery(sql) <= -1)
                {
                    errAtUpdate = true;
                    logger.LogEvent(TSLogCategories.Error | TSLogCategories.System, TSEnvironment.ResMgr.GetString("sDatabaseUpdate"), "Fehler beim Update Version=" + version + "; SQL=" + sql);
                }
                if (!errAtUpdate)
                {
                    ExecuteNonQuery("Update dbo.MetaData SET DBVersion='" + version + "'");
                }
            }

            version = new Version("1.5.0001");
            if (curDBVersion.CompareTo(version) < 0 && !errAtUpdate)
            {
                // Same trigger as in 1.4.0010, extended so that a message or method already listed
                // gets its LastLog set to the current time. CleanUpDatabase relies on LastLog when
                // it purges stale names.
                sql = $"CREATE TRIGGER dbo.tr_logstatistics " +
                      $"  ON dbo.LOG" +
                      $"   AFTER INSERT" +
                      $"  AS " +
                      $"  BEGIN " +
                      $"   SET NOCOUNT ON" +
                      $"    DECLARE @message varchar(75)" +
                      $"   SET @message = (SELECT message FROM inserted)" +
                      $"   DECLARE @method varchar(50)" +
                      $"   SET @method = (SELECT method FROM inserted) " +
                      $"   IF((Select count(*) from logmessages WHERE message = @message) = 0) " +
                      $"     INSERT INTO logmessages (Message) VALUES (@message) " +
                      $"   ELSE" +
                      $"      UPDATE logmessages SET LastLog = getdate() WHERE Message LIKE @message" +
                      $"    IF((Select count(*) from logMethods WHERE method = @method) = 0) " +
                      $"     INSERT INTO logMethods (Method) VALUES (@method) " +
                      $"   ELSE " +
                      $"     UPDATE logMethods SET LastLog = getdate() WHERE Method LIKE @method" +
                      $"   END";
                if (ExecuteNonQuery(sql) <= -1)
                {
                    errAtUpdate = true;
                    logger.LogEvent(TSLogCategories.Error | TSLogCategories.System, TSEnvironment.ResMgr.GetString("sDatabaseUpdate"), "Fehler beim Update Version=" + version + "; SQL=" + sql);
                }
                if (!errAtUpdate)
                {
                    ExecuteNonQuery("Update dbo.MetaData SET DBVersion='" + version + "'");
                }
            }


            TSEnvironment.databaseLog = databaseLogfileStatus;                      // Status für DB-Log wiederherstellen nach der Update-Version

            version = new Version("1.5.0002");
            if (curDBVersion.CompareTo(version) < 0 && !errAtUpdate)
            {
                // Moves LastRun and LastRunJobState out of SchedulerJobs into the new
                // SchedulerJobStates table; existing values are not copied. The default constraint
                // on LastRunJobState is dropped first, because SQL Server refuses to drop a column
                // that a constraint still references.
                sql = "CREATE TABLE dbo.SchedulerJobStates (" +
                    "      SchedulerJobID int NOT NULL,    " +
                    " LastRun datetime NULL,    " +
                    " LastRunJobState int NULL," +
                     "  CONSTRAINT [PK_SchedulerJobStates] PRIMARY KEY CLUSTERED ([SchedulerJobID]) ON [PRIMARY]); " +
                        "ALTER TABLE Schedulerjobs Drop Constraint DF_SchedulerJobs_LastRunJobState; " +
                        "ALTER TABLE Schedulerjobs Drop Column LastRun; " +
                        "ALTER TABLE Schedulerjobs Drop Column LastRunJobState; ";
                if (ExecuteNonQuery(sql) <= -1)
                {
                    errAtUpdate = true;
                    logger.LogEvent(TSLogCategories.Error | TSLogCategories.System, TSEnvironment.ResMgr.GetString("sDatabaseUpdate"), "Fehler beim Update Version=" + version + "; SQL=" + sql);
                }
                if (!errAtUpdate)
                {
                    ExecuteNonQuery("Update dbo.MetaData SET DBVersion='" + version + "'");
                }
            }
            version = new Version("1.5.0003");
            if (curDBVersion.CompareTo(version) < 0 && !errAtUpdate)
            {
                // Adds lookup indexes on TE.DeviceID and TE.TEStorageState, the column
                // CleanUpDatabase filters on.
                sql = "CREATE NONCLUSTERED INDEX [I_TE_Deviceid] ON [dbo].[TE] " +
                    "(    [DeviceID] ASC " +
                    ") ON [PRIMARY];" +
                    "CREATE NONCLUSTERED INDEX [I_TE_StorageState] ON [dbo].[TE] " +
                    "(    [TEStorageState] ASC " +
                    ") ON [PRIMARY];";
                if (ExecuteNonQuery(sql) <= -1)
                {
                    errAtUpdate = true;
                    logger.LogEvent(TSLogCategories.Error | TSLogCategories.System, TSEnvironment.ResMgr.GetString("sDatabaseUpdate"), "Fehler beim Update Version=" + version + "; SQL=" + sql);
                }
                if (!errAtUpdate)
                {
                    ExecuteNonQuery("Update dbo.MetaData SET DBVersion='" + version + "'");
                }
            }
            version = new Version("1.5.0005");
            if (curDBVersion.CompareTo(version) < 0 && !errAtUpdate)
            {
                // Empties the job tables SubTasksNowToDo and CurrentJobs and clears each
                // terminal's OPMode. It also turns empty Extended1 to Extended6 values into NULL
                // for events whose TEStorageState is not 6.
                sql = "DELETE SUBTASKSNOWTODO;" +
                    "DELETE CURRENTJOBS;" +
                    "UPDATE TerminalStates SET OPMode = '', LastGetOPModeOk = NULL;" +
                    "UPDATE TE SET Extended1 = NULL WHERE TEStorageState != 6 AND Extended1 = '';" +
                    "UPDATE TE SET Extended2 = NULL WHERE TEStorageState != 6 AND Extended2 = '';" +
                    "UPDATE TE SET Extended3 = NULL WHERE TEStorageState != 6 AND Extended3 = '';" +
                    "UPDATE TE SET Extended4 = NULL WHERE TEStorageState != 6 AND Extended4 = '';" +
                    "UPDATE TE SET Extended5 = NULL WHERE TEStorageState != 6 AND Extended5 = '';" +
                    "UPDATE TE SET Extended6 = NULL WHERE TEStorageState != 6 AND Extended6 = '';";
                if (ExecuteNonQuery(sql) <= -1)
                {
                    errAtUpdate = true;
                    logger.LogEvent(TSLogCategories.Error | TSLogCategories.System, TSEnvironment.ResMgr.GetString("sDatabaseUpdate"), "Fehler beim Update Version=" + version + "; SQL=" + sql);
                }
                if (!errAtUpdate)
                {
                    ExecuteNonQuery("Update dbo.MetaData SET DBVersion='" + version + "'");
                }
            }
            version = new Version("1.6.0002");
            if (curDBVersion.CompareTo(version) < 0 && !errAtUpdate)
            {
                // Renames TerminalStates.SerialNumber to SerialNumberOPMode and adds a new
                // SerialNumber column to Terminals. The uniqueness trigger for that column follows
                // in its own batch.
                sql = "exec sp_rename 'TerminalStates.SerialNumber', 'SerialNumberOPMode', 'COLUMN';" +
                        "alter table terminals add SerialNumber char(15) NULL;";
                if (ExecuteNonQuery(sql) <= -1)
                {
                    errAtUpdate = true;
                    logger.LogEvent(TSLogCategories.Error | TSLogCategories.System, TSEnvironment.ResMgr.GetString("sDatabaseUpdate"), "Fehler beim Update Version=" + version + "; SQL=" + sql);
                }
                // Rejects an insert or update that gives a terminal a serial number already held
                // by another DeviceID, using the same raise-and-rollback pattern as the IDCards
                // PIN trigger.
                sql = "CREATE TRIGGER dbo.TR_Terminals_UNIQUESERIALNUMBER ON dbo.Terminals " +
                    "  FOR INSERT, UPDATE " +
                    "  AS " +
                    "   IF EXISTS (SELECT * FROM Terminals t" +
                    "       INNER JOIN inserted i " +
                    "      ON t.deviceid != i.deviceid" +
                    "       AND t.serialnumber = i.serialnumber " +
                    "      WHERE t.serialnumber IS NOT NULL) " +
                    "   BEGIN " +
                    "     RAISERROR ('Ausnahmefehler aufgetreten. Doppelter Wert kann nicht in Tabelle Terminals Spalte SerialNumber eingefügt werden.', 16, 1) " +
                    "     ROLLBACK TRANSACTION " +
                    "   END";
                if (ExecuteNonQuery(sql) <= -1)
                {
                    errAtUpdate = true;
                    this.logger.LogEvent(TSLogCategories.Error | TSLogCategories.System, TSEnvironment.ResMgr.GetString("sDatabaseUpdate"), "Fehler beim Update Version=" + version + "; SQL=" + sql);
                }
                if (!errAtUpdate)
                {
                    ExecuteNonQuery("Update dbo.MetaData SET DBVersion='" + version + "'");
                }
            }
            // One summary entry follows the step-specific ones. The migration itself never throws,
            // so callers learn of a failure only from the log.
            if (errAtUpdate)
            {
                this.sysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.System, TSEnvironment.ResMgr.GetString("sDatabaseUpdate"), "Fehler beim Update der Datenbank");
            }
        }

        /// <summary>
        /// Records which host runs the service. It reads MetaData and builds the entry
        /// "HOST=&lt;current local time&gt;; ", with the time in the current culture's format. It
        /// merges that entry into the stored history through TSEnvironment.UpdateParaString, then
        /// writes the entry and the resulting history back. For example, host SRV1 produces a
        /// TServiceMachineName starting with "SRV1=".
        /// </summary>
        public void SetMachineName()
        {
            String tsMachineName = String.Empty;        // aus DB
            String tsMachineNameHistory = String.Empty;        // aus DB
            System.Data.DataSet dataSet = new DataSet();                 // Rückgabe der gefundenen Daten
            string newMachineName;

            // Holen
            try
            {
                // When reading fails, the catch resets the name and the history stays empty, so
                // UpdateParaString is then called with an empty history.
                this.Fill(dataSet, "MetaData", "SELECT * FROM Metadata");
                DataTable metaData = dataSet.Tables["MetaData"];
                if (!metaData.Rows[0].IsNull("TServiceMachineName"))
                {
                    tsMachineName = metaData.Rows[0]["TServiceMachineName"].ToString();
                }
                // The column is looked up by name, so the row returned by SELECT * must contain
                // it; a missing column throws into the catch.
                if (!metaData.Rows[0].IsNull("TServiceMachineHistory"))
                {
                    tsMachineNameHistory = metaData.Rows[0]["TServiceMachineHistory"].ToString();
                }
            }
            catch (Exception ex)
            {
                this.LogEvent(TSLogCategories.Exception | TSLogCategories.SQL, TSEnvironment.ResMgr.GetString("sException"), ex.ToString(), 0, null, null, 0);
                tsMachineName = "";
            }

            // Eintrag in Hostname machen
            newMachineName = Environment.MachineName.Trim() + "=" + DateTime.Now.ToString() + "; ";

            tsMachineName = tsMachineName.Trim();
            tsMachineNameHistory = tsMachineNameHistory.Trim();


            // Hostnameseintrag in die History übernehmen
            tsMachineNameHistory = TSEnvironment.UpdateParaString(tsMachineNameHistory, (tsMachineNameHistory + newMachineName), TSUpdateParaStringProcessingMode.Update);


            try
            {
                SqlCommand cmd = this.CreateSqlCommand();
                cmd.CommandType = CommandType.Text;
                // The UPDATE has no WHERE clause, so the values are written to every MetaData row.
                cmd.Parameters.Add("@MachineName", SqlDbType.Char).Value = newMachineName;
                cmd.Parameters.Add("@MachineNameHist", SqlDbType.Char).Value = tsMachineNameHistory;
                cmd.CommandText = "UPDATE MetaData SET TServiceMachineName = @MachineName, TServiceMachineHistory = @MachineNameHist";
                int r = this.ExecuteNonQuery(cmd, TSLogCategories.None, "MachineName setzen");
            }
            catch (Exception ex)
            {
                this.LogEvent(TSLogCategories.Exception | TSLogCategories.SQL, TSEnvironment.ResMgr.GetString("sException"), "TServiceMachineName konnte nicht geschrieben werden. " + ex.ToString(), 0, null, null, 0);
            }
        }

        /// <summary>
        /// All LogEvent overloads end in LogDB. The short ones fill in deviceID 0, a null protocol
        /// and result, duration 0 and onlyFileLog false; LogDB later stores a deviceID or duration
        /// of 0 as NULL.
        /// </summary>
        public void LogEvent(TSLogCategories logCategory, string logMessage, string logText)
        {
            LogEvent(logCategory, logMessage, logText, false);
        }

        /// <summary>
        /// onlyFileLog true keeps the entry out of the database Log table. This class passes it for
        /// connection errors and for failures of the database logging itself.
        /// </summary>
        public void LogEvent(TSLogCategories logCategory, string logMessage, string logText, bool onlyFileLog)
        {
            this.LogDB(logCategory, logMessage, logText, 0, null, null, 0, onlyFileLog);
        }

        public void LogEvent(TSLogCategories logCategory, string logMessage, string logText, int deviceID)
        {
            LogEvent(logCategory, logMessage, logText, deviceID, null, false);
        }

        public void LogEvent(TSLogCategories logCategory, string logMessage, string logText, int deviceID, string protocol)
        {
            LogEvent(logCategory, logMessage, logText, deviceID, protocol, false);
        }

        public void LogEvent(TSLogCategories logCategory, string logMessage, string logText, int deviceID, string protocol, bool onlyFileLog)
        {
            this.LogDB(logCategory, logMessage, logText, deviceID, protocol, null, 0, onlyFileLog);
        }

        public void LogEvent(TSLogCategories logCategory, string logMessage, string logText, int deviceID, string protocol, string result)
        {
            LogEvent(logCategory, logMessage, logText, deviceID, protocol, result, 0, false);
        }

        public void LogEvent(TSLogCategories logCategory, string logMessage, string logText, int deviceID, string protocol, string result, long duration)
        {
            LogEvent(logCategory, logMessage, logText, deviceID, protocol, result, duration, false);
        }

        public void LogEvent(TSLogCategories logCategory, string logMessage, string logText, int deviceID, string protocol, string result, long duration, bool onlyFileLog)
        {
            this.LogDB(logCategory, logMessage, logText, deviceID, protocol, result, duration, onlyFileLog);
        }

        /// <summary>
        /// Skips its own frame and its caller's, then returns the first frame whose method belongs
        /// to a different type in the same namespace that is not an interface. Returns null when no
        /// frame qualifies.
        /// </summary>
        private StackFrame GetCallingStackFrame()
        {
            StackFrame stackFrame = null;
            StackTrace stackTrace = new StackTrace(2, true);              // Aufrufliste der Funktionen holen
            Type type = this.GetType();

            // Alle Funktionen im Stack durchlaufen von oben nach unten
            foreach (StackFrame sf in stackTrace.GetFrames())
            {
                Type sfType = sf.GetMethod().DeclaringType;               // eigene Klasse
                if ((sfType != type) &&
                    (sfType.Namespace == type.Namespace) &&
                    (!sfType.IsInterface))
                {
                    stackFrame = sf;
                    break;
                }
            }
            return stackFrame;
        }

        /// <summary>
        /// Einen log-Eintrag in Datenbank schreiben
        /// </summary>
        /// <param name="logCategory">Log-Kategorie</param>
        /// <param name="logMessage">Was ist vorgefallen?</param>
        /// <param name="logDetails">Details (bei Exception die Ausnahmemeldung)</param>
        /// <param name="deviceID">DeviceID</param>
        /// <param name="protocol">Anwendung</param>
        /// <param name="result">Ergebnis</param>
        /// <param name="duration">Laufzeit</param>
        /// <param name="onlyFileLog">Nur ins Logifle schreiben</param>
        private void LogDB(TSLogCategories logCategory, string logMessage, string logDetails, int deviceID, string protocol, string result, long duration, bool onlyFileLog)
        {
            // Logeintrag nur in Datenbank einfügen, wenn Category predefined (Debuglevel) gesetzt ist und log-werte aktiv sind
            if ((((logCategory & this.LogFilterByCategory & (TSLogCategories.Debug | TSLogCategories.Message | TSLogCategories.Development | TSLogCategories.Exception | TSLogCategories.Error)) > 0) && ((LogSubSystemMask & (int)this.LogFilterByCategory) == 0)) ||
                (((this.LogFilterByCategory & (TSLogCategories.Debug | TSLogCategories.Message | TSLogCategories.Development | TSLogCategories.Exception | TSLogCategories.Error)) == 0) && ((LogSubSystemMask & ((int)logCategory & (int)this.LogFilterByCategory)) > 0)) ||
                (((logCategory & this.LogFilterByCategory & (TSLogCategories.Debug | TSLogCategories.Message | TSLogCategories.Development | TSLogCategories.Exception | TSLogCategories.Error)) > 0) && ((LogSubSystemMask & ((int)logCategory & (int)this.LogFilterByCategory)) > 0)))
            {
                // Reached only when the event passes the category test. If the filter has level
                // bits (Debug, Message, Development, Exception, Error) but no bit in
                // LogSubSystemMask, one shared level bit is enough. If it has no level bit, one
                // shared bit inside the mask is enough. If it has both kinds, the event must share
                // one of each, and a filter with neither lets nothing through. The file logger
                // then receives the entry unless it is disposed.
                if ((logger != null) && (!logger.Disposed))                 // nur solange der TSLogger nicht freigegeben ist
                {

                    logger.LogEvent(logCategory, logMessage, logDetails, deviceID, protocol, result, duration);
                }

                // Everything past here writes to the database table Log. With databaseLog off or
                // onlyFileLog set, the entry stays in the file log only.
                if ((!TSEnvironment.databaseLog) || (onlyFileLog))                      // Schreibe Log in Datenbank true oder false
                    return;
                string sqlCmdString = String.Empty;

                try
                {

                    string logSCategory = String.Empty;
                    DateTime logTime = DateTime.Now;
                    // Message is NOT NULL in the Log table, so an empty message is replaced before
                    // the insert.
                    if (String.IsNullOrEmpty(logMessage)) logMessage = "no Message";
                    if (logCategory == TSLogCategories.None)
                        logCategory = TSLogCategories.Error | TSLogCategories.System;  // TSLogCategories ohne Angabe auf System und Error melden
                    logSCategory = logCat2String(logCategory);
                    // Taken here, on the caller's thread, so the entry names the thread that
                    // logged, not the pool thread that performs the insert.
                    var thread = treadInfo();

                    SqlConnectionStringBuilder csb = new SqlConnectionStringBuilder(this.dataStorageConnectionString);
                    csb.ConnectTimeout = 5;             // wenn die DB-Verbindung nicht innerhalb 5 s. kommt, bekommt man eine Exception.

                    // The insert runs on a thread-pool thread, so the caller does not wait for the
                    // database; the lambda captures the values prepared above. Errors there cannot
                    // reach the caller and are logged file-only, which keeps them from queuing yet
                    // another database insert.
                    ThreadPool.QueueUserWorkItem(a =>
                    {
                        Stopwatch swc = new Stopwatch();
                        swc.Start();
                        using (SqlConnection sqlconn = new SqlConnection(csb.ConnectionString))
                        {
                            using (SqlCommand cmd = new SqlCommand(null, sqlconn))
                            {
                                try
                                {
                                    cmd.CommandType = CommandType.Text;
                                    cmd.CommandTimeout = 8;
                                    cmd.CommandText = "INSERT INTO LOG (Time,LogCategory,LogSCategory,Message,Details,Method,Thread,DeviceID,Protocol,Duration,Result,AppMemory) " +
                                                      " VALUES (@Time,@Category,@SCategory,@Message,@Details,@Method,@Thread,@DeviceID,@Protocol,@Duration,@Result,@AppMemory)";
                                    // When the server is unreachable, Open throws after the
                                    // 5-second connect timeout; the catch below logs that
                                    // file-only.
                                    sqlconn.Open();
                                    if (sqlconn.State != ConnectionState.Open)
                                    {
                                        this.LogEvent(TSLogCategories.Error | TSLogCategories.SQL | TSLogCategories.System, TSEnvironment.ResMgr.GetString("sConnectionClosed"), "Fehler beim Loggen in Datenbank. Datenbankverbindung konnte nicht geöffnet werden.", true);
                                        return;
                                    }

                                    try
                                    {
                                        // Prepare requires every variable-length parameter to
                                        // carry an explicit size, which is why each VarChar
                                        // parameter is created with one. The sizes for Message
                                        // (75), Details (2000), Method (50) and SCategory (20)
                                        // match the Log columns created in the 1.4.0005 update.
                                        SqlParameter pa = new SqlParameter("@Time", SqlDbType.DateTime, 0);
                                        pa.Value = logTime;
                                        cmd.Parameters.Add(pa);
                                        pa = new SqlParameter("@Message", SqlDbType.VarChar, 75);
                                        pa.Value = logMessage;
                                        cmd.Parameters.Add(pa);
                                        pa = new SqlParameter("@Details", SqlDbType.VarChar, 2000);
                                        pa.Value = String.IsNullOrEmpty(logDetails) ? (object)DBNull.Value : logDetails;
                                        cmd.Parameters.Add(pa);
                                        pa = new SqlParameter("@Category", SqlDbType.Int, 0);
                                        pa.Value = logCategory;
                                        cmd.Parameters.Add(pa);
                                        pa = new SqlParameter("@SCategory", SqlDbType.VarChar, 20);
                                        pa.Value = logSCategory;
                                        cmd.Parameters.Add(pa);
                                        pa = new SqlParameter("@AppMemory", SqlDbType.Int, 0);
                                        pa.Value = System.Environment.WorkingSet;
                                        cmd.Parameters.Add(pa);
                                        pa = new SqlParameter("@Method", SqlDbType.VarChar, 50);
                                        pa.Value = string.Empty;
                                        cmd.Parameters.Add(pa);
                                        pa = new SqlParameter("@Thread", SqlDbType.VarChar, 50);
                                        pa.Value = String.IsNullOrEmpty(thread) ? (object)DBNull.Value : thread;
                                        cmd.Parameters.Add(pa);
                                        pa = new SqlParameter("@Protocol", SqlDbType.VarChar, 10);
                                        pa.Value = String.IsNullOrEmpty(protocol) ? (object)DBNull.Value : protocol;
                                        cmd.Parameters.Add(pa);
                                        pa = new SqlParameter("@DeviceId", SqlDbType.Int, 0);
                                        // A deviceID of 0 means no device and a duration of 0 ms
                                        // means none was measured; both are stored as NULL.
                                        pa.Value = (deviceID == 0) ? (object)DBNull.Value : deviceID;
                                        cmd.Parameters.Add(pa);
                                        pa = new SqlParameter("@Duration", SqlDbType.Int, 0);
                                        pa.Value = (duration == 0) ? (object)DBNull.Value : duration;
                                        cmd.Parameters.Add(pa);
                                        pa = new SqlParameter("@Result", SqlDbType.VarChar, 20);
                                        pa.Value = String.IsNullOrEmpty(result) ? (object)DBNull.Value : result;
                                        cmd.Parameters.Add(pa);


                                        cmd.Prepare();
                                        sqlCmdString = this.SqlCmdToString(cmd);
                                    }
                                    catch (Exception ex)
                                    {
                                        this.LogEvent(TSLogCategories.Exception | TSLogCategories.System, TSEnvironment.ResMgr.GetString("sException"), "Fehler beim Loggen in Datenbank. Prepare Statement. " + ex.ToString(), true);
                                        // Rethrown so that the outer catch skips the insert. That
                                        // catch then logs the failure again, together with the
                                        // command text.
                                        throw new Exception("Fehler beim Loggen in Datenbank. Prepare Statement.", ex);
                                    }

                                    cmd.ExecuteNonQuery();
                                    swc.Stop();

                                }
                                catch (Exception ex)
                                {
                                    this.LogEvent(TSLogCategories.Exception | TSLogCategories.System, TSEnvironment.ResMgr.GetString("sException"), "Fehler beim Loggen in Datenbank. " + ex.ToString(), true);
                                    this.LogEvent(TSLogCategories.Exception | TSLogCategories.System, TSEnvironment.ResMgr.GetString("sException"), "Fehler beim Loggen in Datenbank. SQL=" + this.SqlCmdToString(cmd), true);
                                }
                            }
                        }
                    });
                }
                catch (Exception ex)
                {
                    this.LogEvent(TSLogCategories.Exception | TSLogCategories.SQL | TSLogCategories.System, TSEnvironment.ResMgr.GetString("sException"), ex.ToString(), true);
                }
            }
        }

        /// <summary>
        /// Konvertiert Loginformation vom LogCategory.
        /// </summary>
        /// <param name="logCategory"></param>
        /// <returns></returns>
        private string logCat2String(TSLogCategories logCategory)
        {
            // Builds the short category text for LogSCategory: the first three letters of each
            // level flag, then the full name of each subsystem flag, cut to the column's 20
            // characters. For example, Exception | SQL | System gives "ExcSQLSystem". Development
            // | SQL | Persistencelayer gives 22 characters, cut to "DevSQLPersistencelay".
            string logCatString = "";
            try
            {
                if ((logCategory & TSLogCategories.Exception) > 0) logCatString += TSLogCategories.Exception.ToString().Remove(3);
                if ((logCategory & TSLogCategories.Error) > 0) logCatString += TSLogCategories.Error.ToString().Remove(3);
                if ((logCategory & TSLogCategories.Debug) > 0) logCatString += TSLogCategories.Debug.ToString().Remove(3);
                if ((logCategory & TSLogCategories.Message) > 0) logCatString += TSLogCategories.Message.ToString().Remove(3);
                if ((logCategory & TSLogCategories.Development) > 0) logCatString += TSLogCategories.Development.ToString().Remove(3);

                if ((logCategory & TSLogCategories.SQL) > 0) logCatString += TSLogCategories.SQL.ToString();
                if ((logCategory & TSLogCategories.Device) > 0) logCatString += TSLogCategories.Device.ToString();
                if ((logCategory & TSLogCategories.System) > 0) logCatString += TSLogCategories.System.ToString();
                if ((logCategory & TSLogCategories.Jobs) > 0) logCatString += TSLogCategories.Jobs.ToString();
                if ((logCategory & TSLogCategories.Subtask) > 0) logCatString += TSLogCategories.Subtask.ToString();
                if ((logCategory & TSLogCategories.AppReq) > 0) logCatString += TSLogCategories.AppReq.ToString();
                if ((logCategory & TSLogCategories.WebService) > 0) logCatString += TSLogCategories.WebService.ToString();
                if ((logCategory & TSLogCategories.Persistencelayer) > 0) logCatString += TSLogCategories.Persistencelayer.ToString();
                if ((logCategory & TSLogCategories.Businesslayer) > 0) logCatString += TSLogCategories.Businesslayer.ToString();

                if (logCatString.Length > 20)
                    logCatString = logCatString.Remove(20);
            }
            catch
            { }

            return logCatString;
        }

        /// <summary>
        /// Ermittel Thread-Infos
        /// </summary>
        /// <returns></returns>
        private string treadInfo()
        {
            // Format is "<managed id> (<name>)"; an unnamed thread yields, for example, "12 ()".
            return Thread.CurrentThread.ManagedThreadId.ToString() + " (" + Thread.CurrentThread.Name + ")";
        }

        /// <summary>
        ///   sqlconn StateChange eventhander
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="e"></param>
        private void sqlcon_StateChange(Object obj, StateChangeEventArgs e)
        {
            this.LogEvent(TSLogCategories.Debug | TSLogCategories.SQL, TSEnvironment.ResMgr.GetString("sDebug"), "Zustand von " + e.OriginalState.ToString() + " nach " + e.CurrentState.ToString() + ".", true);
        }

        /// <summary>
        /// Öffnen der SQL-Verbindung
        /// </summary>
        private void SqlConnOpen()
        {
            // Always stores a new SqlConnection in sqlConn, so each locked operation works on a
            // fresh connection object, though connection pooling may reuse the physical link. On
            // success it sets connected, resets NUM_TRIES and stamps TSEnvironment.lastDBConn. On
            // failure connected ends up false and the caller checks it. Every failure here is
            // logged file-only.
            long startTime = DateTime.Now.Ticks;

            try
            {
                this.sqlConn = new SqlConnection(this.dataStorageConnectionString);
                // Server info messages on this connection go to sqlconn_Infomessage.
                this.sqlConn.InfoMessage += this.sqlconn_Infomessage;

                this.sqlConn.Open();

                // Open throws on failure, so the catch blocks handle most errors; this state test
                // is a second guard.
                if (this.sqlConn.State == ConnectionState.Open)
                {
                    this.connected = true;
                    NUM_TRIES = 0;
                    TSEnvironment.lastDBConn = DateTime.Now;
                }
                else
                {
                    this.connected = false;
                    this.LogEvent(TSLogCategories.Error | TSLogCategories.SQL | TSLogCategories.System, TSEnvironment.ResMgr.GetString("sConnectionClosed"), "Datenbankverbindung konnte nicht geöffnet werden. Versuch " + NUM_TRIES + " von " + MAX_TRIES, 0, null, null, (DateTime.Now.Ticks - startTime) / 10000, true);
                    NUM_TRIES++;
                }

            }

            catch (SqlException e)
            {
                // Below MAX_TRIES the entry names the attempt number; otherwise it says the
                // maximum was reached. Both cases then continue the same way.
                if (NUM_TRIES < MAX_TRIES)
                {
                    this.LogEvent(TSLogCategories.Exception | TSLogCategories.SQL | TSLogCategories.System, TSEnvironment.ResMgr.GetString("sOpenDatabaseConn"), "Fehler beim Öffnen der Verbindung: Versuch " + NUM_TRIES + "; " + e.State.ToString() + " error number " + e.Number.ToString() + "; Meldung: " + e.Message, 0, null, null, (DateTime.Now.Ticks - startTime) / 10000, true);

                }
                else
                {
                    this.LogEvent(TSLogCategories.Exception | TSLogCategories.SQL | TSLogCategories.System, TSEnvironment.ResMgr.GetString("sOpenDatabaseConn"), "Fehler beim Öffnen der Verbindung: maximale Anzahl (" + MAX_TRIES + ") der Verbindungsversuche erreicht; " + e.State.ToString() + " error number " + e.Number.ToString() + "; Meldung: " + e.Message, 0, null, null, (DateTime.Now.Ticks - startTime) / 10000, true);
                }
                NUM_TRIES++;
                this.SqlConnClose();
                // The 2-second pause runs while the caller holds lockvar, so locked database calls
                // of every instance wait as well.
                Thread.Sleep(2000);
            }
            catch (Exception e)
            {
                // Other exceptions, for example an invalid connection string rejected by the
                // SqlConnection constructor, skip the close call and the pause.
                this.LogEvent(TSLogCategories.Exception | TSLogCategories.SQL | TSLogCategories.System, TSEnvironment.ResMgr.GetString("sOpenDatabaseConn"), "Fehler beim Öffnen der Verbindung: Versuch " + NUM_TRIES + "; " + e.ToString() + "; ", 0, null, null, (DateTime.Now.Ticks - startTime) / 10000, true);
                NUM_TRIES++;
                this.connected = false;
            }
        }

        /// <summary>
        /// Infomessage EventHandler
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        private void sqlconn_Infomessage(object sender, SqlInfoMessageEventArgs args)
        {
            // Logs each message in the event as an Error | SQL entry with source, severity, state,
            // number, line, procedure and server, followed by the thread info. The "tempDB" test
            // is case-sensitive.
            foreach (SqlError error in args.Errors)
            {
                if (!error.Message.Contains("tempDB"))                  // Meldungen zur tempDB werden nicht geloggt
                {
                    this.LogEvent(TSLogCategories.Error | TSLogCategories.SQL, "SQL-Infomessage", "The " + error.Source + " has received a severity " + error.Class +
                                        ", state " + error.State +
                                          "  error number " + error.Number +
                                         "\n  on line " + error.LineNumber + " of procedure " + error.Procedure +
                                        " on server " + error.Server + ":\n " + error.Message + treadInfo(), 0, null, null, 0);
                }
            }
        }

        /// <summary>
        /// SQL-Command Complete Handler
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        private void cmd_statecomplete(object sender, StatementCompletedEventArgs args)
        {
            string cmdSt = "";
            if (sender.GetType().ToString().Contains("SqlCommand"))
            {
                cmdSt = " bei SQL-Statement: " + ((SqlCommand)sender).CommandText;
            }
        }

        /// <summary>
        /// Fehler beim Auslesen der DB in einem DataSet loggen
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="e"></param>
        private void da_fillerror(Object obj, FillErrorEventArgs e)
        {
            // Logs the failing adapter's SELECT text together with the error.
            // FillErrorEventArgs.Continue stays false, so the adapter still throws afterwards, and
            // the calling Fill logs the exception a second time in its catch.
            string cmdSt = "";
            if (obj.GetType().Name.Equals("SqlDataAdapter"))
            {
                SqlDataAdapter da = (SqlDataAdapter)obj;
                cmdSt = ", SQL-Statement: " + da.SelectCommand.CommandText;
            }
            this.LogEvent(TSLogCategories.Error | TSLogCategories.SQL, TSEnvironment.ResMgr.GetString("sFillDataSet"), "Objekt=" + obj.ToString() + "; " + e.Errors.ToString() + cmdSt, 0, null, null, 0);
        }

        /// <summary>
        /// Bulkinsert eines DataTables
        /// </summary>
        /// <param name="dt">DataTable</param>
        /// <param name="logCategory">Log-Categorie</param>
        /// <param name="logMessage">Error-Message, die im Log geschreiben wird (ReturnValue &lt; 0)</param>
        /// <returns>Anzahl der von diesem Statement betroffenen Sätze</returns>
        public int bulkInsert(DataTable dt, TSLogCategories logCategory, string logMessage)
        {
            // Copies all rows of dt into the server table named by dt.TableName on the shared
            // connection. Returns dt's row count on success, -100 when the copy threw, and -1 when
            // dt is null or the connection could not be opened. A failed copy into a table named
            // "log", in any case, is reported file-only, as ExecuteNonQuery does for log inserts.
            Stopwatch sw = new Stopwatch();
            sw.Start();

            int affectedRows = -1;
            bool connWasOk = false;
            bool isLogInsert = false;
            Exception execException = null;

            this.LogEvent(TSLogCategories.Development | TSLogCategories.SQL, TSEnvironment.ResMgr.GetString("sDebug"), "BulkInsert wird gestartet.");

            if (dt == null)
            {
                this.LogEvent(TSLogCategories.Error | TSLogCategories.SQL | TSLogCategories.System, TSEnvironment.ResMgr.GetString("sNoData"), "Keine Tabelle für Bulkinsert vorhanden.", 0, null, null, sw.ElapsedMilliseconds);
                // Nothing is locked or opened for a null table; only the error entry is written.
                return affectedRows;
            }
            lock (lockvar)
            {
                SqlConnOpen();
                if (!connected)
                {
                    this.LogEvent(TSLogCategories.Error | TSLogCategories.SQL | TSLogCategories.System, TSEnvironment.ResMgr.GetString("sConnectionClosed"), "Datenbankverbindung konnte nicht geöffnet werden.", true);
                }
                else
                {
                    connWasOk = true;
                    try
                    {
                        SqlBulkCopy sqlkopie = new SqlBulkCopy(this.sqlConn);
                        foreach (DataColumn dc in dt.Columns)
                        {
                            // Explicit name mappings make the copy match columns by name instead
                            // of by position. A source column missing from the destination table
                            // makes WriteToServer fail.
                            sqlkopie.ColumnMappings.Add(dc.ColumnName, dc.ColumnName);
                        }
                        sqlkopie.DestinationTableName = dt.TableName;
                        sqlkopie.WriteToServer(dt);

                        // The count comes from the DataTable, because WriteToServer returns
                        // nothing.
                        affectedRows = dt.Rows.Count;
                    }
                    catch (Exception ex)
                    {
                        affectedRows = -100;
                        string msg = String.Empty;
                        string dtl = String.Empty;
                        execException = ex;
                        if (!String.IsNullOrEmpty(dt.TableName) && dt.TableName.Equals("log", StringComparison.OrdinalIgnoreCase))
                        {
                            isLogInsert = true;
                        }
                        if (isLogInsert)
                        {
                            this.LogEvent(TSLogCategories.Exception | TSLogCategories.SQL | TSLogCategories.System, TSEnvironment.ResMgr.GetString("sException"),
                                "Fehler beim Loggen in DB. Message=" + msg + "; Details=" + dtl + "; " + ex.ToString() + "; " + (String.IsNullOrEmpty(dt.TableName) ? "" : dt.TableName), true);
                        }
                    }
                    finally
                    {
                        SqlConnUnLock();
                    }
                }
            }

            sw.Stop();

            // After the lock, as in ExecuteNonQuery: the exception entry, the optional caller
            // entry and an error entry for negative results. No success entry is written here.
            if (connWasOk && !isLogInsert)
            {
                //im Exception-Fehler-Fall Exception loggen
                if (execException != null)
                    this.LogEvent(TSLogCategories.Exception | TSLogCategories.SQL | TSLogCategories.System, TSEnvironment.ResMgr.GetString("sException"),
                        execException.ToString() + "; ", 0, null, null, sw.ElapsedMilliseconds);

                // As in ExecuteNonQuery, written only for a non-None category with a non-empty
                // message, but here as a Debug | SQL entry.
                if (logCategory != TSLogCategories.None && !String.IsNullOrEmpty(logMessage))
                {
                    // evtl. eine zusätzlichen DevLog schreiben
                    this.LogEvent(TSLogCategories.Debug | TSLogCategories.SQL, TSEnvironment.ResMgr.GetString("sDebug"), "AffectedRows=" + affectedRows + "; " + logMessage, 0, null, null, sw.ElapsedMilliseconds);
                }

                if (affectedRows < 0)
                    this.LogEvent(TSLogCategories.Error | TSLogCategories.SQL, TSEnvironment.ResMgr.GetString("sError"), "Fehler beim Ausführen Bulkinsert Tabelle=" + (String.IsNullOrEmpty(dt.TableName) ? "" : dt.TableName), 0, null, null, sw.ElapsedMilliseconds);
            }

            return affectedRows;
        }
    }
}
