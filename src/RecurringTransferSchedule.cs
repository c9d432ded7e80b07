/*
 * Serializable description of a repeating transfer between two account numbers. It runs every
 * EveryValue EveryUnit, which defaults to once every seven days, and its run times are kept as
 * strings.
 */
using System;

namespace DradeNor
{
    [Serializable]
    public class RecurringTransferSchedule
    {
        public string ScheduleId = "";
        public string Label = "";
        public string FromAccountNumber = "";
        public string ToAccountNumber = "";
        public float Amount;
        public int EveryValue = 7;
        public RecurrenceUnit EveryUnit = RecurrenceUnit.Days;
        public string NextRunUtc = ""; // Timestamp of next execution
        public string CreatedUtc = "";
        public string LastRunUtc = "";
        public bool Enabled = true;
    }
}
