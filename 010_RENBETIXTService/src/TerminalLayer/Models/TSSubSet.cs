// One sub-task a device makes of a job: the command, its parameter string and its priority (a row of SubTasksNowToDo).
using global::TService;

namespace RENBETIX.TService.TerminalLayer.Models
{
    public class TSSubSet
    {
        public TSSubSet(TSAppReqCmds job, string subData, int priority)
        {
            Job = job;
            SubData = subData;
            Priority = priority;
        }

        public TSAppReqCmds Job { get; }
        public string SubData { get; }
        public int Priority { get; }
    }
}
