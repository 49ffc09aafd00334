/*
 * Builds table-valued parameters of type [dbo].[StringList]: each list item becomes one row in a
 * single String column, which the queries join against. An empty list produces no matches.
 */
using Microsoft.Data.SqlClient;
using System.Data;

namespace Administration.Data.Utility;

public static class Sql
{
    private const string StringListType = "[dbo].[StringList]";

    public static SqlParameter StringListParameter(string name, List<string> list)
    {
        var table = new DataTable();
        table.Columns.Add("String", typeof(string));
        foreach (var value in list)
        {
            table.Rows.Add(value);
        }

        return new SqlParameter(name, SqlDbType.Structured) { TypeName = StringListType, Value = table };
    }
}
