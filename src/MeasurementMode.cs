/*
 * Lists the measurement modes, marked so that a data contract serializer stores each one by its
 * member name.
 */
using System.Runtime.Serialization;

namespace PC_MAIN {
    [DataContract]
    internal enum MeasurementMode {
        [EnumMember] Raw,
        [EnumMember] VoltageMv,
        [EnumMember] BridgeMvV,
        [EnumMember] LinearStrain,
        [EnumMember] QuarterBridge,
        [EnumMember] HalfBridgeBending,
        [EnumMember] FullBridgeBending
    }
}
