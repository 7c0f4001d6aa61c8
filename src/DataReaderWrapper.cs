/*
 * Wraps a data reader so that callers see a fixed set of columns, in their configured order, while
 * row values still come from the inner reader. The constructor builds an empty DataTable from the
 * given column schemas, and every name, type and ordinal lookup answers from that table. Value
 * getters pass each ordinal through getColumnIndex to find the inner reader's ordinal. A column
 * with no counterpart in the inner reader maps to -1 and yields a default value or null. Read,
 * Close, NextResult and the status properties are forwarded unchanged.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using Fenbeno.Connectors.Base;
using MongoDB.Bson;

namespace Fenbeno.Connectors.RestConnector
{
    public class DataReaderWrapper : IDataReader
    {
        private readonly IDataReader innerDataReader;
        private readonly DataTable dataTable;
        /// <summary>
        /// The identity mapping is used when only the first constructor runs, so wrapper ordinal i
        /// reads inner ordinal i.
        /// </summary>
        private readonly Func<int, int> getColumnIndex = i => i;

        public DataReaderWrapper(string table, IDataReader dataReader, IList<ColumnSchema> columns)
        {
            innerDataReader = dataReader;
            // FieldCount is the number of configured columns, not the inner reader's count, so
            // GetValues and callers loop over the wrapper's columns.
            FieldCount = columns.Count;

            dataTable = new DataTable(table);
            // set columns as defined in ssdl (with adjusted names)
            foreach (var column in columns.OrderBy(s => s.ColumnOrder))
            {
                // Columns are added sorted by ColumnOrder, so the table's ordinals follow
                // ColumnOrder, and GetName, GetFieldType and GetOrdinal use that order.
                dataTable.Columns.Add(column.ColumnName, SqlDbTypeToClrType(column.DbType));
            }
        }

        public DataReaderWrapper(string table, IDataReader dataReader, IList<ColumnSchema> columns, IList<ColumnSchema> realColumns) : this(table, dataReader, columns)
        {
            // The mapper is indexed by each column's ColumnOrder, so every ColumnOrder must lie
            // between 0 and columns.Count - 1. For example, columns A(0), B(1), C(2) with real
            // columns B(0) and A(3) give [3, 0, -1].
            int[] columnsMapper = new int[columns.Count];
            foreach (var col in columns)
            {
                // The name match is an exact, case-sensitive comparison. SingleOrDefault throws if
                // two real columns share a name, and a name with no match maps to -1.
                var realColumn = realColumns.SingleOrDefault(c => c.ColumnName.Equals(col.ColumnName));
                columnsMapper[col.ColumnOrder] = realColumn?.ColumnOrder ?? -1;
            }

            // The chained constructor has already built the table, and this replaces its identity
            // mapping.
            getColumnIndex = i => columnsMapper[i];
        }

        /// <summary>
        /// Bit is mapped to bool here, and every other type is resolved by
        /// DbTypeConvertions.ToClrType.
        /// </summary>
        private static Type SqlDbTypeToClrType(SqlDbType type)
        {
            if (type == SqlDbType.Bit)
            {
                return typeof(bool);
            }

            return DbTypeConvertions.ToClrType(type);
        }

        public void Dispose()
        {
            dataTable?.Dispose();
            innerDataReader.Dispose();
        }

        public string GetName(int i)
        {
            // Names come from the wrapper's table, so they can differ from the inner reader's
            // names for the same data.
            return dataTable.Columns[i].ColumnName;
        }

        public string GetDataTypeName(int i)
        {
            return dataTable.Columns[i].DataType.Name;
        }

        public Type GetFieldType(int i)
        {
            return dataTable.Columns[i].DataType;
        }

        public object GetValue(int i)
        {
            // An unmapped column returns null here, not DBNull.Value.
            var ind = getColumnIndex(i);
            if (ind == -1)
            {
                return null;
            }

            return innerDataReader.GetValue(ind);
        }

        public int GetValues(object[] values)
        {
            // The whole inner row is read into a buffer sized to the inner reader's FieldCount,
            // then mapped values are copied into the caller's array. Slots of unmapped columns are
            // left as they were. The array must hold at least FieldCount items, and the return
            // value is always FieldCount.
            object[] data = new object[innerDataReader.FieldCount];
            innerDataReader.GetValues(data);

            for (int i = 0; i < FieldCount; i++)
            {
                int ind = getColumnIndex(i);
                if (ind != -1)
                {
                    values[i] = data[ind];
                }
            }
            return FieldCount;
        }

        public int GetOrdinal(string name)
        {
            return dataTable.Columns[name].Ordinal;
        }

        public bool GetBoolean(int i)
        {
            // This and the getters below return a fixed default for an unmapped column: false,
            // zero, MinValue, Guid.Empty or an empty string.
            var ind = getColumnIndex(i);
            if (ind == -1)
            {
                return false;
            }

            return innerDataReader.GetBoolean(ind);
        }

        public byte GetByte(int i)
        {
            var ind = getColumnIndex(i);
            if(ind == -1)
            {
                return byte.MinValue;
            }

            return innerDataReader.GetByte(ind);
        }

        public long GetBytes(int i, long fieldOffset, byte[] buffer, int bufferoffset, int length)
        {
            var ind = getColumnIndex(i);
            if (ind == -1)
            {
                return 0;
            }

            return innerDataReader.GetBytes(ind, fieldOffset, buffer, bufferoffset, length);
        }

        public char GetChar(int i)
        {
            var ind = getColumnIndex(i);
            if (ind == -1)
            {
                return char.MinValue;
            }

            return innerDataReader.GetChar(ind);
        }

        public long GetChars(int i, long fieldoffset, char[] buffer, int bufferoffset, int length)
        {
            var ind = getColumnIndex(i);
            if (ind == -1)
            {
                return 0;
            }

            return innerDataReader.GetChars(ind, fieldoffset, buffer, bufferoffset, length);
        }

        public Guid GetGuid(int i)
        {
            var ind = getColumnIndex(i);
            if (ind == -1)
            {
                return Guid.Empty;
            }

            return innerDataReader.GetGuid(ind);
        }

        public short GetInt16(int i)
        {
            var ind = getColumnIndex(i);
            if (ind == -1)
            {
                return 0;
            }

            return innerDataReader.GetInt16(ind);
        }

        public int GetInt32(int i)
        {
            var ind = getColumnIndex(i);
            if (ind == -1)
            {
                return 0;
            }

            return innerDataReader.GetInt32(ind);
        }

        public long GetInt64(int i)
        {
            var ind = getColumnIndex(i);
            if (ind == -1)
            {
                return 0;
            }

            return innerDataReader.GetInt64(ind);
        }

        public float GetFloat(int i)
        {
            var ind = getColumnIndex(i);
            if (ind == -1)
            {
                return 0;
            }

            return innerDataReader.GetFloat(ind);
        }

        public double GetDouble(int i)
        {
            var ind = getColumnIndex(i);
            if (ind == -1)
            {
                return 0;
            }

            return innerDataReader.GetDouble(ind);
        }

        public string GetString(int i)
        {
            var ind = getColumnIndex(i);
            if (ind == -1)
            {
                return string.Empty;
            }

            // A non-string inner value is converted with ToString, so 42 becomes "42". A null
            // value gives null.
            if (innerDataReader.GetFieldType(ind) == typeof(string))
            {
                return innerDataReader.GetString(ind);
            }

            return innerDataReader.GetValue(ind)?.ToString();
        }

        public decimal GetDecimal(int i)
        {
            var ind = getColumnIndex(i);
            if (ind == -1)
            {
                return decimal.Zero;
            }

            return innerDataReader.GetDecimal(ind);
        }

        public DateTime GetDateTime(int i)
        {
            var ind = getColumnIndex(i);
            if (ind == -1)
            {
                return DateTime.MinValue;
            }

            // The check uses the wrapper column's type at i but the inner value at ind. Only a
            // string in exactly the "yyyy-MM-ddTHH:mm:ss" form is parsed, as local time. Any other
            // string, or any non-string value, is left to the inner GetDateTime.
            if (dataTable.Columns[i].DataType == typeof(DateTime))
            {
                if (innerDataReader[ind] is string str)
                {
                    if(DateTime.TryParseExact(str, "yyyy-MM-ddTHH:mm:ss", null, DateTimeStyles.AssumeLocal, out DateTime res ))
                    {
                        return res;
                    }
                }
            }
            return innerDataReader.GetDateTime(ind);
        }

        public IDataReader GetData(int i)
        {
            var ind = getColumnIndex(i);
            if (ind == -1)
            {
                return null;
            }

            return innerDataReader.GetData(ind);
        }

        public bool IsDBNull(int i)
        {
            var ind = getColumnIndex(i);
            if (ind == -1)
            {
                // Unmapped columns report as null, so callers checking IsDBNull first never reach
                // the default-returning getters for them.
                return true;
            }

            return innerDataReader.IsDBNull(ind);
        }

        public int FieldCount { get; }

        object IDataRecord.this[int i]
        {
            get
            {
                int ind = getColumnIndex(i);
                if (ind == -1)
                {
                    return null;
                }

                return innerDataReader?[ind];
            }
        }

        object IDataRecord.this[string name]
        {
            get
            {
                // The name is resolved to the wrapper's ordinal first and then mapped, so names
                // follow the configured schema.
                int ind = getColumnIndex(dataTable.Columns[name].Ordinal);
                if (ind == -1)
                {
                    return null;
                }

                return innerDataReader?[ind];
            }
        }

        public void Close()
        {
            innerDataReader.Close();
        }

        public DataTable GetSchemaTable()
        {
            // This returns the table built in the constructor, whose columns, not rows, describe
            // the fields. It is the same instance that Dispose disposes.
            return dataTable;
        }

        public bool NextResult()
        {
            return innerDataReader.NextResult();
        }

        public bool Read()
        {
            // Row position belongs entirely to the inner reader, and the wrapper keeps no per-row
            // state.
            return innerDataReader.Read();
        }

        public int Depth => innerDataReader.Depth;

        public bool IsClosed => innerDataReader.IsClosed;

        public int RecordsAffected => innerDataReader.RecordsAffected;
    }
}
