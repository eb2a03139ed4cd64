/*
 * Serializable condition tree for filtering. Each MemoryCondition names a field, its value type,
 * an operator, a value and a logic connective; the defaults are string type, Like and And. A
 * SubCondition nests a further list of conditions, joined to its parent by toParentLogic.
 */
namespace GARLAZA
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    [Serializable, DataContract]
    public class MemoryCondition
    {
        [DataMember]
        public MType Type = MType.Mstring;

        [DataMember]
        public string Field = "";

        [DataMember]
        public MOperator Operator = MOperator.Like;

        [DataMember]
        public object value = null;

        [DataMember]
        public MLogic Logic = MLogic.And;

        //子条件集
        [DataMember]
        public SubCondition subCondition = null;
    }

    //子条件集
    [Serializable, DataContract]
    public class SubCondition
    {
        //子条件集和父条件的逻辑运算符
        [DataMember]
        public MLogic toParentLogic = MLogic.And;

        [DataMember]
        public List<MemoryCondition> l_Condition = new List<MemoryCondition>();
    }
}
