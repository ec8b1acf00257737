// Stand-in for the host program's result tables (Quest.FastData).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using Quest.Toad.Db;

namespace Quest.FastData
{
    public class FastReadOptions { }

    public class FastColumn
    {
        public FastColumn(string columnName, Type dataType)
        {
            ColumnName = Caption = columnName;
            DataType = dataType;
        }

        public string ColumnName { get; private set; }
        public string Caption { get; set; }
        public Type DataType { get; private set; }
    }

    public class FastColumnCollection : List<FastColumn>
    {
        public int IndexOf(string columnName) { return FindIndex(c => c.ColumnName == columnName); }
        public bool Contains(string columnName) { return IndexOf(columnName) >= 0; }
    }

    public class FastRow
    {
        private readonly FastTable table;
        private readonly object[] values;

        internal FastRow(FastTable table, object[] values) { this.table = table; this.values = values; }

        public object this[int index] { get { return values[index]; } set { values[index] = value; } }

        public object this[string columnName]
        {
            get { return values[table.Columns.IndexOf(columnName)]; }
            set { values[table.Columns.IndexOf(columnName)] = value; }
        }
    }

    public class FastTable : IEnumerable<FastRow>
    {
        private readonly List<FastRow> rows = new List<FastRow>();

        public FastTable(params string[] textColumns)
        {
            Columns = new FastColumnCollection();
            foreach (string column in textColumns)
                Columns.Add(new FastColumn(column, typeof(string)));
        }

        public FastColumnCollection Columns { get; private set; }
        public void AddRow(params object[] values) { rows.Add(new FastRow(this, values)); }
        public IEnumerator<FastRow> GetEnumerator() { return rows.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }

        public DataTable GetDataTable(Connection connection)
        {
            DataTable table = new DataTable();
            foreach (FastColumn column in Columns)
                table.Columns.Add(column.ColumnName, column.DataType).Caption = column.Caption;
            for (int i = 0; i < rows.Count; i++)
            {
                object[] values = new object[Columns.Count];
                for (int c = 0; c < values.Length; c++)
                    values[c] = rows[i][c] ?? DBNull.Value;
                table.Rows.Add(values);
            }
            return table;
        }
    }

    public static class SystemDatatypeConversion
    {
        /// <summary>Columns are read with framework types already.</summary>
        public static FastColumn ConvertColumn(FastColumn column) { return column; }
    }
}
