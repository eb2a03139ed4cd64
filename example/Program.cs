/*
 * Creates example_item if it is missing and empties it, writes two rows and updates one through
 * DBHelper, then prints the table as JSON. It then runs a paged query for QTY above 4 and prints
 * the count and the rows. Binding first makes every later DBHelper call share one DataAccess. The
 * process exits with code 1 when the query reports an error.
 */
using System;
using System.Collections.Generic;
using System.Data;
using GARLAZA;
using GARLAZA.Transform;

/// <summary>
/// A desktop caller of the library: rows through DBHelper, then a paged condition query.
/// </summary>
static class Program
{
    static void Main()
    {
        DBHelper.BindGlobalDataAccess();
        DBHelper.dataaccess.RunQuery("create table if not exists example_item(ID int primary key, NAME varchar(20), QTY int)");
        DBHelper.dataaccess.RunQuery("delete from example_item");

        DBHelper.InsertRow(new DBRow { tableName = "example_item", Cols = new Dictionary<string, object> { { "ID", 1 }, { "NAME", "apple" }, { "QTY", 3 } } });
        DBHelper.InsertRow(new DBRow { tableName = "example_item", Cols = new Dictionary<string, object> { { "ID", 2 }, { "NAME", "pear" }, { "QTY", 5 } } });
        // Keys starting with "@@" name the columns that pick the row; the other keys are the
        // values set, so row 2's QTY goes from 5 to 8.
        DBHelper.UpdateRowByID(new DBRow { tableName = "example_item", Cols = new Dictionary<string, object> { { "QTY", 8 }, { "@@ID", 2 } } });
        Console.WriteLine(DBHelper.GetList("select * from example_item order by ID").ObjectToJsonString());

        var conditions = new List<MemoryCondition> { new MemoryCondition { Field = "QTY", Type = MType.Mint, Operator = MOperator.LargeThan, value = 4 } };
        // No row cap, 10 rows per page, page 1: QTY 3 fails and QTY 8 passes, so only row 2 comes
        // back and recordcount is 1.
        MemoryResult mr = ORMCommon.query("example_item", conditions, null, 10, 1, true);
        // A failed query returns its message in ErrorMsg instead of throwing, so the check is
        // needed.
        Console.WriteLine("recordcount: " + mr.recordcount + (mr.ErrorMsg == null ? "" : " error: " + mr.ErrorMsg));
        foreach (DataRow row in mr.result.Rows)
            Console.WriteLine(row["ID"] + " " + row["NAME"] + " " + row["QTY"]);
        if (mr.ErrorMsg != null) Environment.Exit(1);
    }
}
