/*
 * Data contract classes for scale files. Only members marked DataMember are serialized, so a scale
 * row stores its terms, its colour as four ARGB bytes, an area value and the overflow flag.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace LiraResultsViewer
{
    // ---- Serializable DTOs for persistence (JSON) -----------------------

    [DataContract]
    public sealed class ScaleDto
    {
        [DataMember]
        public List<ScaleRowDto> Rows { get; set; }
    }

    [DataContract]
    public sealed class ScaleRowDto
    {
        [DataMember]
        public List<ScaleTermDto> Terms { get; set; }

        [DataMember]
        public byte A { get; set; }

        [DataMember]
        public byte R { get; set; }

        [DataMember]
        public byte G { get; set; }

        [DataMember]
        public byte B { get; set; }

        [DataMember]
        public double Area { get; set; }

        [DataMember]
        public bool IsOverflow { get; set; }
    }
}
