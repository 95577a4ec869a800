/*
 * Models a terminal that keeps no live connection. Init loads the stored terminal record and
 * creates CTIKFSDeviceData without the adapter. The transfer, operating-mode and booking methods
 * return success or end of data without doing any work. The connected flag is only changed in
 * memory: Connect sets it, and DisConnect and DeInit clear it.
 */
using System;
using System.Diagnostics;
using System.Net.NetworkInformation;
using RENBETIX.TService.BusinessLayer.Service;
using RENBETIX.TService.Licence;
using RENBETIX.TService.TerminalLayer.Interface;
using TService;

namespace RENBETIX.TService.TerminalLayer.Models
{
    public class CTIKFSDevice : RENBETIXTerminalAdapterDevice
    {

        /// <summary>
        /// Standardkonstruktor
        /// </summary>
        /// <param name="deviceID"></param>
        /// <param name="logger"></param>
        /// <param name="sysenv"></param>
        public CTIKFSDevice(int deviceID, TSLogger logger, TSEnvironment sysenv) : 
            base(deviceID, logger, sysenv)
        {

        }

        public override TSSetToDeviceResult SetToDevice(int action, string dataToSend)
        {
            // Accepts the action and data without sending anything and reports Ok.
            return TSSetToDeviceResult.Ok;
        }

        public override TSSetToDeviceResult SendIDCardsFromDB(string whereIDCardsClausel)
        {
            // The where clause is ignored and Ok is returned without loading any cards.
            return TSSetToDeviceResult.Ok;
        }

        public override void Init()
        {
            if (Disposed)
            {
                throw new Exception($"DeviceId '{DeviceID}' CTIKFSDevice-Objekt disposed. Methode nicht ausführbar.");
            }

            UpdEffectMode = GetUpdateEffectMode();

            // Starts disconnected with full connection quality; nothing in this class measures
            // either value.
            connected = false;
            connQoSPercent = 100;
            // The descriptive fields are copied from the stored terminal record for DeviceID.
            var terminal =_SysEnv.TerminalService.Get(DeviceID);
            tGroup = (int)terminal.TGroup;
            description = terminal.Description;
            deviceType = terminal.DeviceType.ToString();
            protocolType = terminal.Protocol.ToString();
            serialNumber = terminal.SerialNumber;
            connectionType = (int)terminal.ConnectionType;

            // CreateDeviceData below drops the adapter and the protocol, so the device data has no
            // link to the terminal adapter.
            _DeviceData = CreateDeviceData(_Logger, _SysEnv, DeviceID, _TerminalAdapter, terminal.Protocol);
            _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sDebug"), "CTIKFSDevice Init beendet", DeviceID, ProtocolType);
        }

        public override void DeInit()
        {
            // Unlike Init, which throws on a disposed object, DeInit returns quietly, so repeated
            // teardown does not fail.
            if (Disposed)
            {
                return;
            }
            DisConnect();

            _SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device, TSEnvironment.ResMgr.GetString("sDebug"), "CTIKFSDevice DeInit beendet", DeviceID, ProtocolType);
        }

        public override void Connect()
        {
            connected = true;
        }

        public override void DisConnect()
        {
            connected = false;
        }

        public override TSSetToDeviceResult GetOpModeFromDevice(TSGetOPModeFromDeviceActions actions)
        {
            return TSSetToDeviceResult.Ok;
        }

        /// <summary>
        /// Stub für GetTE2DB 
        /// </summary>
        /// <param name="forceGet"></param>
        /// <returns></returns>
        public override TSGetTEResult GetTE2DB(bool forceGet)
        {
            // Reports end of data for every call, with or without forceGet.
            return TSGetTEResult.Eof;
        }

        public override void ParseTE(bool force)
        {
            return;
        }

        protected override bool CheckTerminalLicence(TSLicence licence)
        {
            // Returns true for any licence passed in, without reading it.
            return true;
        }

        protected override TSDeviceData CreateDeviceData(TSLogger logger, TSEnvironment sysEnv, int deviceID, ITerminalAdapter terminalAdapter, TSTerminalProtocols terminalProtocol)
        {
            return new CTIKFSDeviceData(logger, sysEnv, deviceID);
        }
        public static TSUpdateEffectModes GetUpdateEffectMode()
        {
            // None means no kind of update affects this device; Init stores this value in
            // UpdEffectMode.
            return TSUpdateEffectModes.None;
        }
    }
}
