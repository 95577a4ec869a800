/*
 * Creates the concrete terminal object for one row of dbo.Terminals, found by device id or by
 * serial number. Each public BuildTerminal builds a SQL query and passes it to
 * BuildTerminalObject. That method loads the first matching row and picks a device class from the
 * DeviceType text through an ordered chain of name tests. Unless told to skip it, it then runs the
 * licence check, and for a licensed terminal ParseTE and DeleteNoLicence. A missing row, an
 * unknown type and some constructor exceptions are logged and give null.
 */
using System;
using System.Data;
using RENBETIX.TService.BusinessLayer.Service;
using RENBETIX.TService.TerminalLayer.Models;
using RENBETIX.TService.TerminalLayer.Models.Access;
using RENBETIX.TService.TerminalLayer.Models.Dfc;
using RENBETIX.TService.TerminalLayer.Models.Teletime;
using RENBETIX.TService.TerminalLayer.Models.Time;
using TService;

namespace RENBETIX.TService.TerminalLayer.Services
{
    public class TSTerminalFactoryService
    {
        private readonly TSEnvironment _SysEnv;
        private readonly TSLogger _Logger;

        /// <summary>
        /// Stores the logger and environment as given; both are passed into every device
        /// constructor below.
        /// </summary>
        public TSTerminalFactoryService(TSLogger logger, TSEnvironment sysenv)
        {
            _Logger = logger;
            _SysEnv = sysenv;
        }

        /// <summary>
        /// Build a TSTerminal object (Timi3, Timi3Stick, Timi3Pro, Timi3ProStick, CSTPro, RENBETIXKaro or i-o TimeScan, i-o TimeScan Lite, i-o TimeScan Pro))
        /// </summary>
        /// <param name="deviceID"> Terminal ID Internal key identifier for DB tabel Terminal</param>
        /// <returns> TSTerminal</returns>
        public TSTerminal BuildTerminal(int deviceID)
        {
            _SysEnv.DB.LogEvent(TSLogCategories.Development | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sDebug"), "Beginn BuildTerminal", deviceID);
            var sql = "SELECT * FROM dbo.Terminals  WHERE DeviceID = " + deviceID;
            // Passing false means the licence step in BuildTerminalObject runs.
            return BuildTerminalObject(sql, false);
        }

        /// <summary>
        /// Build a TSTerminal object (Timi3, Timi3Stick, Timi3Pro, Timi3ProStick, CSTPro, RENBETIXKaro or i-o TimeScan, i-o TimeScan Lite, i-o TimeScan Pro))
        /// </summary>
        /// <param name="serialNumber">DB Table value</param>
        /// <returns> TSTerminal</returns>
        public TSTerminal BuildTerminal(string serialNumber)
        {
            // Null or empty serial numbers are logged as an error and return null without
            // querying. A whitespace-only value passes this test and is trimmed below.
            if (string.IsNullOrEmpty(serialNumber))
            {
                _SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sInitialize"), "Keine Seriennummer angegeben.");
                return null;
            }
            else
            {
                _SysEnv.DB.LogEvent(TSLogCategories.Development | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sDebug"), "BuildTerminal Seriennummer=" + serialNumber);
            }
            // Blanks at either end are trimmed and each single quote is doubled, so the value
            // stays one string literal; for example, AB'12 becomes 'AB''12'.
            var sql = "SELECT * FROM dbo.Terminals  WHERE SerialNumber = '" + serialNumber.Trim().Replace("'", "''") + "'";
            return BuildTerminalObject(sql, false);
        }

        /// <summary>
        /// Build a TSTerminal object (Timi3, Timi3Stick, Timi3Pro, Timi3ProStick, CSTPro, RENBETIXKaro or i-o TimeScan, i-o TimeScan Lite, i-o TimeScan Pro))
        /// </summary>
        /// <param name="deviceID"> DB Table value</param>
        /// <param name="checkNoLicence"> bool</param>
        /// <returns> TSTerminal</returns>
        public TSTerminal BuildTerminal(int deviceID, bool checkNoLicence)
        {
            _SysEnv.DB.LogEvent(TSLogCategories.Development | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sDebug"), "Beginn BuildTerminal", deviceID);
            var sql = "SELECT * FROM dbo.Terminals  WHERE DeviceID = " + deviceID;
            // checkNoLicence true skips CheckLicence, ParseTE and DeleteNoLicence on the built
            // object.
            return BuildTerminalObject(sql, checkNoLicence);
        }

        private TSTerminal BuildTerminalObject(string sql, bool checkNoLicence)
        {
            var dt = new DataSet();
            // Results are put into a table named Terminals, which the checks below read by that
            // name.
            _SysEnv.DB.Fill(dt, "Terminals", sql);

            // A missing table or zero rows is logged as no data and returns null.
            if (dt?.Tables["Terminals"] == null || dt.Tables["Terminals"].Rows.Count <= 0)
            {
                _SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.SQL | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sNoData"), "Terminal nicht in Tabelle Terminals gefunden.");
                return null;
            }

            // Only the first row is used; if several rows share a serial number, the rest are
            // ignored.
            var data = dt.Tables["Terminals"].Rows[0];

            // The id is read from the row, so the serial-number path also gets the stored DeviceID
            // here.
            var deviceID = Convert.ToInt32(data["DeviceID"]);
            var devType = string.Empty;

            // A NULL DeviceType leaves devType empty, which matches no test and ends in the
            // invalid-type branch.
            if (!data.IsNull("DeviceType"))
            {
                devType = data["DeviceType"].ToString().Trim();
            }

            _SysEnv.DB.LogEvent(TSLogCategories.Development | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sDebug"), "Beginn BuildTerminalObject", deviceID);

            TSTerminal terminalObj;
            // Order matters, because exact names are tested before the broader prefix tests. Timi3
            // also starts with TIMI and would otherwise become an ITXDevice; RENBETIXKaro and
            // RENBETIXKaroTouch share Timi3Device with it.
            if (devType.Equals(TSDeviceTypes.Timi3.ToString(), StringComparison.OrdinalIgnoreCase) ||
                devType.Equals(TSDeviceTypes.RENBETIXKaro.ToString(), StringComparison.OrdinalIgnoreCase) ||
                devType.Equals(TSDeviceTypes.RENBETIXKaroTouch.ToString(), StringComparison.OrdinalIgnoreCase))
            {
                _SysEnv.DB.LogEvent(TSLogCategories.Development | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sDebug"), "Beginn BuildTerminalObject Karo", deviceID);
                // Constructor failures in a try block are logged and give null. The ITX, AC,
                // MasterIV and TELETIME branches have no try block and let such exceptions reach
                // the caller.
                try
                {
                    terminalObj = new Timi3Device(deviceID, _Logger, _SysEnv);
                }
                catch (Exception excp)
                {
                    terminalObj = null;
                    _SysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sException"), excp.ToString(), deviceID);
                }
            }
            else if (devType.StartsWith("TIMI", StringComparison.OrdinalIgnoreCase) | devType.StartsWith("IT", StringComparison.OrdinalIgnoreCase))
            {
                // Stick variants are matched by prefix, so text after TimiStick, TimiProStick or
                // Timi2Stick still selects ITXStickDevice. All other TIMI or IT types become
                // ITXDevice.
                if (devType.StartsWith(TSDeviceTypes.TimiStick.ToString(), StringComparison.OrdinalIgnoreCase) ||
                    devType.StartsWith(TSDeviceTypes.TimiProStick.ToString(), StringComparison.OrdinalIgnoreCase) ||
                    devType.StartsWith(TSDeviceTypes.Timi2Stick.ToString(), StringComparison.OrdinalIgnoreCase))
                {
                    terminalObj = new ITXStickDevice(deviceID, _Logger, _SysEnv);
                }
                else
                {
                    _SysEnv.DB.LogEvent(TSLogCategories.Development | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sDebug"), "Beginn BuildTerminalObject ITXDevice", deviceID);
                    terminalObj = new ITXDevice(deviceID, _Logger, _SysEnv);
                }
            }
            else if (devType.StartsWith("AC", StringComparison.OrdinalIgnoreCase))
            {
                // Any type beginning with AC, case ignored.
                terminalObj = new ACXDevice(deviceID, _Logger, _SysEnv);
            }
            else if (devType.IndexOf("MasterIV", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // Chosen when MasterIV appears anywhere in the type text, not only at the start.
                terminalObj = new DFCDevice(deviceID, _Logger, _SysEnv);
            }
            else if (devType.StartsWith("TELETIME", StringComparison.OrdinalIgnoreCase))
            {
                // Any type beginning with TELETIME, case ignored.
                terminalObj = new TTSDevice(deviceID, _Logger, _SysEnv);
            }
            else if (devType.Equals(TSDeviceTypes.CTITC2.ToString(), StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    terminalObj = new CTITC2Device(deviceID, _Logger, _SysEnv);
                }
                catch (Exception excp)
                {
                    terminalObj = null;
                    _SysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sException"), excp.ToString(), deviceID);
                }
            }
            else if (devType.Equals(TSDeviceTypes.CTITC.ToString(), StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    terminalObj = new CTITCDevice(deviceID, _Logger, _SysEnv);
                }
                catch (Exception excp)
                {
                    terminalObj = null;
                    _SysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sException"), excp.ToString(), deviceID);
                }
            }
            else if (devType.StartsWith(TSDeviceTypes.RENBETIXDataHub.ToString(), StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    // This is a prefix test, so any type beginning with the RENBETIXDataHub name
                    // selects this class.
                    terminalObj = new RENBETIXDataHubDevice(deviceID, _Logger, _SysEnv);
                }
                catch (Exception excp)
                {
                    terminalObj = null;
                    _SysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sException"), excp.ToString(), deviceID);
                }
            }
            else if (devType.Equals(TSDeviceTypes.CTIKFS2.ToString(), StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    // CTIKFS2 must stay ahead of the CTIKFS prefix test, because CTIKFS2 starts
                    // with CTIKFS and would otherwise become a CTIKFSDevice.
                    terminalObj = new CTIKFS2Device(deviceID, _Logger, _SysEnv);
                }
                catch (Exception excp)
                {
                    terminalObj = null;
                    _SysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sException"), excp.ToString(), deviceID);
                }
            }
            else if (devType.StartsWith(TSDeviceTypes.CTIKFS.ToString(), StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    // Any other type beginning with CTIKFS, case ignored, lands here.
                    terminalObj = new CTIKFSDevice(deviceID, _Logger, _SysEnv);
                }
                catch (Exception excp)
                {
                    terminalObj = null;
                    _SysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sException"), excp.ToString(), deviceID);
                }
            }
            else if(devType.Equals(TSDeviceTypes.RENBETIXMobileApp.ToString(), StringComparison.OrdinalIgnoreCase))
            {
                _SysEnv.DB.LogEvent(TSLogCategories.Development | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sDebug"), "Beginn BuildTerminalObject MobielApp", deviceID);
                try
                {
                    // The MobileApp and WebApp branches compare the full name, so added text after
                    // either name falls through to the invalid-type branch.
                    terminalObj = new RENBETIXMobileAppDevice(deviceID, _Logger, _SysEnv);
                }
                catch (Exception excp)
                {
                    terminalObj = null;
                    _SysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sException"), excp.ToString(), deviceID);
                }
            }
            else if (devType.Equals(TSDeviceTypes.RENBETIXWebApp.ToString(), StringComparison.OrdinalIgnoreCase))
            {
                _SysEnv.DB.LogEvent(TSLogCategories.Development | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sDebug"), "Beginn BuildTerminalObject WebApp", deviceID);
                try
                {
                    terminalObj = new RENBETIXWebAppDevice(deviceID, _Logger, _SysEnv);
                }
                catch (Exception excp)
                {
                    terminalObj = null;
                    _SysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sException"), excp.ToString(), deviceID);
                }
            }
            else
            {
                // Unrecognised types, including an empty one, are logged with the type text and
                // give null.
                _SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.SQL | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sInvaldDeviceType"), " ungültiger DeviceType:" + devType, deviceID);
                terminalObj = null;
            }

            // A null object skips this block. Otherwise the licence is checked, and only a
            // licensed terminal gets ParseTE(false) and DeleteNoLicence; an unlicensed terminal is
            // still returned.
            if (terminalObj != null && !checkNoLicence)
            {
                terminalObj.CheckLicence();
                if (terminalObj.IsLicensed)
                {
                    terminalObj.ParseTE(false);
                    terminalObj.DeleteNoLicence();
                }
            }

            // Logged for every result of the type selection, null included.
            _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sDebug"), "BuildTerminal", deviceID);


            return terminalObj;
        }
    }
}
