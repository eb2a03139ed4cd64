/*
 * Turns a list of MemoryCondition entries into one Expression<Func<T, bool>> predicate for
 * filtering records in memory. Each entry gives a field, a value type, an operator and a value.
 * The matching comparison becomes a lambda that is folded into a running predicate, which starts
 * as PredicateExtensions.True<T>(). An entry's subCondition list is built by a recursive call and
 * joined through its toParentLogic. One makeexp<T> reads public properties by reflection and
 * spells out every type and operator inline; the other reads fields through a caller's delegate
 * and hands the comparisons to StringTest and ValueTest, which offer the same operators per type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Linq.Expressions;
using GARLAZA;

public static partial class ORMCommon
{
    /// <summary>
    /// Walks l_mc once in order, and each entry adds its own comparison first and then its
    /// subCondition, so entries and nested groups interleave in list order. Example: [A with Logic
    /// Or, B with Logic Or, C with Logic And] yields ((True And A) Or B) And C, because every join
    /// wraps everything built so far.
    /// </summary>
    public static Expression<Func<T, bool>> makeexp<T>(this IList<MemoryCondition> l_mc)
    {
            // start and predicate begin as the same object, so the later predicate == start checks
            // are reference comparisons that tell whether predicate has been replaced by a join
            // yet.
            Expression<Func<T, bool>> start = PredicateExtensions.True<T>(), predicate = start;
            // A null list returns the starting True<T>() predicate unchanged.
            if (l_mc == null) return predicate;
            foreach (var mm in l_mc)
            {
                // Looks up a public instance property by exact, case-sensitive name. An unknown
                // field name skips the condition silently; its subCondition still applies.
                PropertyInfo info = string.IsNullOrEmpty(mm.Field) ? null : typeof(T).GetProperty(mm.Field);
                if (info != null)
                {
                    // item stays null for an operator that the type's switch does not list, such
                    // as Like on Mint, and the entry then adds nothing to predicate.
                    Expression<Func<T, bool>> item = null;
                    switch (mm.Type)
                    {
                        #region MString
                        case MType.Mstring:
                            string value = mm.value as string;
                            // The value is split on commas once, outside the lambdas, and the
                            // pieces serve In, NotIn, LikeIn, NotLikeIn and Between; pieces are
                            // not trimmed, so "a, b" yields "a" and " b".
                            string[] strs = value.Split(new char[] { ',' });
                            switch (mm.Operator)
                            {
                                case MOperator.Like:
                                    // Like is a substring test through string.IndexOf(string),
                                    // which compares by the current culture; field "abc" with
                                    // value "b" gives 1 and passes. Each positive string operator
                                    // here rejects a null or empty field first, and each negative
                                    // one lets it through.
                                    item = o => !string.IsNullOrEmpty((string)info.GetValue(o, null)) && ((string)info.GetValue(o, null)).IndexOf(value) >= 0;
                                    break;
                                case MOperator.NotLike:
                                    item = o => string.IsNullOrEmpty((string)info.GetValue(o, null)) || ((string)info.GetValue(o, null)).IndexOf(value) < 0;
                                    break;
                                case MOperator.Equal:
                                    item = o => !string.IsNullOrEmpty((string)info.GetValue(o, null)) && ((string)info.GetValue(o, null)).Equals(value);
                                    break;
                                case MOperator.NotEqual:
                                    // The ternary passes null and empty fields before Equals could
                                    // be called on a null string.
                                    item = o => string.IsNullOrEmpty((string)info.GetValue(o, null)) ? true : ((string)info.GetValue(o, null)).Equals(value) == false;
                                    break;
                                case MOperator.LargeThan:
                                    // Ordering operators use string.CompareTo, which is
                                    // culture-sensitive, so the order can differ from the ordinal
                                    // order of the characters.
                                    item = o => !string.IsNullOrEmpty((string)info.GetValue(o, null)) && ((string)info.GetValue(o, null)).CompareTo(value) > 0;
                                    break;
                                case MOperator.LargeEqualThan:
                                    item = o => !string.IsNullOrEmpty((string)info.GetValue(o, null)) && ((string)info.GetValue(o, null)).CompareTo(value) >= 0;
                                    break;
                                case MOperator.LessThan:
                                    item = o => !string.IsNullOrEmpty((string)info.GetValue(o, null)) && ((string)info.GetValue(o, null)).CompareTo(value) < 0;
                                    break;
                                case MOperator.LessEqualThan:
                                    item = o => !string.IsNullOrEmpty((string)info.GetValue(o, null)) && ((string)info.GetValue(o, null)).CompareTo(value) <= 0;
                                    break;
                                case MOperator.In:
                                    // In needs an exact, case-sensitive match with one piece:
                                    // field "b" passes for value "a,b", while field "ab" fails.
                                    item = o => !string.IsNullOrEmpty((string)info.GetValue(o, null)) && strs.Contains((string)info.GetValue(o, null));
                                    break;
                                case MOperator.NotIn:
                                    item = o => string.IsNullOrEmpty((string)info.GetValue(o, null)) || strs.Contains((string)info.GetValue(o, null)) == false;
                                    break;
                                case MOperator.LikeIn:
                                    // LikeIn looks for any piece wrapped in square brackets inside
                                    // the field, so fields are expected to hold bracketed tokens:
                                    // field "[x][y]" with value "y,z" finds "[y]" and passes,
                                    // while field "xy" never matches.
                                    item = o => !string.IsNullOrEmpty((string)info.GetValue(o, null)) && strs.Count(o1 => (((string)info.GetValue(o, null)).IndexOf("[" + o1 + "]")) >= 0) > 0;
                                    break;
                                case MOperator.NotLikeIn:
                                    // NotLikeIn passes only when no bracketed piece occurs in the
                                    // field.
                                    item = o => string.IsNullOrEmpty((string)info.GetValue(o, null)) || strs.Count(o1 => (((string)info.GetValue(o, null)).IndexOf("[" + o1 + "]")) >= 0) == 0;
                                    break;
                                case MOperator.Between:
                                    // String Between includes both bounds and reads strs[0] and
                                    // strs[1], so the value needs at least two comma-separated
                                    // pieces; any further pieces are ignored.
                                    item = o => !string.IsNullOrEmpty((string)info.GetValue(o, null)) && ((string)info.GetValue(o, null)).CompareTo(strs[0]) >= 0 && ((string)info.GetValue(o, null)).CompareTo(strs[1]) <= 0;
                                    break;
                            }
                            break;
                        #endregion

                        #region MInt
                        case MType.Mint:
                            // Each case converts mm.value on its own because In, NotIn and Between
                            // cast it to a string instead of a number.
                            Int32 i32;
                            switch (mm.Operator)
                            {
                                case MOperator.Equal:
                                    // Convert.ToInt32 takes any numeric value, such as the long
                                    // that a condition read from JSON holds.
                                    i32 = Convert.ToInt32(mm.value);
                                    // The boxed property value is unboxed to int?, which works for
                                    // int and int? properties but not for a boxed value of another
                                    // type. A null field stays null, and lifted comparison makes
                                    // null == i32 false and null != i32 true, so a null field
                                    // fails Equal and passes NotEqual.
                                    item = o => (int?)info.GetValue(o, null) == i32;
                                    break;
                                case MOperator.NotEqual:
                                    i32 = Convert.ToInt32(mm.value);
                                    item = o => (int?)info.GetValue(o, null) != i32;
                                    break;
                                case MOperator.LargeThan:
                                    i32 = Convert.ToInt32(mm.value);
                                    // On a null field every ordering operator is false, because
                                    // lifted >, >=, < and <= return false when either side is
                                    // null.
                                    item = o => (int?)info.GetValue(o, null) > i32;
                                    break;
                                case MOperator.LargeEqualThan:
                                    i32 = Convert.ToInt32(mm.value);
                                    item = o => (int?)info.GetValue(o, null) >= i32;
                                    break;
                                case MOperator.LessThan:
                                    i32 = Convert.ToInt32(mm.value);
                                    item = o => (int?)info.GetValue(o, null) < i32;
                                    break;
                                case MOperator.LessEqualThan:
                                    i32 = Convert.ToInt32(mm.value);
                                    item = o => (int?)info.GetValue(o, null) <= i32;
                                    break;
                                case MOperator.In:
                                    string strValue = (string)mm.value;
                                    // The list operators need mm.value to be a string, which
                                    // InArray receives together with int.Parse as the parser.
                                    int?[] intarr = InArray<int?>(strValue, o => int.Parse(o));
                                    item = o => intarr.Contains((int?)info.GetValue(o, null));
                                    break;
                                case MOperator.NotIn:
                                    string strValue1 = (string)mm.value;
                                    int?[] notinarr = InArray<int?>(strValue1, o => int.Parse(o));
                                    item = o => notinarr.Contains((int?)info.GetValue(o, null)) == false;
                                    break;
                                case MOperator.Between:
                                    string strValue2 = (string)mm.value;
                                    int?[] intarr2 = InArray<int?>(strValue2, o => int.Parse(o));
                                    // Between includes the lower bound and excludes the upper one,
                                    // unlike the string Between: with bounds 1 and 5, a field of 1
                                    // passes and a field of 5 fails.
                                    item = o => (int?)info.GetValue(o, null) >= intarr2[0] && (int?)info.GetValue(o, null) < intarr2[1];
                                    break;
                            }
                            break;
                        #endregion

                        #region MDate
                        case MType.Mdatetime:
                            DateTime date;
                            switch (mm.Operator)
                            {
                                case MOperator.Equal:
                                    date = Convert.ToDateTime(mm.value);
                                    // Equal keeps a null field as null, which never equals
                                    // date.Date, and otherwise compares only calendar days, so a
                                    // time of day on either side is ignored.
                                    item = o => ((DateTime?)info.GetValue(o, null) != null ? ((DateTime)((DateTime?)info.GetValue(o, null)).Value).Date : ((DateTime?)info.GetValue(o, null))) == date.Date;
                                    break;
                                case MOperator.NotEqual:
                                    date = Convert.ToDateTime(mm.value);
                                    // NotEqual passes null fields, since null != date.Date is true
                                    // under lifted comparison.
                                    item = o => ((DateTime?)info.GetValue(o, null) != null ? ((DateTime)((DateTime?)info.GetValue(o, null)).Value).Date : ((DateTime?)info.GetValue(o, null))) != date.Date;
                                    break;
                                case MOperator.LargeThan:
                                    date = Convert.ToDateTime(mm.value);
                                    // Ordering compares full timestamps, not days: a field at
                                    // 15:30 fails LessEqualThan against a value at midnight of the
                                    // same day, though Equal would pass it.
                                    item = o => (DateTime?)info.GetValue(o, null) > date;
                                    break;
                                case MOperator.LargeEqualThan:
                                    date = Convert.ToDateTime(mm.value);
                                    item = o => (DateTime?)info.GetValue(o, null) >= date;
                                    break;
                                case MOperator.LessThan:
                                    date = Convert.ToDateTime(mm.value);
                                    item = o => (DateTime?)info.GetValue(o, null) < date;
                                    break;
                                case MOperator.LessEqualThan:
                                    date = Convert.ToDateTime(mm.value);
                                    item = o => (DateTime?)info.GetValue(o, null) <= date;
                                    break;
                                case MOperator.In:
                                    string strValue = (string)mm.value;
                                    DateTime[] datearr = InArray<DateTime>(strValue, o => DateTime.Parse(o));
                                    // In compares the field's day with each parsed entry as
                                    // parsed, so only entries at midnight can equal a .Date value;
                                    // a null field fails.
                                    item = o => (DateTime?)info.GetValue(o, null) != null ? datearr.Contains(((DateTime?)info.GetValue(o, null)).Value.Date) : false;
                                    break;
                                case MOperator.NotIn:
                                    string strValue2 = (string)mm.value;
                                    DateTime[] datearr2 = InArray<DateTime>(strValue2, o => DateTime.Parse(o));
                                    // NotIn passes null fields and otherwise passes when the
                                    // field's day is absent from the list.
                                    item = o => (DateTime?)info.GetValue(o, null) != null ? datearr2.Contains(((DateTime?)info.GetValue(o, null)).Value.Date) == false : true;
                                    break;
                                case MOperator.Between:
                                    string strValue3 = (string)mm.value;
                                    DateTime[] datearr3 = InArray<DateTime>(strValue3, o => DateTime.Parse(o));
                                    // Date Between compares full timestamps, includes datearr3[0]
                                    // and excludes datearr3[1], so one whole day D is covered by
                                    // the bounds D and the next day at midnight.
                                    item = o => ((DateTime?)info.GetValue(o, null)) >= datearr3[0] && ((DateTime?)info.GetValue(o, null)) < datearr3[1];
                                    break;
                            }
                            break;
                        #endregion

                        #region MDouble
                        case MType.Mdouble:
                            double doubledata;
                            switch (mm.Operator)
                            {
                                case MOperator.Equal:
                                    doubledata = Convert.ToDouble(mm.value);
                                    // The property must be double or double? for this unboxing.
                                    // Equal and NotEqual compare exactly, so a field holding 0.1 +
                                    // 0.2 does not equal a value of 0.3.
                                    item = o => (double?)info.GetValue(o, null) == doubledata;
                                    break;
                                case MOperator.NotEqual:
                                    doubledata = Convert.ToDouble(mm.value);
                                    item = o => (double?)info.GetValue(o, null) != doubledata;
                                    break;
                                case MOperator.LargeThan:
                                    doubledata = Convert.ToDouble(mm.value);
                                    item = o => (double?)info.GetValue(o, null) > doubledata;
                                    break;
                                case MOperator.LargeEqualThan:
                                    doubledata = Convert.ToDouble(mm.value);
                                    item = o => (double?)info.GetValue(o, null) >= doubledata;
                                    break;
                                case MOperator.LessThan:
                                    doubledata = Convert.ToDouble(mm.value);
                                    item = o => (double?)info.GetValue(o, null) < doubledata;
                                    break;
                                case MOperator.LessEqualThan:
                                    doubledata = Convert.ToDouble(mm.value);
                                    item = o => (double?)info.GetValue(o, null) <= doubledata;
                                    break;
                                case MOperator.In:
                                    string strValue = (string)mm.value;
                                    double?[] doublearr = InArray<double?>(strValue, o => double.Parse(o));
                                    item = o => doublearr.Contains((double?)info.GetValue(o, null));
                                    break;
                                case MOperator.NotIn:
                                    string strValue1 = (string)mm.value;
                                    double?[] notinarr = InArray<double?>(strValue1, o => double.Parse(o));
                                    item = o => notinarr.Contains((double?)info.GetValue(o, null)) == false;
                                    break;
                                case MOperator.Between:
                                    string strValue2 = (string)mm.value;
                                    double?[] doublearr1 = InArray<double?>(strValue2, o => double.Parse(o));
                                    // Double Between is half-open like the int version: bounds 1.5
                                    // and 2.5 accept 1.5 and 2.4 but not 2.5.
                                    item = o => (double?)info.GetValue(o, null) >= doublearr1[0] && (double?)info.GetValue(o, null) < doublearr1[1];
                                    break;
                            }
                            break;
                        #endregion

                        #region MDecimal
                        case MType.Mdecimal:
                            decimal decimaldata;
                            switch (mm.Operator)
                            {
                                case MOperator.Equal:
                                    decimaldata = Convert.ToDecimal(mm.value);
                                    // Convert.ToDecimal accepts numeric values and strings for
                                    // mm.value, while the property itself must be decimal or
                                    // decimal? to unbox.
                                    item = o => (decimal?)info.GetValue(o, null) == decimaldata;
                                    break;
                                case MOperator.NotEqual:
                                    decimaldata = Convert.ToDecimal(mm.value);
                                    item = o => (decimal?)info.GetValue(o, null) != decimaldata;
                                    break;
                                case MOperator.LargeThan:
                                    decimaldata = Convert.ToDecimal(mm.value);
                                    item = o => (decimal?)info.GetValue(o, null) > decimaldata;
                                    break;
                                case MOperator.LargeEqualThan:
                                    decimaldata = Convert.ToDecimal(mm.value);
                                    item = o => (decimal?)info.GetValue(o, null) >= decimaldata;
                                    break;
                                case MOperator.LessThan:
                                    decimaldata = Convert.ToDecimal(mm.value);
                                    item = o =>  (decimal?)info.GetValue(o, null) < decimaldata;
                                    break;
                                case MOperator.LessEqualThan:
                                    decimaldata = Convert.ToDecimal(mm.value);
                                    item = o => (decimal?)info.GetValue(o, null) <= decimaldata;
                                    break;
                                case MOperator.In:
                                    string strValue = (string)mm.value;
                                    decimal?[] decimalarr = InArray<decimal?>(strValue, o => decimal.Parse(o));
                                    item = o => decimalarr.Contains((decimal?)info.GetValue(o, null));
                                    break;
                                case MOperator.NotIn:
                                    string strValue1 = (string)mm.value;
                                    decimal?[] notinarr = InArray<decimal?>(strValue1, o => decimal.Parse(o));
                                    item = o => notinarr.Contains((decimal?)info.GetValue(o, null)) == false;
                                    break;
                                case MOperator.Between:
                                    string strValue2 = (string)mm.value;
                                    decimal?[] decimalarr1 = InArray<decimal?>(strValue2, o => decimal.Parse(o));
                                    // Decimal Between includes decimalarr1[0] and excludes
                                    // decimalarr1[1], matching the other numeric types.
                                    item = o => (decimal?)info.GetValue(o, null) >= decimalarr1[0] && (decimal?)info.GetValue(o, null) < decimalarr1[1];
                                    break;
                            }
                            break;
                        #endregion
                    }
                    if (item != null)
                    {
                        // The first condition starts the predicate whatever its Logic; after it, any
                        // Logic other than And is treated as Or. The condition is applied to
                        // everything accumulated so far, not only to the previous entry.
                        if (mm.Logic == MLogic.And || predicate == start) predicate = predicate.And(item);
                        else predicate = predicate.Or(item);
                    }
                }
                if (mm.subCondition != null)
                {
                    // Without this check an empty list would come back as its True<T>() start, and
                    // joining that with Or would let every record pass.
                    if (mm.subCondition.l_Condition.Count > 0)
                    {
                        // The group is built by a recursive call, so its own joins stay inside it
                        // before it meets the outer predicate. A toParentLogic that is neither And
                        // nor Or adds nothing.
                        if (mm.subCondition.toParentLogic == MLogic.And)
                        {
                            predicate = predicate.And(makeexp<T>(mm.subCondition.l_Condition));
                        }
                        // Example: a first entry A whose subCondition holds [B, C with Logic And]
                        // and whose toParentLogic is Or gives (True And A) Or (True And B And C).
                        if (mm.subCondition.toParentLogic == MLogic.Or)
                        {
                            // When nothing has been joined yet, Or against the True start would
                            // match everything, so the group is joined with And and acts as the
                            // first term.
                            predicate = predicate == start ? predicate.And(makeexp<T>(mm.subCondition.l_Condition)) : predicate.Or(makeexp<T>(mm.subCondition.l_Condition));
                        }
                    }
                }
            }
            // Each evaluation of the result calls GetValue again, several times per record for
            // most string operators.
            return predicate;
    }

    /// <summary>
    /// makeexp<T>'s rules over records whose fields are read by name (a DataRow's column, a
    /// dictionary's key): DBNull and a missing field read as null, and a value of another type
    /// than the condition's is read through Convert.
    /// </summary>
    internal static Expression<Func<T, bool>> makeexp<T>(this IList<MemoryCondition> l_mc, Func<T, string, object> read)
    {
        // As in the reflection overload, predicate == start stays true until the first join
        // replaces predicate.
        Expression<Func<T, bool>> start = PredicateExtensions.True<T>(), predicate = start;
        if (l_mc == null) return predicate;
        foreach (var mm in l_mc)
        {
            // An empty Field skips only this entry's own test; its subCondition still runs below.
            if (!string.IsNullOrEmpty(mm.Field))
            {
                string field = mm.Field;
                // get maps DBNull to null before any conversion, because the Convert methods used
                // below throw on DBNull but let null count as a missing value.
                Func<T, object> get = o => { object v = read(o, field); return v is DBNull ? null : v; };
                Func<T, bool> test = null;
                switch (mm.Type)
                {
                    case MType.Mstring:
                        // Any non-null value is turned into text with Convert.ToString, so a
                        // numeric column can still be matched with string operators.
                        test = StringTest<T>(mm, o => { object v = get(o); return v == null ? null : Convert.ToString(v); });
                        break;
                    case MType.Mint:
                        // Each call passes the converter used for both field and condition value,
                        // a parser for list items, and a key applied before Equal, NotEqual, In
                        // and NotIn; every key is the identity except the date one.
                        test = ValueTest<T, int>(mm, get, Convert.ToInt32, Fint_null, v => v);
                        break;
                    case MType.Mdatetime:
                        // The date key keeps null as null and otherwise takes .Date, so Equal
                        // compares days as the reflection overload does.
                        test = ValueTest<T, DateTime>(mm, get, Convert.ToDateTime, s => Fdatetime(s), v => v.HasValue ? v.Value.Date : v);
                        break;
                    case MType.Mdouble:
                        test = ValueTest<T, double>(mm, get, Convert.ToDouble, Fdouble_null<T>, v => v);
                        break;
                    case MType.Mdecimal:
                        test = ValueTest<T, decimal>(mm, get, Convert.ToDecimal, Fdecimal_null, v => v);
                        break;
                }
                if (test != null)
                {
                    // The expression's body is only a call to the captured test delegate, so the
                    // tree does not contain the comparison itself.
                    Expression<Func<T, bool>> item = o => test(o);
                    // The first test starts the predicate, and later ones join with And only when
                    // their Logic is And, as in the reflection overload.
                    if (mm.Logic == MLogic.And || predicate == start) predicate = predicate.And(item);
                    else predicate = predicate.Or(item);
                }
            }
            // Nested groups recurse with the same read delegate, and an empty list is skipped so
            // its True<T>() start is never joined with Or.
            if (mm.subCondition != null && mm.subCondition.l_Condition.Count > 0)
            {
                if (mm.subCondition.toParentLogic == MLogic.And)
                    predicate = predicate.And(makeexp<T>(mm.subCondition.l_Condition, read));
                if (mm.subCondition.toParentLogic == MLogic.Or)
                    predicate = predicate == start ? predicate.And(makeexp<T>(mm.subCondition.l_Condition, read)) : predicate.Or(makeexp<T>(mm.subCondition.l_Condition, read));
            }
        }
        return predicate;
    }

    /// <summary>
    /// makeexp<T>'s string operators: null and empty fields fail the positive ones and pass the negative ones.
    /// </summary>
    private static Func<T, bool> StringTest<T>(MemoryCondition mm, Func<T, string> get)
    {
        // mm.value is read as a string and split once per condition, outside the returned closure,
        // so each record only runs the chosen test.
        string value = mm.value as string;
        string[] strs = value.Split(new char[] { ',' });
        Func<string, bool> test = null;
        // passEmpty is the answer given for a null or empty field, and only the four negative
        // operators set it to true.
        bool passEmpty = false;
        switch (mm.Operator)
        {
            case MOperator.Like: test = s => s.IndexOf(value) >= 0; break;
            case MOperator.NotLike: test = s => s.IndexOf(value) < 0; passEmpty = true; break;
            case MOperator.Equal: test = s => s.Equals(value); break;
            case MOperator.NotEqual: test = s => !s.Equals(value); passEmpty = true; break;
            case MOperator.LargeThan: test = s => s.CompareTo(value) > 0; break;
            case MOperator.LargeEqualThan: test = s => s.CompareTo(value) >= 0; break;
            case MOperator.LessThan: test = s => s.CompareTo(value) < 0; break;
            case MOperator.LessEqualThan: test = s => s.CompareTo(value) <= 0; break;
            case MOperator.In: test = s => strs.Contains(s); break;
            case MOperator.NotIn: test = s => !strs.Contains(s); passEmpty = true; break;
            // Any stops at the first bracketed piece found: field "[x]" with value "x,y" passes
            // LikeIn.
            case MOperator.LikeIn: test = s => strs.Any(o1 => s.IndexOf("[" + o1 + "]") >= 0); break;
            case MOperator.NotLikeIn: test = s => !strs.Any(o1 => s.IndexOf("[" + o1 + "]") >= 0); passEmpty = true; break;
            // Between includes both ends here, as in the reflection overload, and needs at least
            // two comma-separated pieces.
            case MOperator.Between: test = s => s.CompareTo(strs[0]) >= 0 && s.CompareTo(strs[1]) <= 0; break;
        }
        // An operator not handled above yields null, and the caller then leaves the entry's own
        // test out.
        if (test == null) return null;
        // The field is read once per record, and the empty check runs before test, so no test ever
        // receives a null string.
        return o => { string s = get(o); return string.IsNullOrEmpty(s) ? passEmpty : test(s); };
    }

    /// <summary>
    /// makeexp<T>'s numeric and date operators over nullable values: the field and the condition's
    /// value are read through one converter, Between is half-open, and Equal, NotEqual, In and
    /// NotIn compare key(field) (the calendar day for dates).
    /// </summary>
    private static Func<T, bool> ValueTest<T, V>(MemoryCondition mm, Func<T, object> read, Func<object, V> one, Func<string, V?> parse, Func<V?, V?> key)
        where V : struct, IComparable<V>
    {
        // The field goes through the same converter as the condition's value, so a long column
        // read for an int condition becomes int through Convert.ToInt32; a null field stays null
        // and skips conversion.
        Func<T, V?> get = o => { object v = read(o); return v == null ? (V?)null : one(v); };
        // cmp returns null when either side is missing, and a lifted comparison of null with 0 is
        // false, so null fields fail every ordering operator and Between. Example: cmp(null, 5) >
        // 0 is null > 0, which is false.
        Func<V?, V?, int?> cmp = (a, b) => a.HasValue && b.HasValue ? a.Value.CompareTo(b.Value) : (int?)null;
        V? x;
        V?[] arr;
        switch (mm.Operator)
        {
            // Equal and NotEqual apply key on both sides, and Nullable Equals treats a missing
            // value as unequal to a present one, so a null field fails Equal and passes NotEqual.
            case MOperator.Equal: x = key(one(mm.value)); return o => key(get(o)).Equals(x);
            case MOperator.NotEqual: x = key(one(mm.value)); return o => !key(get(o)).Equals(x);
            // Ordering uses the raw values without key, so dates compare with their time of day.
            case MOperator.LargeThan: x = one(mm.value); return o => cmp(get(o), x) > 0;
            case MOperator.LargeEqualThan: x = one(mm.value); return o => cmp(get(o), x) >= 0;
            case MOperator.LessThan: x = one(mm.value); return o => cmp(get(o), x) < 0;
            case MOperator.LessEqualThan: x = one(mm.value); return o => cmp(get(o), x) <= 0;
            // In rejects a null field outright and otherwise looks up the field's key among the
            // parsed items; NotIn mirrors it by passing null fields.
            case MOperator.In: arr = InArray((string)mm.value, parse); return o => get(o).HasValue && arr.Contains(key(get(o)));
            case MOperator.NotIn: arr = InArray((string)mm.value, parse); return o => !get(o).HasValue || !arr.Contains(key(get(o)));
            // Between needs arr[0] <= field < arr[1] and reads only the first two items: bounds 10
            // and 20 accept 10 and 19 but reject 20.
            case MOperator.Between: arr = InArray((string)mm.value, parse); return o => cmp(get(o), arr[0]) >= 0 && cmp(get(o), arr[1]) < 0;
            // Operators with no numeric meaning, such as Like, return null so the caller adds no
            // test.
            default: return null;
        }
    }
}
