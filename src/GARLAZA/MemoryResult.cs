/*
 * Serializable paged result: a record count, a page count, a DataTable of rows and an error
 * message text.
 */
namespace GARLAZA
{
    using System;
    using System.Data;
    using System.Runtime.Serialization;

    [Serializable, DataContract]
    public class MemoryResult
    {
        [DataMember]
        public int recordcount = 0;
        [DataMember]
        public int pagecount = 0;
        [DataMember]
        public DataTable result = null;
        [DataMember]
        public string ErrorMsg;
    }
}
