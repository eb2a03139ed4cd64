/*
 * Serializable paged result with record count, page count and an untyped result object.
 */
namespace GARLAZA
{
    using System;
    using System.Runtime.Serialization;

    [Serializable, DataContract]
    public class QueryResult
    {
        [DataMember]
        public int recordcount = 0;
        [DataMember]
        public int pagecount = 0;
        [DataMember]
        public object result = null;
    }
}
