using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using System.Data;
using System.Data.SqlClient;
using System.Collections;

using TService;
using RENBETIX.TService.BusinessLayer.Service;

namespace RENBETIX.TService.TerminalLayer.Models.Teletime
{
    class TTSDeviceData : TSDeviceData
    {


        public TTSDeviceData(TSLogger logger, TSEnvironment sysenv, int deviceId) 
            : base()
        {

            deviceID = deviceId;
            this.logger = logger;
            sysEnv = sysenv;
        
            base.DeviceProtocol = TSTerminalProtocols.TTS;

            // Teletime TerminalS are always updated by an update of the account entity, 
            // because there's no difference between Users and IDCards as standalone entites on the terminal.
            base.UpdEffectMode = TSUpdateEffectModes.AccountInfo;

            base.deviceDataSet = new DataSet();

        }

        public override void BuildDeviceData()
        {

            deviceDataSet.Clear();

            string sqlCmd;
            int result;

            sqlCmd = "SELECT t.PinLen, t.PinPos "
                + " FROM terminals t " 
                + " WHERE t.deviceid = " + DeviceID.ToString();

            result = sysEnv.DB.Fill(DeviceDataSet, "Terminals", sqlCmd);

        }


        override public ArrayList BuildHardwareDefSubTasks(string jobPara, int priority)
        {
            ArrayList al = new ArrayList();

            try
            {
                // Many devices may be set via a single job that takes all the device definitions from a given system.
                string actionSetTmp;
                actionSetTmp = TSEnvironment.GetKeyValue("SetHardwareDefToDeviceActions", jobPara);
                if (actionSetTmp.Equals("")) actionSetTmp = TSEnvironment.GetKeyValue("ActionSet", jobPara);
                if (!Int32.TryParse(actionSetTmp, out int actionSet))
                {
                    actionSet = (int)JobSubCommands.None;
                    sysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device | TSLogCategories.Jobs,
                                    TSEnvironment.ResMgr.GetString("sSubTask"), 
                                    "Ungültiger oder fehlender Jobparameter. JobPara=" + jobPara);
                }

                if ((actionSet & (int)JobSubCommands.SetDisplay) != 0)
                {
                    al.Add(new TSSubSet(TSAppReqCmds.SetToDevice,
                        jobPara + " DeviceAction=" + ((int)TSDeviceActions.ChangeMessage).ToString() + ";",
                        priority));
                }
            }
            catch (Exception ex)
            {
                sysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.Device | TSLogCategories.Jobs,
                    TSEnvironment.ResMgr.GetString("sException"), ex.ToString(), DeviceID, DeviceProtocol.ToString());
            }

            return al;
        }


        protected override ArrayList getIDCardSubSets(string job, string jobPara, int priority)
        {

            ArrayList al = new ArrayList();

            TSSetIDCardToDeviceModes setIDCardMode = TSSetIDCardToDeviceModes.AllCards;
            TSEnvironment.TryParseSetIDCardToDeviceModes(jobPara, out setIDCardMode);

            // Teletime>DB: There's no "changed-flag" in db for changed or timevalid cards
            if ((setIDCardMode & TSSetIDCardToDeviceModes.AllCards) < TSSetIDCardToDeviceModes.AllCards)
            {
                sysEnv.DB.LogEvent(TSLogCategories.Message | TSLogCategories.Device | TSLogCategories.Jobs,
                        TSEnvironment.ResMgr.GetString("sSendIDCards"),
                        "Keine IDCard-Subsets erzeugt. IDCardMode ist ungleich AllCard. Job=" + job + "; Jobpara=" + jobPara,
                        DeviceID, DeviceProtocol.ToString());

                return al;
            }

            // if all card are send, we want to be sure that all "perhaps forgotten" cards are marked as need to be send
            IDCardSetStatesClearCards();
            getIDCardsToSet(jobPara, job);

            // Set all cards with status "all" not "changed" !
            // Teletime send the list of cards completely always.
            al.Add(new TSSubSet(TSAppReqCmds.SetIDCardsToDevice, jobPara.Trim() + " IDCardsAll=yes;", priority));

            sysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device,
                TSEnvironment.ResMgr.GetString("sDebug"), "IDCard SubSet erzeugen: Anzahl=" + al.Count, deviceID, DeviceProtocol.ToString());

            return al;
        }

        public override DataSet BuildIDCards(string whereIDCardsClausel)
        {

            // Teletime accepts a List of valid IdCards only, all others are invalid       
            string sqlCmd = SqlValidIdCards(whereIDCardsClausel, false) + " AND c.pin IS NOT NULL ORDER BY c.pin ASC;";

            DataSet ds = new DataSet();

            sysEnv.DB.Fill(ds, "IDCards", sqlCmd);

            if (ds.Tables["IDCards"] == null)
            {
                sysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.SQL | TSLogCategories.Device,
                    TSEnvironment.ResMgr.GetString("sTableNotFound"),
                    "Tabelle IdCards nicht im Dataset. SQL=" + sqlCmd, deviceID, DeviceProtocol.ToString());
            }
            return ds;
        }

        override protected int MarkUpdatedIDCardsToSend()
        {

            int res = 0;

            return res;
        }
        override protected int MarkInvalidIDCardsToSend()
        {

            int res = -1;

            // Mark invalid flag IDCards to send

            SqlCommand sqlCmd;
            sqlCmd = sysEnv.DB.CreateSqlCommand();
            sqlCmd.CommandType = CommandType.Text;
            sqlCmd.Parameters.Add("@DeviceID", SqlDbType.Int).Value = deviceID;

            // Reset IDCards with pin = Null, because PIN is the keyfield
            sqlCmd.CommandText = 
                  "UPDATE IDCardSetStates"
                + " SET ToSendNow = 0,"
                + "   ValidityNow = 0 "
                + " WHERE DeviceID = @DeviceID"
                + "    AND Cardcode IN (SELECT Cardcode FROM IDCards WHERE pin IS NULL)"
                + "    AND ValidityNow = 1"
                + "    AND ToSendNow = 1 ";

            res = sysEnv.DB.ExecuteNonQuery(sqlCmd, TSLogCategories.Debug | TSLogCategories.SQL | TSLogCategories.Jobs,
                    "IDCards ohne PIN nicht senden");

            return res;
        }

        override public void SetIdCardsValidityNow(string where)
        {

            string sqlCmd;
            sqlCmd = base.SqlValidIdCards(null, false);

            // Flag valid IDCards to set / send
            SqlCommand cmd;
            cmd = sysEnv.DB.CreateSqlCommand();
            cmd.CommandType = CommandType.Text;
            cmd.Parameters.Add("@DeviceID", SqlDbType.Int).Value = deviceID;

            // Teletime accepts List of valid IdCards only, others are invalid.
            cmd.CommandText = "UPDATE IDCardSetStates"

                /* Job-Manager: VALIDITY */
                + " SET ValidityNow = 1 "

                + " WHERE DeviceID = @DeviceID"

                /* Only Cards in IdCards */
                + "    AND CardCode IN (SELECT  CardCode "
                + " FROM (" + sqlCmd + ") as validIdCards"
                + " WHERE pin IS NOT NULL) "; // not null, because PIN is keyfield

            // Add specific where clausel 
            if (!String.IsNullOrEmpty(where))
            {
                cmd.CommandText += " AND (CardCode = @CardCode)";
                cmd.Parameters.Add("@CardCode", SqlDbType.NVarChar).Value = where;
            }

            int res = sysEnv.DB.ExecuteNonQuery(cmd);
            sysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.SQL | TSLogCategories.Jobs,
                TSEnvironment.ResMgr.GetString("sSendIDCards"), res.ToString() + " gültige Karten",
                deviceID, DeviceProtocol.ToString());

            sqlCmd = base.SqlInValidIdCards(null, false);

            // Flag in-valid IDCards to delete
            cmd = sysEnv.DB.CreateSqlCommand();
            cmd.CommandType = CommandType.Text;
            cmd.Parameters.Add("@DeviceID", SqlDbType.Int).Value = deviceID;

            // Teletime accepts List of valid IdCards only, others are invalid.
            cmd.CommandText = "UPDATE IDCardSetStates"

                /* Job-Manager: VALIDITY */
                + " SET ValidityNow = 0 "

                + " WHERE DeviceID = @DeviceID"

                /* Only Cards in IdCards */
                + "    AND CardCode IN (SELECT  CardCode "
                + " FROM (" + sqlCmd + ") as invalidIdCards"
                + " WHERE pin IS NULL) "; // no PIN means invalid

            // Add specific where clausel 
            if (!String.IsNullOrEmpty(where))
            {
                cmd.CommandText += " AND (CardCode = @CardCode)";
                cmd.Parameters.Add("@CardCode", SqlDbType.NVarChar).Value = where;
            }

            res = sysEnv.DB.ExecuteNonQuery(cmd);
            sysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.SQL | TSLogCategories.Jobs,
                TSEnvironment.ResMgr.GetString("sSendIDCards"), res.ToString() + " ungültige Karten",
                deviceID, DeviceProtocol.ToString());
        }
    }
}
