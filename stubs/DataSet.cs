// Stand-in for the BelveNex platform's dataset type (host side): named columns and rows of values.
using System;
using System.Collections.Generic;

namespace BelveNex.Plugins.Types
{
    public class DataSet
    {
        public string[] Columns { get; }
        public List<object[]> Rows { get; } = new List<object[]>();

        public DataSet(params string[] columns)
        {
            Columns = columns;
        }

        public object[] CreateRow(params object[] values)
        {
            if (values.Length != Columns.Length)
                throw new ArgumentException(string.Format("A row needs {0} values, not {1}.", Columns.Length, values.Length));
            return values;
        }
    }
}
