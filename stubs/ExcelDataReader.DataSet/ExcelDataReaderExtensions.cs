// Stand-in for the ExcelDataReader.DataSet package, which no registry here serves:
// only the members that Administration.Data calls, filling one DataTable per sheet from the reader.
using System;
using System.Data;

namespace ExcelDataReader
{
    public static class ExcelDataReaderExtensions
    {
        public static DataSet AsDataSet(this IExcelDataReader reader, ExcelDataSetConfiguration configuration)
        {
            var dataSet = new DataSet();
            do
            {
                var tableConfiguration = configuration.ConfigureDataTable?.Invoke(reader) ?? new ExcelDataTableConfiguration();
                var table = new DataTable(reader.Name);
                var isHeaderRow = true;

                while (reader.Read())
                {
                    if (isHeaderRow)
                    {
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            var columnName = tableConfiguration.UseHeaderRow ? reader.GetValue(i)?.ToString() : null;
                            table.Columns.Add(string.IsNullOrEmpty(columnName) ? $"Column{i}" : columnName, typeof(object));
                        }

                        isHeaderRow = false;
                        if (tableConfiguration.UseHeaderRow)
                        {
                            continue;
                        }
                    }

                    var row = table.NewRow();
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        row[i] = reader.GetValue(i) ?? DBNull.Value;
                    }
                    table.Rows.Add(row);
                }

                dataSet.Tables.Add(table);
            }
            while (reader.NextResult());

            return dataSet;
        }
    }
}
