// Stand-in for SQL Server, used to run SqlServerManager on these machines: reads the parameters of
// an sp_executesql RPC as SqlClient sends them.
using System;
using System.IO;
using System.Text;

namespace SqlServerStandIn
{
    public class TdsReader
    {
        private readonly byte[] _data;
        private int _position;

        public TdsReader(byte[] data, int position)
        {
            _data = data;
            _position = position;
        }

        public bool AtEnd => _position >= _data.Length;

        public byte Byte()
        {
            return _data[_position++];
        }

        public ushort UShort()
        {
            var value = BitConverter.ToUInt16(_data, _position);
            _position += 2;
            return value;
        }

        public int Int()
        {
            var value = BitConverter.ToInt32(_data, _position);
            _position += 4;
            return value;
        }

        public byte[] Bytes(int count)
        {
            var value = new byte[count];
            Array.Copy(_data, _position, value, 0, count);
            _position += count;
            return value;
        }

        public string Unicode(int characters)
        {
            return Encoding.Unicode.GetString(Bytes(characters * 2));
        }

        /// <summary>
        /// Name, status, TYPE_INFO and value of one parameter; NULL comes back as DBNull.
        /// </summary>
        public object Parameter(out string name)
        {
            name = Unicode(Byte());
            // The status byte, which marks an output parameter, is read and ignored here, unlike
            // SQL Server, which honours it.
            Byte();
            var type = Byte();
            switch (type)
            {
                case 0x26: // INTN
                {
                    Byte();
                    var length = Byte();
                    if (length == 0) return DBNull.Value;
                    var value = Bytes(length);
                    if (length == 1) return value[0];
                    if (length == 2) return BitConverter.ToInt16(value, 0);
                    if (length == 4) return BitConverter.ToInt32(value, 0);
                    return BitConverter.ToInt64(value, 0);
                }
                case 0x68: // BITN
                {
                    Byte();
                    var length = Byte();
                    if (length == 0) return DBNull.Value;
                    return Byte() != 0;
                }
                case 0x6D: // FLTN
                {
                    Byte();
                    var length = Byte();
                    if (length == 0) return DBNull.Value;
                    var value = Bytes(length);
                    if (length == 4) return (double)BitConverter.ToSingle(value, 0);
                    return BitConverter.ToDouble(value, 0);
                }
                case 0x6F: // DATETIMN
                {
                    Byte();
                    var length = Byte();
                    if (length == 0) return DBNull.Value;
                    var days = Int();
                    var ticks = (uint)Int();
                    return new DateTime(1900, 1, 1).AddDays(days).AddTicks((long)Math.Round(ticks * (TimeSpan.TicksPerSecond / 300.0)));
                }
                case 0x6A: // DECIMALN
                case 0x6C: // NUMERICN
                {
                    Byte();
                    Byte();
                    var scale = Byte();
                    var length = Byte();
                    if (length == 0) return DBNull.Value;
                    var positive = Byte() == 1;
                    var magnitude = new byte[16];
                    Array.Copy(Bytes(length - 1), magnitude, length - 1);
                    return new decimal(BitConverter.ToInt32(magnitude, 0), BitConverter.ToInt32(magnitude, 4), BitConverter.ToInt32(magnitude, 8), !positive, scale);
                }
                case 0x24: // GUID
                {
                    Byte();
                    var length = Byte();
                    if (length == 0) return DBNull.Value;
                    return new Guid(Bytes(16));
                }
                case 0xE7: // NVARCHAR
                case 0xA7: // BIGVARCHAR
                {
                    var maxLength = UShort();
                    // The five collation bytes are skipped, and varchar text is decoded as code
                    // page 1252 whatever its collation, where SQL Server decodes by that
                    // collation.
                    Bytes(5);
                    var value = maxLength == 0xFFFF ? Plp() : VarBytes();
                    if (value == null) return DBNull.Value;
                    return type == 0xE7 ? Encoding.Unicode.GetString(value) : Encoding.GetEncoding(1252).GetString(value);
                }
                case 0xA5: // BIGVARBIN
                {
                    var maxLength = UShort();
                    var value = maxLength == 0xFFFF ? Plp() : VarBytes();
                    return value ?? (object)DBNull.Value;
                }
                case 0x63: // NTEXT, a statement of over 4000 characters
                {
                    Int();
                    Bytes(5);
                    var length = Int();
                    return length < 0 ? (object)DBNull.Value : Encoding.Unicode.GetString(Bytes(length));
                }
            }
            // Other TDS parameter types throw here, while SQL Server accepts them.
            throw new NotSupportedException("Nepodporovaný typ parametru 0x" + type.ToString("X2") + ".");
        }

        private byte[] VarBytes()
        {
            var length = UShort();
            return length == 0xFFFF ? null : Bytes(length);
        }

        /// <summary>
        /// A max-length value in chunks: total length, chunks with their lengths, a zero chunk.
        /// </summary>
        private byte[] Plp()
        {
            var total = BitConverter.ToUInt64(Bytes(8), 0);
            if (total == ulong.MaxValue) return null;
            var value = new MemoryStream();
            int chunk;
            while ((chunk = Int()) != 0)
                value.Write(Bytes(chunk), 0, chunk);
            return value.ToArray();
        }
    }
}
