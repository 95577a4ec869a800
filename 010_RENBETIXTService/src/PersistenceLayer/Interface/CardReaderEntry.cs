/*
 * Extends HardwareEntry with two nullable integers, ConnectionNo and Connected, so a card reader
 * carries every inherited device value plus these two, each null until set.
 */
using System;

namespace RENBETIX.TService.PersistenceLayer.Interface
{
    public class CardReaderEntry : HardwareEntry
    {
        private Int32? _ConnectionNo;
        private Int32? _Connected;

        public Int32? ConnectionNo
        {
            get
            {
                return _ConnectionNo;
            }
            set
            {
                _ConnectionNo = value;
            }
        }

        public Int32? Connected
        {
            get
            {
                return _Connected;
            }
            set
            {
                _Connected = value;
            }
        }
    }
}
