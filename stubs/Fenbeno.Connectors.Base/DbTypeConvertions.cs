// Stand-in for the data-import host's SDK: ODBC type codes and the type conversions it offers.
using System;
using System.Data;

namespace Fenbeno.Connectors.Base
{
    /// <summary>
    /// The ODBC SQL type codes.
    /// </summary>
    public enum OdbcSqlType : short
    {
        Char = 1,
        Numeric = 2,
        Decimal = 3,
        Integer = 4,
        SmallInt = 5,
        Float = 6,
        Real = 7,
        Double = 8,
        DateTime = 9,
        VarChar = 12,
        TypeDate = 91,
        TypeTime = 92,
        TypeTimestamp = 93,
        LongVarChar = -1,
        Binary = -2,
        VarBinary = -3,
        LongVarBinary = -4,
        BigInt = -5,
        TinyInt = -6,
        Bit = -7,
        WChar = -8,
        WVarChar = -9,
        WLongVarChar = -10,
        Guid = -11
    }

    public static class DbTypeConvertions
    {
        public static SqlDbType ObdcToSqlDbType(OdbcSqlType type)
        {
            switch (type)
            {
                case OdbcSqlType.Char: return SqlDbType.Char;
                case OdbcSqlType.Numeric:
                case OdbcSqlType.Decimal: return SqlDbType.Decimal;
                case OdbcSqlType.Integer: return SqlDbType.Int;
                case OdbcSqlType.SmallInt: return SqlDbType.SmallInt;
                case OdbcSqlType.Float:
                case OdbcSqlType.Double: return SqlDbType.Float;
                case OdbcSqlType.Real: return SqlDbType.Real;
                case OdbcSqlType.TypeDate: return SqlDbType.Date;
                case OdbcSqlType.TypeTime: return SqlDbType.Time;
                case OdbcSqlType.DateTime:
                case OdbcSqlType.TypeTimestamp: return SqlDbType.DateTime;
                case OdbcSqlType.LongVarChar: return SqlDbType.Text;
                case OdbcSqlType.Binary: return SqlDbType.Binary;
                case OdbcSqlType.VarBinary:
                case OdbcSqlType.LongVarBinary: return SqlDbType.VarBinary;
                case OdbcSqlType.BigInt: return SqlDbType.BigInt;
                case OdbcSqlType.TinyInt: return SqlDbType.TinyInt;
                case OdbcSqlType.Bit: return SqlDbType.Bit;
                case OdbcSqlType.WChar: return SqlDbType.NChar;
                case OdbcSqlType.WVarChar: return SqlDbType.NVarChar;
                case OdbcSqlType.WLongVarChar: return SqlDbType.NText;
                case OdbcSqlType.Guid: return SqlDbType.UniqueIdentifier;
                default: return SqlDbType.VarChar;
            }
        }

        public static SqlDbType ToSqlDbType(Type type)
        {
            switch (Type.GetTypeCode(type))
            {
                case TypeCode.Boolean: return SqlDbType.Bit;
                case TypeCode.Byte: return SqlDbType.TinyInt;
                case TypeCode.Int16: return SqlDbType.SmallInt;
                case TypeCode.Int32: return SqlDbType.Int;
                case TypeCode.Int64: return SqlDbType.BigInt;
                case TypeCode.Single: return SqlDbType.Real;
                case TypeCode.Double: return SqlDbType.Float;
                case TypeCode.Decimal: return SqlDbType.Decimal;
                case TypeCode.DateTime: return SqlDbType.DateTime;
                case TypeCode.String: return SqlDbType.NVarChar;
            }

            if (type == typeof(Guid)) return SqlDbType.UniqueIdentifier;
            if (type == typeof(byte[])) return SqlDbType.VarBinary;
            if (type == typeof(TimeSpan)) return SqlDbType.Time;
            return SqlDbType.Variant;
        }

        public static Type ToClrType(SqlDbType type)
        {
            switch (type)
            {
                case SqlDbType.Bit: return typeof(bool);
                case SqlDbType.TinyInt: return typeof(byte);
                case SqlDbType.SmallInt: return typeof(short);
                case SqlDbType.Int: return typeof(int);
                case SqlDbType.BigInt: return typeof(long);
                case SqlDbType.Real: return typeof(float);
                case SqlDbType.Float: return typeof(double);
                case SqlDbType.Decimal:
                case SqlDbType.Money:
                case SqlDbType.SmallMoney: return typeof(decimal);
                case SqlDbType.Date:
                case SqlDbType.DateTime:
                case SqlDbType.DateTime2:
                case SqlDbType.SmallDateTime:
                case SqlDbType.Timestamp: return typeof(DateTime);
                case SqlDbType.Time: return typeof(TimeSpan);
                case SqlDbType.UniqueIdentifier: return typeof(Guid);
                case SqlDbType.Binary:
                case SqlDbType.VarBinary:
                case SqlDbType.Image: return typeof(byte[]);
                case SqlDbType.Variant: return typeof(object);
                default: return typeof(string);
            }
        }

        /// <summary>
        /// Types a connector can select; the others are read as null.
        /// </summary>
        public static bool IsSupported(SqlDbType type)
        {
            return type != SqlDbType.Variant && type != SqlDbType.Udt && type != SqlDbType.Structured;
        }

        /// <summary>
        /// Folds a type into its family: the integer types stay, other numbers become Decimal,
        /// text becomes Text and dates become Timestamp.
        /// </summary>
        public static SqlDbType Normalize(SqlDbType type)
        {
            switch (type)
            {
                case SqlDbType.Char:
                case SqlDbType.NChar:
                case SqlDbType.VarChar:
                case SqlDbType.NVarChar:
                case SqlDbType.NText:
                case SqlDbType.Text: return SqlDbType.Text;
                case SqlDbType.Real:
                case SqlDbType.Float:
                case SqlDbType.Money:
                case SqlDbType.SmallMoney:
                case SqlDbType.Decimal: return SqlDbType.Decimal;
                case SqlDbType.Date:
                case SqlDbType.DateTime:
                case SqlDbType.DateTime2:
                case SqlDbType.SmallDateTime:
                case SqlDbType.DateTimeOffset:
                case SqlDbType.Timestamp: return SqlDbType.Timestamp;
                default: return type;
            }
        }
    }
}
