using Microsoft.EntityFrameworkCore;

namespace DataHub.Database.DBContext
{
    /// <summary>
    /// Same tables as DataHubDBContext, for queries only: nothing read is tracked.
    /// </summary>
    public class ReadOnlyDBContext : DataHubDBContext
    {
        public ReadOnlyDBContext(DbContextOptions<ReadOnlyDBContext> options) : base(options)
        {
            ChangeTracker.QueryTrackingBehavior = QueryTrackingBehavior.NoTracking;
        }
    }
}
