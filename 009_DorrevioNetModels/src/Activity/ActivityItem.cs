/*
 * Plain record implementing IActivity for one restore, backup or cleanup activity. It holds ids,
 * the parent link and its deletion flag, source and destination machines, state text and time, and
 * has no logic.
 */
using System;
namespace Dorrevio.Net.Models.Activity
{
    public class ActivityItem : IActivity
    {
        public int ID { get; set; }

        public ActivityType Type { get; set; }

        public int BackupId { get; set; }

        public int ActivityParentId { get; set; }

        public bool IsActivityParentDeleted { get; set; }

        public string ActivityName { get; set; }

        public MachineAgent SourceMachine { get; set; }

        public MachineAgent DestinationMachine { get; set; }

        public string CurrentState { get; set; }

        public DateTime TimeOfActivity { get; set; }
    }
}
