/*
 * End-of-recording totals of written and lost samples, bytes, the error if any, and stop time,
 * saved as summary.json.
 */
using System;
using System.Runtime.Serialization;

namespace PC_MAIN
{
    [DataContract]
    sealed class CaptureSummary
    {
        [DataMember] public long Written, Lost, Bytes;
        [DataMember] public string Error;
        [DataMember] public DateTime StoppedUtc;
    }
}
