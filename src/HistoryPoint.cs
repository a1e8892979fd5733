/*
 * Holds one timestamp with a nullable value. The constructor stores the time in UTC: it relabels
 * an unspecified kind as UTC without shifting it and converts a local time.
 */
using System;

namespace ModbusTool
{
    public sealed class HistoryPoint
    {
        public DateTime TimestampUtc { get; private set; }
        public Double? Value { get; private set; }

        public HistoryPoint(DateTime timestampUtc, Double? value)
        {
            TimestampUtc = timestampUtc.Kind == DateTimeKind.Unspecified
                ? DateTime.SpecifyKind(timestampUtc, DateTimeKind.Utc)
                : timestampUtc.ToUniversalTime();
            Value = value;
        }
    }
}
