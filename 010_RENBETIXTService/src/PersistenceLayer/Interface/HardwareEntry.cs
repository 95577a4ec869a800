/*
 * Base record for devices, extended by CardReaderEntry and DoorEntry. It holds an integer DeviceId
 * and DeviceBaseType, a string DeviceType, a description, a nullable timestamp and a nullable
 * RefParentDeviceId. The subclasses add only properties, so a HardwareEntry-typed variable can
 * hold either subtype and still expose these six values.
 */
using System;

namespace RENBETIX.TService.PersistenceLayer.Interface
{
    public class HardwareEntry
    {
        private int _DeviceId;
        private int _DeviceBaseType;
        private DateTime? _LastTSUpdate;
        /// <summary>
        /// Nullable so a device can have no parent. Here null, not 0, is the unset state, whereas
        /// DeviceId defaults to 0.
        /// </summary>
        private Int32? _RefParentDeviceId;
        private String _Description;
        private String _DeviceType;

        public int DeviceId
        {
            get
            {
                return _DeviceId;
            }
            set
            {
                _DeviceId = value;
            }
        }

        public string DeviceType
        {
            get
            {
                return _DeviceType;
            }
            set
            {
                _DeviceType = value;
            }
        }

        public string Description
        {
            get
            {
                return _Description;
            }
            set
            {
                _Description = value;
            }
        }

        public int DeviceBaseType
        {
            get
            {
                return _DeviceBaseType;
            }
            set
            {
                _DeviceBaseType = value;
            }
        }

        public DateTime? LastTSUpdate
        {
            get
            {
                return _LastTSUpdate;
            }
            set
            {
                _LastTSUpdate = value;
            }
        }

        public Int32? RefParentDeviceId
        {
            get
            {
                return _RefParentDeviceId;
            }
            set
            {
                _RefParentDeviceId = value;
            }
        }
    }
}
