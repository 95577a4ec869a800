namespace DataHub.Database.Entities
{
    /// <summary>
    /// One row per event or message; Direction tells which (DataDirectionEnum as int).
    /// </summary>
    public class TabDataStore
    {
        public Guid Id { get; set; }

        /// <summary>
        /// UTC time the hub stored the row; strictly increasing per call.
        /// </summary>
        public DateTime Sended { get; set; }

        public string Identitytoken { get; set; }

        public string Mandanttoken { get; set; }

        public int Direction { get; set; }

        public string Type { get; set; }

        public string Data { get; set; }

        public string Tag { get; set; }

        /// <summary>
        /// Time stamp the sender gave the data, if any.
        /// </summary>
        public DateTime? DataTimeStamp { get; set; }
    }
}
