// Stand-in for ExcelDataReader.DataSet (not served by any registry here): only AsDataSet(),
// which reads every sheet of an IExcelDataReader into a DataTable, row by row, with no header row
// (columns Column0, Column1, ...), as the app's importer expects.
using System.Data;

namespace ExcelDataReader
{
    public static class ExcelDataReaderExtensions
    {
        public static DataSet AsDataSet(this IExcelDataReader reader)
        {
            var result = new DataSet();
            do
            {
                var table = new DataTable(reader.Name);
                while (reader.Read())
                {
                    while (table.Columns.Count < reader.FieldCount)
                        table.Columns.Add("Column" + table.Columns.Count, typeof(object));
                    var values = new object[table.Columns.Count];
                    for (int i = 0; i < reader.FieldCount; i++)
                        values[i] = reader.GetValue(i);
                    table.Rows.Add(values);
                }
                result.Tables.Add(table);
            } while (reader.NextResult());
            return result;
        }
    }
}
