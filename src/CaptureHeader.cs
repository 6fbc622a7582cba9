/*
 * Metadata written as a checksummed block at the start of every capture segment file: test
 * details, the node's profile, rosette settings and a fixed note on how sample times relate.
 */
using System;
using System.Runtime.Serialization;

namespace PC_MAIN
{
    [DataContract]
    sealed class CaptureHeader
    {
        [DataMember] public int Format = 1;
        [DataMember] public string TestName, Operator, Notes, NodeIP;
        [DataMember] public DateTime CreatedUtc;
        [DataMember] public NodeProfile Profile;
        [DataMember] public RosetteSettings Rosette;
        [DataMember] public string Timing = "Device sample index/rate; host UTC is receive time. No cross-node hardware synchronization.";
    }
}
