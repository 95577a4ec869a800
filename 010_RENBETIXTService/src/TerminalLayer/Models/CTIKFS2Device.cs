/*
 * Represents a terminal reached through a terminal adapter, with its protocol fixed to DCF. It
 * builds CTIKFS2DeviceData bound to that adapter. It reads operating-mode information with a
 * single request for terminal info, whatever mix of the three info flags is asked for.
 */
using System;
using RENBETIX.TService.BusinessLayer.Service;
using RENBETIX.TService.TerminalLayer.Interface;
using TService;

namespace RENBETIX.TService.TerminalLayer.Models
{
    public class CTIKFS2Device : RENBETIXTerminalAdapterDevice
    {

        /// <summary>
        ///  Standardkonstruktor
        /// </summary>
        /// <param name="deviceID"></param>
        /// <param name="logger"></param>
        /// <param name="sysenv"></param>
        public CTIKFS2Device(int deviceID, TSLogger logger, TSEnvironment sysenv) : 
            base(deviceID, logger, sysenv)
        {
            // Assigned after the base constructor has run, so DCF is the protocol this object
            // holds whatever the base assigned.
            protocolType = TSTerminalProtocols.DCF.ToString();
        }

        protected override TSDeviceData CreateDeviceData(TSLogger logger, TSEnvironment sysEnv, int deviceID, ITerminalAdapter terminalAdapter, TSTerminalProtocols terminalProtocol)
        {
            // The adapter is handed to the device data; the protocol argument is not used.
            return new CTIKFS2DeviceData(logger, sysEnv, deviceID, terminalAdapter);
        }

        public static TSUpdateEffectModes GetUpdateEffectMode()
        {
            return TSUpdateEffectModes.Validity;
        }

        public override TSSetToDeviceResult GetOpModeFromDevice()
        {
            // The default request asks for all three info items, which the overload below serves
            // with one adapter call.
            return GetOpModeFromDevice(TSGetOPModeFromDeviceActions.GetSerialNumber | TSGetOPModeFromDeviceActions.GetFirmwareVersion | TSGetOPModeFromDeviceActions.GetControllerType);
        }

        public override TSSetToDeviceResult GetOpModeFromDevice(TSGetOPModeFromDeviceActions actions)
        {
            // A disposed object or a missing adapter throws before any flag is looked at.
            if (Disposed)
            {
                throw new Exception($"DeviceId '{DeviceID}' CTIKFS2Device-Objekt disposed. Methode nicht ausführbar.");
            }

            if (_TerminalAdapter == null)
            {
                throw new NullReferenceException($"DeviceId '{DeviceID}' _terminalAdapter nicht initialisiert.");
            }

            var result = TSSetToDeviceResult.Ok;

            // One ReceiveTerminalInfo call covers any combination of these flags, and false maps
            // to ExceptionError. A request with none of them returns Ok without contacting the
            // adapter.
            if (actions.HasFlag(TSGetOPModeFromDeviceActions.GetSerialNumber) || 
                actions.HasFlag(TSGetOPModeFromDeviceActions.GetFirmwareVersion) ||
                actions.HasFlag(TSGetOPModeFromDeviceActions.GetControllerType))
            {
                result = _TerminalAdapter.ReceiveTerminalInfo() ? TSSetToDeviceResult.Ok : TSSetToDeviceResult.ExceptionError;
            }

            return result;

        }
    }
}
