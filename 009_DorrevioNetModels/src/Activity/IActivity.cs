/*
 * Contract for an activity record, implemented by ActivityItem. Every member is a read-write
 * property, so implementers carry data only; CurrentState is free text rather than an enum.
 */
using System;

namespace Dorrevio.Net.Models.Activity
{
    public interface IActivity
    {
        int ID { get; set; }

        ActivityType Type { get; set; }

        int BackupId { get; set; }

        int ActivityParentId { get; set; }

        bool IsActivityParentDeleted { get; set; }

        string ActivityName { get; set; }

        MachineAgent SourceMachine { get; set; }

        MachineAgent DestinationMachine { get; set; }

        string CurrentState { get; set; }

        DateTime TimeOfActivity { get; set; }
    }
}
