using DataHub.Service.BusinessLayer.Models;

namespace DataHub.Service.Settings
{
    /// <summary>
    /// One entry of the section "CleanUp": rows of Type older than KeepDays are deleted.
    /// </summary>
    public class CleanUpSettings
    {
        public string Type { get; set; }
        public int KeepDays { get; set; }

        /// <summary>
        /// Keeps the newest row per mandant and sender, whatever its age.
        /// </summary>
        public bool KeepLatest { get; set; }

        public DataDirectionEnum Direction { get; set; }
    }
}
