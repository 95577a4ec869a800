/*
 * Represents a DCF-protocol terminal device whose hardware information is read through the
 * terminal adapter it inherits. The constructor records the protocol name, and CreateDeviceData
 * supplies a Timi3DeviceData. GetUpdateEffectMode gives the mode that both Timi3DeviceData and
 * RENBETIXMobileAppDeviceData copy into UpdEffectMode. GetOpModeFromDevice maps any of the four
 * info flags to one ReceiveTerminalInfo call and reports Ok or Fail.
 */
using System;
using System.Resources;
using RENBETIX.TService.BusinessLayer.Service;
using RENBETIX.TService.TerminalLayer.Interface;
using TService;

namespace RENBETIX.TService.TerminalLayer.Models
{
    public class Timi3Device : RENBETIXTerminalAdapterDevice
    {
        public Timi3Device(int deviceID, TSLogger logger, TSEnvironment sysenv)
            : base(deviceID, logger, sysenv)
        {
            // The protocol is kept as the enum's name string, so this device reports DCF.
            this.protocolType = TSTerminalProtocols.DCF.ToString();
        }

        public static TSUpdateEffectModes GetUpdateEffectMode()
        {
            // Combines three flags. Changing this also changes the mode of
            // RENBETIXMobileAppDeviceData, whose constructor reads this method too.
            return TSUpdateEffectModes.Validity | TSUpdateEffectModes.Presence | TSUpdateEffectModes.AccountInfo;
        }

        protected override TSDeviceData CreateDeviceData(TSLogger logger, TSEnvironment sysEnv, int deviceID, ITerminalAdapter terminalAdapter, TSTerminalProtocols terminalProtocol)
        {
            return new Timi3DeviceData(logger, sysEnv, deviceID, terminalAdapter);
        }

        /// <summary>
        /// Liest Infos von der Hardware.
        /// Die Infos werden in den Read-Only Propertys des Device-Objekts abgelegt
        ///  Programmversion
        ///  Seriennummer
        ///  T&E Anzahl
        ///  Controllertyp
        /// </summary>
        public override TSSetToDeviceResult GetOpModeFromDevice()
        {
            // All four flags are passed, so once the guards pass, the overload below makes its
            // adapter call.
            return GetOpModeFromDevice(TSGetOPModeFromDeviceActions.GetTECount
                | TSGetOPModeFromDeviceActions.GetSerialNumber
                | TSGetOPModeFromDeviceActions.GetFirmwareVersion
                | TSGetOPModeFromDeviceActions.GetControllerType);
        }

        /// <summary>
        /// Liest Infos von der Hardware.
        /// Die Infos werden in den Read-Only Propertys des Device-Objekts abgelegt
        ///  Programmversion
        ///  Seriennummer
        ///  T&E Anzahl
        ///  Controllertyp
        /// </summary>
        /// <param name="actions">
        ///  GetFirmwareVersion | GetControllerType | GetSerialNumber | GetTECount
        /// </param>
        public override TSSetToDeviceResult GetOpModeFromDevice(TSGetOPModeFromDeviceActions actions)
        {
            // The guards throw rather than return Fail, so callers must expect exceptions for a
            // disposed device or an unset adapter.
            if (Disposed) throw new Exception($"DeviceId '{DeviceID}' {nameof(Timi3Device)}-Objekt disposed. Methode nicht ausführbar.");
            if (_TerminalAdapter == null) throw new NullReferenceException($"DeviceId '{DeviceID}' _terminalAdapter nicht initialisiert.");

            TSSetToDeviceResult result = TSSetToDeviceResult.Ok;
            // Any single flag is enough to trigger the one shared ReceiveTerminalInfo call, whose
            // boolean decides between Ok and Fail. A value with none of the four flags returns Ok
            // without contacting the device.
            if (actions.HasFlag(TSGetOPModeFromDeviceActions.GetSerialNumber) ||
                actions.HasFlag(TSGetOPModeFromDeviceActions.GetFirmwareVersion) ||
                actions.HasFlag(TSGetOPModeFromDeviceActions.GetControllerType) ||
                actions.HasFlag(TSGetOPModeFromDeviceActions.GetTECount))
                result = _TerminalAdapter.ReceiveTerminalInfo() ? TSSetToDeviceResult.Ok : TSSetToDeviceResult.Fail;
            return result;
        }

    }
}
