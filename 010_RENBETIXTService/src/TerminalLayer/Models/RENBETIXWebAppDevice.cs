/*
 * Represents a web-app terminal driven through the terminal adapter base class under the DCF
 * protocol name, and creates RENBETIXWebAppDeviceData as its data object. Operating-mode requests
 * are answered by at most one terminal-info call through the adapter.
 */
using System;
using RENBETIX.TService.BusinessLayer.Service;
using TService;

namespace RENBETIX.TService.TerminalLayer.Models
{
    public class RENBETIXWebAppDevice : RENBETIXTerminalAdapterDevice
    {
        #region Ctor
        public RENBETIXWebAppDevice(int deviceID, TSLogger logger, TSEnvironment sysenv)
            : base(deviceID, logger, sysenv)
        {
            protocolType = TSTerminalProtocols.DCF.ToString();
        }
        #endregion

        #region Methods
        /// <summary>
        /// Validity, presence and account info are the update kinds that count as affecting this
        /// device type.
        /// </summary>
        public static TSUpdateEffectModes GetUpdateEffectMode()
        {
            return TSUpdateEffectModes.Validity | TSUpdateEffectModes.Presence | TSUpdateEffectModes.AccountInfo;
        }

        protected override TSDeviceData CreateDeviceData(TSLogger logger, TSEnvironment sysEnv, int deviceID,
            RENBETIX.TService.TerminalLayer.Interface.ITerminalAdapter terminalAdapter, TSTerminalProtocols terminalProtocol)
        {
            return new RENBETIXWebAppDeviceData(logger, sysEnv, deviceID, terminalAdapter);
        }

        public override TSSetToDeviceResult GetOpModeFromDevice()
        {
            // With no actions given, firmware version and controller type are requested, and both
            // are served by one terminal-info call.
            return GetOpModeFromDevice(TSGetOPModeFromDeviceActions.GetFirmwareVersion |
                                       TSGetOPModeFromDeviceActions.GetControllerType);
        }

        public override TSSetToDeviceResult GetOpModeFromDevice(TSGetOPModeFromDeviceActions actions)
        {
            // A disposed object or a missing adapter throws instead of producing an Error result.
            if (Disposed) throw new Exception($"DeviceId '{DeviceID}' Timi3Device-Objekt disposed. Methode nicht ausführbar.");
            if (_TerminalAdapter == null) throw new NullReferenceException($"DeviceId '{DeviceID}' _terminalAdapter nicht initialisiert.");

            var result = TSSetToDeviceResult.Ok;
            // If either flag is set, ReceiveTerminalInfo runs once and its boolean becomes Ok or
            // Error. For example, actions = GetSerialNumber alone returns Ok with no terminal
            // traffic.
            if (actions.HasFlag(TSGetOPModeFromDeviceActions.GetFirmwareVersion) ||
                actions.HasFlag(TSGetOPModeFromDeviceActions.GetControllerType))
            {
                result = _TerminalAdapter.ReceiveTerminalInfo()
                    ? TSSetToDeviceResult.Ok
                    : TSSetToDeviceResult.Error;
            }

            return result;
        }

        #endregion

    }
}
