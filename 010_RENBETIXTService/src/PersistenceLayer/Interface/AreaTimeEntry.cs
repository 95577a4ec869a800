/*
 * Mutable record carrying three integer references and one description string between callers. It
 * has no constructor, validation or behaviour, so a new instance holds 0 for each integer and null
 * for the description until something assigns them.
 */
using System;

namespace RENBETIX.TService.PersistenceLayer.Interface
{
    public class AreaTimeEntry
    {
        private int _RefAccessProfileId;
        /// <summary>
        /// This is the only reference-type member. Nothing turns null into an empty string, so
        /// readers must handle a null description.
        /// </summary>
        private String _RefDescriptionAccessProfile;
        private int _RefTimeZoneId;
        private int _RefAreaZoneId;

        public int RefAccessProfileId
        {
            get
            {
                return _RefAccessProfileId;
            }
            set
            {
                _RefAccessProfileId = value;
            }
        }

        public int RefTimeZoneId
        {
            get
            {
                return _RefTimeZoneId;
            }
            set
            {
                _RefTimeZoneId = value;
            }
        }

        public int RefAreaZoneId
        {
            get
            {
                return _RefAreaZoneId;
            }
            set
            {
                _RefAreaZoneId = value;
            }
        }

        public string RefDescriptionAccessProfile
        {
            get
            {
                return _RefDescriptionAccessProfile;
            }
            set
            {
                _RefDescriptionAccessProfile = value;
            }
        }
    }
}
