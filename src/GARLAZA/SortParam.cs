/*
 * Serializable sort instruction: field name, value type and direction, defaulting to string type
 * and ASC.
 */
namespace GARLAZA
{
    using System;
    using System.Runtime.Serialization;

    [Serializable, DataContract]
    public class SortParam
    {
        [DataMember]
        public MType Type = MType.Mstring;

        [DataMember]
        public string Field = "";

        [DataMember]
        public Direction SortDirection = Direction.ASC;
    }
}
