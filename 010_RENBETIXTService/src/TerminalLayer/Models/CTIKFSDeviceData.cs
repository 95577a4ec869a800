/*
 * Supplies device data for a TCX-protocol terminal. The constructor rejects null inputs and takes
 * update effect modes from CTIKFSDevice. BuildIDCards returns null for any filter.
 * SetIdCardsValidityNow sets ValidityNow = 1 in IDCardSetStates for this device's cards that
 * SqlValidIdCards reports as valid.
 */
using System;
using System.Data;
using RENBETIX.TService.BusinessLayer.Service;
using TService;

// ReSharper disable once CheckNamespace
namespace RENBETIX.TService.TerminalLayer.Models
{
    public class CTIKFSDeviceData : TSDeviceData
    {
        public CTIKFSDeviceData(TSLogger logger, TSEnvironment sysenv, int deviceId)
        {
#pragma warning disable CS0618
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
#pragma warning restore CS0618
            sysEnv = sysenv ?? throw new ArgumentNullException(nameof(sysenv));
            deviceID = deviceId;
            deviceDataSet = new DataSet();

            DeviceProtocol = TSTerminalProtocols.TCX;
            UpdEffectMode = CTIKFSDevice.GetUpdateEffectMode();

        }

        public override DataSet BuildIDCards(string whereIDCardsClausel)
        {
            return null;
        }

        /// <summary>
        /// Setzt alle gültigen IdCards auf gültig (ohne Zeitprofile); where: optional ein CardCode.
        /// </summary>
        public override void SetIdCardsValidityNow(string where)
        {
            var cmd = sysEnv.DB.CreateSqlCommand();
            cmd.Parameters.Add("@DeviceID", SqlDbType.Int).Value = deviceID;
            cmd.CommandText = "UPDATE IDCardSetStates SET ValidityNow = 1 WHERE DeviceID = @DeviceID AND CardCode IN (SELECT CardCode FROM ("
                              + SqlValidIdCards(null, false) + ") AS validIdCards)";
            // A non-empty where is bound as one CardCode parameter and narrows the outer WHERE.
            // Null or empty marks every valid card of the device.
            if (!string.IsNullOrEmpty(where))
            {
                cmd.Parameters.Add("@CardCode", SqlDbType.NVarChar).Value = where;
                cmd.CommandText += " AND (CardCode = @CardCode)";
            }
            sysEnv.DB.ExecuteNonQuery(cmd);
        }
    }
}
