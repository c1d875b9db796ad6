/*
 * Serializable step-and-diameter pair used when a scale is written to or read from JSON.
 */
using System.Runtime.Serialization;

namespace LiraResultsViewer
{
    [DataContract]
    public sealed class ScaleTermDto
    {
        [DataMember]
        public int S { get; set; }

        [DataMember]
        public int D { get; set; }
    }
}
