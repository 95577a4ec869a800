/*
 * Adapter-backed terminal whose device data is RENBETIXDataHubDeviceData, built with both the
 * adapter and the terminal protocol.
 */
using System.Net.NetworkInformation;
using RENBETIX.TService.BusinessLayer.Extensions;
using RENBETIX.TService.BusinessLayer.Service;
using RENBETIX.TService.TerminalLayer.Interface;
using TService;

namespace RENBETIX.TService.TerminalLayer.Models
{
    public class RENBETIXDataHubDevice : RENBETIXTerminalAdapterDevice
    {
        public RENBETIXDataHubDevice(int deviceID, TSLogger logger, TSEnvironment sysenv) : 
            base(deviceID, logger, sysenv)
        {

        }

        protected override TSDeviceData CreateDeviceData(TSLogger logger, TSEnvironment sysEnv, int deviceID, ITerminalAdapter terminalAdapter, TSTerminalProtocols terminalProtocol)
        {
            return new RENBETIXDataHubDeviceData(logger, sysEnv, deviceID, terminalAdapter, terminalProtocol);
        }

        public static TSUpdateEffectModes GetUpdateEffectMode()
        {
            // Combined flags mean updates to validity, presence and account information all affect
            // this device. The device data class reads this same value.
            return TSUpdateEffectModes.Validity | TSUpdateEffectModes.Presence | TSUpdateEffectModes.AccountInfo;
        }
    }
}
