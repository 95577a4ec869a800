/*
 * Keeps one TE entry both as its raw string and as a TSDatagrammer.TEStruct, each exposed by a
 * read-write property. The constructor stores only the raw text, next to a newly constructed
 * struct.
 */
using System;
using TService;

namespace RENBETIX.TService.TerminalLayer.Models.Teletime
{
    class TTSTE
    {
        private string teUnparsed;
        private TSDatagrammer.TEStruct teParsed;

        public TTSTE(string unParsed)
        {
            teUnparsed = unParsed;
            teParsed = new TSDatagrammer.TEStruct();

        }

        public string TeUnparsed
        {
            get
            {
                return teUnparsed;
            }

            set
            {
                teUnparsed = value;
            }
        }

        public TSDatagrammer.TEStruct TeParsed
        {
            get
            {
                return teParsed;
            }

            set
            {
                teParsed = value;
            }
        }

        /// <summary>
        /// Only TECardCode decides the result: null or empty gives false and any other value gives
        /// true, whatever the other fields hold.
        /// </summary>
        public bool HasParsedData()
        {

            bool hasData = false;

            if (!String.IsNullOrEmpty(teParsed.TECardCode)) hasData = true;              
            return hasData;
        }

    }
}
