// Stand-in for SQL Server, used to run SqlServerManager on these machines: writes the tokens of
// its replies, with column types as SQL Server would send them.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace SqlServerStandIn
{
    public class TdsWriter
    {
        public const byte TokenDone = 0xFD;
        public const byte TokenDoneProc = 0xFE;
        public const byte TokenDoneInProc = 0xFF;

        // SQL_Latin1_General_CP1_CI_AS
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        private readonly MemoryStream _stream = new MemoryStream();

        private enum Kind { TinyInt, SmallInt, Int, BigInt, Bit, Real, Float, Decimal, DateTime, NVarChar, VarBinary }

        private class Column
        {
            public Kind Kind;
            public byte Precision = 18;
            public byte Scale;
        }

        public byte[] ToArray()
        {
            return _stream.ToArray();
        }

        private void Bytes(params byte[] value)
        {
            _stream.Write(value, 0, value.Length);
        }

        private void UShort(int value)
        {
            Bytes(BitConverter.GetBytes((ushort)value));
        }

        private void BVarchar(string value)
        {
            Bytes((byte)value.Length);
            Bytes(Encoding.Unicode.GetBytes(value));
        }

        public void Done(byte token, ushort status, ushort command, long count)
        {
            Bytes(token);
            UShort(status);
            UShort(command);
            Bytes(BitConverter.GetBytes(count));
        }

        public void EnvChange(byte type, string newValue, string oldValue)
        {
            Bytes(0xE3);
            UShort(3 + 2 * (newValue.Length + oldValue.Length));
            Bytes(type);
            BVarchar(newValue);
            BVarchar(oldValue);
        }

        public void CollationChange()
        {
            Bytes(0xE3);
            UShort(8);
            Bytes(7, 5);
            Bytes(Collation);
            Bytes(0);
        }

        public void LoginAck()
        {
            // The acknowledgment always reports this one program name and fixed version bytes,
            // where SQL Server reports its own.
            const string program = "Microsoft SQL Server";
            Bytes(0xAD);
            UShort(10 + 2 * program.Length);
            Bytes(1, 0x74, 0x00, 0x00, 0x04);
            BVarchar(program);
            Bytes(11, 0, 0x0B, 0xB8);
        }

        public void Error(string message)
        {
            Bytes(0xAA);
            UShort(4 + 1 + 1 + 2 + 2 * message.Length + 1 + 1 + 4);
            Bytes(BitConverter.GetBytes(50000));
            Bytes(1, 16);
            UShort(message.Length);
            Bytes(Encoding.Unicode.GetBytes(message));
            Bytes(0, 0);
            Bytes(BitConverter.GetBytes(1));
        }

        /// <summary>
        /// COLMETADATA and one ROW per row.
        /// </summary>
        public void ResultSet(StatementResult result)
        {
            var columns = result.Names.Select((name, i) => ColumnFor(result.DeclaredTypes[i], result.Rows.Select(r => r[i]))).ToList();

            Bytes(0x81);
            UShort(columns.Count);
            for (var i = 0; i < columns.Count; i++)
            {
                Bytes(0, 0, 0, 0);
                // Every column is flagged nullable, while SQL Server sets this flag from each
                // column's definition.
                UShort(0x0001);
                TypeInfo(columns[i]);
                var name = result.Names[i];
                BVarchar(name.Length > 128 ? name.Substring(0, 128) : name);
            }

            foreach (var row in result.Rows)
            {
                Bytes(0xD1);
                for (var i = 0; i < columns.Count; i++)
                    Value(columns[i], row[i]);
            }
        }

        private void TypeInfo(Column column)
        {
            switch (column.Kind)
            {
                case Kind.TinyInt: Bytes(0x26, 1); break;
                case Kind.SmallInt: Bytes(0x26, 2); break;
                case Kind.Int: Bytes(0x26, 4); break;
                case Kind.BigInt: Bytes(0x26, 8); break;
                case Kind.Bit: Bytes(0x68, 1); break;
                case Kind.Real: Bytes(0x6D, 4); break;
                case Kind.Float: Bytes(0x6D, 8); break;
                // Decimals always take the 17-byte length whatever their precision. SQL Server
                // sends 5, 9, 13 or 17 bytes depending on precision.
                case Kind.Decimal: Bytes(0x6A, 17, column.Precision, column.Scale); break;
                case Kind.DateTime: Bytes(0x6F, 8); break;
                case Kind.NVarChar: Bytes(0xE7, 0xFF, 0xFF); Bytes(Collation); break;
                case Kind.VarBinary: Bytes(0xA5, 0xFF, 0xFF); break;
            }
        }

        private void Value(Column column, object value)
        {
            if (value == null || value is DBNull)
            {
                if (column.Kind == Kind.NVarChar || column.Kind == Kind.VarBinary)
                    Bytes(BitConverter.GetBytes(ulong.MaxValue));
                else
                    Bytes(0);
                return;
            }

            var culture = CultureInfo.InvariantCulture;
            switch (column.Kind)
            {
                case Kind.TinyInt: Bytes(1, Convert.ToByte(value)); break;
                case Kind.SmallInt: Bytes(2); Bytes(BitConverter.GetBytes(Convert.ToInt16(value))); break;
                case Kind.Int: Bytes(4); Bytes(BitConverter.GetBytes(Convert.ToInt32(value))); break;
                case Kind.BigInt: Bytes(8); Bytes(BitConverter.GetBytes(Convert.ToInt64(value))); break;
                case Kind.Bit: Bytes(1, (byte)(Convert.ToBoolean(value) ? 1 : 0)); break;
                case Kind.Real: Bytes(4); Bytes(BitConverter.GetBytes(Convert.ToSingle(value, culture))); break;
                case Kind.Float: Bytes(8); Bytes(BitConverter.GetBytes(Convert.ToDouble(value, culture))); break;
                case Kind.Decimal:
                {
                    var number = Math.Round(Convert.ToDecimal(value, culture), column.Scale);
                    var bits = decimal.GetBits(decimal.Truncate(number * (decimal)Math.Pow(10, column.Scale)));
                    Bytes(17, (byte)(number >= 0 ? 1 : 0));
                    Bytes(BitConverter.GetBytes(bits[0]));
                    Bytes(BitConverter.GetBytes(bits[1]));
                    Bytes(BitConverter.GetBytes(bits[2]));
                    Bytes(0, 0, 0, 0);
                    break;
                }
                case Kind.DateTime:
                {
                    var date = value is DateTime ? (DateTime)value : DateTime.Parse(Convert.ToString(value, culture), culture);
                    var ticks = Math.Min((uint)Math.Round(date.TimeOfDay.TotalMilliseconds * 0.3), 300u * 86400 - 1);
                    Bytes(8);
                    Bytes(BitConverter.GetBytes((date.Date - new DateTime(1900, 1, 1)).Days));
                    Bytes(BitConverter.GetBytes(ticks));
                    break;
                }
                case Kind.NVarChar:
                    Plp(Encoding.Unicode.GetBytes(Convert.ToString(value, culture)));
                    break;
                case Kind.VarBinary:
                    Plp(value as byte[] ?? Encoding.UTF8.GetBytes(Convert.ToString(value, culture)));
                    break;
            }
        }

        private void Plp(byte[] value)
        {
            Bytes(BitConverter.GetBytes((ulong)value.Length));
            if (value.Length > 0)
            {
                Bytes(BitConverter.GetBytes(value.Length));
                Bytes(value);
            }
            Bytes(0, 0, 0, 0);
        }

        /// <summary>
        /// From the column's declared type; an expression without one by its values, an integer as
        /// int when it fits.
        /// </summary>
        private static Column ColumnFor(string declaredType, IEnumerable<object> values)
        {
            var type = (declaredType ?? "").Trim().ToLowerInvariant();
            var column = new Column { Kind = Kind.NVarChar };
            // Any declared type starting with date is sent as datetime, and any type not matched
            // below as nvarchar(max). SQL Server sends date, datetime2, varchar, char and the rest
            // in their own types.
            if (type.StartsWith("bigint")) column.Kind = Kind.BigInt;
            else if (type.StartsWith("smallint")) column.Kind = Kind.SmallInt;
            else if (type.StartsWith("tinyint")) column.Kind = Kind.TinyInt;
            else if (type.StartsWith("int")) column.Kind = Kind.Int;
            else if (type.StartsWith("bit") || type.StartsWith("bool")) column.Kind = Kind.Bit;
            else if (type.StartsWith("float") || type.StartsWith("double")) column.Kind = Kind.Float;
            else if (type.StartsWith("real")) column.Kind = Kind.Real;
            else if (type.StartsWith("date")) column.Kind = Kind.DateTime;
            else if (type.StartsWith("varbinary") || type.StartsWith("blob")) column.Kind = Kind.VarBinary;
            else if (type.StartsWith("decimal") || type.StartsWith("numeric"))
            {
                column.Kind = Kind.Decimal;
                var size = Regex.Match(type, @"\(\s*(\d+)\s*(?:,\s*(\d+))?\s*\)");
                if (size.Success)
                {
                    column.Precision = byte.Parse(size.Groups[1].Value);
                    column.Scale = size.Groups[2].Success ? byte.Parse(size.Groups[2].Value) : (byte)0;
                }
            }
            else if (type == "")
            {
                var kinds = values.Where(v => v != null && !(v is DBNull)).Select(v => v is long && (long)v >= int.MinValue && (long)v <= int.MaxValue ? Kind.Int
                    : v is long ? Kind.BigInt : v is int ? Kind.Int : v is double ? Kind.Float : v is bool ? Kind.Bit
                    : v is DateTime ? Kind.DateTime : v is byte[] ? Kind.VarBinary : Kind.NVarChar).Distinct().ToList();
                if (kinds.Count == 1) column.Kind = kinds[0];
                else if (kinds.Count > 1 && !kinds.Except(new[] { Kind.Int, Kind.BigInt, Kind.Float }).Any())
                    column.Kind = kinds.Contains(Kind.Float) ? Kind.Float : Kind.BigInt;
            }
            return column;
        }
    }
}
