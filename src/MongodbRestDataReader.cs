using System;
using System.Data;
using System.Data.Common;
using System.Data.Odbc;

using Polly;
using Polly.Fallback;
using Polly.Retry;

using Fenbeno.Connectors.Base.Logging;
using Fenbeno.Connectors.RestConnector.Configuration;

namespace Fenbeno.Connectors.RestConnector
{
    public sealed partial class MongodbRestDataReader : IDataReader
    {
        private IDataReader innerDataReader;
        private readonly MongodbAdapter mongodbAdapter;
        private readonly string tableName;
        private IDbCommand command;
        private readonly DbConnection connection;
        private readonly string sqlText;
        private readonly int queryTimeout;
        private readonly Base.Query query;
        private int readCount;

        public MongodbRestDataReader(DbConnection connection, string sql, Base.Query query, MongodbAdapter mongodb)
        {
            this.mongodbAdapter = mongodb;
            // The collection name is the schema when one is set, otherwise the table; GetLastId
            // and the fetch calls all key on this value.
            tableName = string.IsNullOrWhiteSpace(query.Schema) ? query.Table : query.Schema;
            sqlText = sql;
            this.connection = connection;
            // The timeout is taken once from the current execution context at construction, so
            // later changes to the context do not affect this reader.
            this.queryTimeout = RestExecutionContext.Current.QueryTimeout;
            this.query = query;
            // The first command has no _id condition, so it reads everything already staged for
            // the table.
            CreateCommand(sql, null);
        }

        /// <summary>
        /// Returns the query unchanged when there is no last id; otherwise it keeps only rows whose
        /// _id sorts after it. Doubling single quotes keeps an id such as o'b inside the quoted
        /// literal as 'o''b'.
        /// </summary>
        private string AdjustSql(string sql, string lastId)
        {
            if (lastId == null)
            {
                return sql;
            }

            var escapedLastId = lastId.Replace("'", "''");

            // A custom SQL expression is wrapped as a subquery so the _id filter applies to its
            // result; appending a plain where clause could clash with a where the expression
            // already has.
            if (!string.IsNullOrWhiteSpace(query.SqlExpression))
            {
                return string.Format("select x.* from ( {0} ) x where x._id > '{1}'", sql, escapedLastId);
            }

            return string.Format("{0} where _id > '{1}'", sql, escapedLastId);
        }

        /// <summary>
        /// FetchData should be called to ensure that the mongodb contains the data.
        /// Of the last one is not fetched then we need to ensure that the last Id is not used for download files if that table is not fetched.
        /// </summary>
        private string GetLastId()
        {
            // The maximum id is lower-cased before it goes into the _id > '...' comparison.
            return mongodbAdapter.Mongodb.GetMaxId(tableName)?.ToLower();
        }

        public int Depth => innerDataReader.Depth;

        public bool IsClosed { get; private set; }

        public int RecordsAffected => innerDataReader.RecordsAffected;

        public void Dispose()
        {
            // Only the last inner reader and command are disposed here; earlier ones are replaced
            // inside CreateCommand.
            innerDataReader.Dispose();
            command?.Dispose();
            IsClosed = true;
        }

        public string GetName(int i)
        {
            return innerDataReader.GetName(i);
        }

        public string GetDataTypeName(int i)
        {
            return innerDataReader.GetDataTypeName(i);
        }

        public Type GetFieldType(int i)
        {
            return innerDataReader.GetFieldType(i);
        }

        public object GetValue(int i)
        {
            return innerDataReader.GetValue(i);
        }

        public int GetValues(object[] values)
        {
            return innerDataReader.GetValues(values);
        }

        public int GetOrdinal(string name)
        {
            return innerDataReader.GetOrdinal(name);
        }

        public bool GetBoolean(int i)
        {
            return innerDataReader.GetBoolean(i);
        }

        public byte GetByte(int i)
        {
            return innerDataReader.GetByte(i);
        }

        public long GetBytes(int i, long fieldOffset, byte[] buffer, int bufferoffset, int length)
        {
            return innerDataReader.GetBytes(i, fieldOffset, buffer, bufferoffset, length);
        }

        public char GetChar(int i)
        {
            return innerDataReader.GetChar(i);
        }

        public long GetChars(int i, long fieldoffset, char[] buffer, int bufferoffset, int length)
        {
            return innerDataReader.GetChars(i, fieldoffset, buffer, bufferoffset, length);
        }

        public Guid GetGuid(int i)
        {
            return innerDataReader.GetGuid(i);
        }

        public short GetInt16(int i)
        {
            return innerDataReader.GetInt16(i);
        }

        public int GetInt32(int i)
        {
            return innerDataReader.GetInt32(i);
        }

        public long GetInt64(int i)
        {
            return innerDataReader.GetInt64(i);
        }

        public float GetFloat(int i)
        {
            return innerDataReader.GetFloat(i);
        }

        public double GetDouble(int i)
        {
            return innerDataReader.GetDouble(i);
        }

        public string GetString(int i)
        {
            return innerDataReader.GetString(i);
        }

        public decimal GetDecimal(int i)
        {
            return innerDataReader.GetDecimal(i);
        }

        public DateTime GetDateTime(int i)
        {
            return innerDataReader.GetDateTime(i);
        }

        public IDataReader GetData(int i)
        {
            return innerDataReader.GetData(i);
        }

        public bool IsDBNull(int i)
        {
            return innerDataReader.IsDBNull(i);
        }

        public int FieldCount => innerDataReader.FieldCount;

        object IDataRecord.this[int i] => innerDataReader[i];

        object IDataRecord.this[string name] => innerDataReader[name];

        public void Close()
        {
            innerDataReader.Close();
        }

        public DataTable GetSchemaTable()
        {
            return innerDataReader.GetSchemaTable();
        }

        public bool NextResult()
        {
            return innerDataReader.NextResult();
        }

        /// <summary>
        /// First time we just create command to run
        /// Than try to read from mongo
        /// If no data moved then fetch another chunk of data into mongo
        /// </summary>
        public bool Read()
        {
            // Rows already staged are served first; only when the current reader runs dry is
            // another chunk pulled from the source.
            if (innerDataReader.Read())
            {
                readCount++;
                return true;
            }

            var res = FetchMoreData();
            if (res)
            {
                readCount++;
            }

            return res;
        }

        /// <summary>
        /// Fetch more rows from datasource and write them to mongodb
        /// Than create a new command to create SQL with condition by _id of the records left to read
        /// Try to read from new reader. If no rows
        /// fetch more rows from data source
        /// </summary>
        private bool FetchMoreData()
        {
            // A build context that already marks the table as fully fetched means no more data can
            // arrive, so reading ends.
            var buildContext = RestExecutionContext.Current.BuildContext;
            if (buildContext?.IsTableFetched == true)
            {
                return false;
            }

            bool cont;
            bool readRes;
            do
            {
                string lastId;
                // With a build context, rows from earlier chunks stay staged and the new reader
                // starts after the highest stored _id.
                if (buildContext != null)
                {
                    //Might not be real lastID, but mongodb MaxId only.
                    lastId = GetLastId();
                }
                else
                {
                    // Without a build context the collection is emptied before each chunk, so the
                    // new reader needs no _id condition; a related table staged with its leading
                    // table has a collection of its own.
                    mongodbAdapter.CleanTable(tableName);
                    if (RestExecutionContext.Current.IsRelatedTable(query.Table))
                    {
                        mongodbAdapter.CleanTable(query.Table);
                    }
                    lastId = null;
                }

                // Blocks on the asynchronous fetch; one chunk of FetchSize rows is requested
                // because rowCount is zero.
                var fetchRes = mongodbAdapter.FetchActionData(tableName, 0).Result;

                var createFailed = !CreateCommand(sqlText, lastId);

                readRes = innerDataReader.Read();
                // The loop repeats only while the source still returns true and either the command
                // could not be created or the new reader had no row, so an exhausted source ends
                // it even with nothing read.
                cont = fetchRes && (createFailed || !readRes);
            } while (cont);

            return readRes;
        }

    }
}
