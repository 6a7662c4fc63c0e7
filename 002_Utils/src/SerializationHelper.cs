/*
 * Writes primitive values and strings to a binary stream, choosing the writer call by their
 * TypeCode, and reads them back when given that code. Write does not store the code, so the reader
 * must learn each value's TypeCode some other way and call Read in the same order. GetFormType
 * also maps DateTime, Object and Empty, which Write and Read both reject with ArgumentException.
 */
using System;
using System.IO;

namespace Utils
{
    public static class SerializationHelper
    {
        /// <summary>
        /// Return type code of the value
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns></returns>
        public static TypeCode GetTypeCode(this Object value)
        {
            // A null value throws here because GetType is called on it. An enum gives its
            // underlying code, so an int-based enum gives Int32.
            return Type.GetTypeCode(value.GetType());
        }

        /// <summary>
        /// Return type code of the type
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns></returns>
        public static TypeCode GetTypeCode(this Type value)
        {
            // This is the same lookup for a Type, and a null Type gives TypeCode.Empty.
            return Type.GetTypeCode(value);
        }

        /// <summary>
        /// Converts type code to type
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static Type GetFormType(this TypeCode value)
        {
            // This is the inverse of GetTypeCode for the supported codes. Object maps to
            // typeof(object), so the concrete class is lost, and Empty maps to null.
            switch (value)
            {
                case TypeCode.Boolean:
                    return typeof(Boolean);
                case TypeCode.Byte:
                    return typeof(Byte);
                case TypeCode.Char:
                    return typeof(Char);
                case TypeCode.DateTime:
                    return typeof(DateTime);
                case TypeCode.Decimal:
                    return typeof(Decimal);
                case TypeCode.Double:
                    return typeof(double);
                case TypeCode.Empty:
                    return null;
                case TypeCode.Int16:
                    return typeof(Int16);
                case TypeCode.Int32:
                    return typeof(Int32);
                case TypeCode.Int64:
                    return typeof(Int64);
                case TypeCode.Object:
                    return typeof(Object);
                case TypeCode.SByte:
                    return typeof(SByte);
                case TypeCode.Single:
                    return typeof(Single);
                case TypeCode.String:
                    return typeof(String);
                case TypeCode.UInt16:
                    return typeof(UInt16);
                case TypeCode.UInt32:
                    return typeof(UInt32);
                case TypeCode.UInt64:
                    return typeof(UInt64);

                default:
                    // DBNull and any undefined numeric code end up here.
                    throw new ArgumentException("Invalid value" + value);
            }
        }

        /// <summary>
        /// Write by type code
        /// </summary>
        /// <param name="binaryWriter">The binaryWriter.</param>
        /// <param name="value">The value.</param>
        public static void Write(this BinaryWriter binaryWriter, object value)
        {
            // Each cast unboxes to the exact type the code names, which picks the matching
            // BinaryWriter overload. A boxed enum therefore goes out as its underlying integer,
            // and Read later returns that integer rather than the enum.
            switch (value.GetTypeCode())
            {
                case TypeCode.Boolean:
                    binaryWriter.Write((Boolean) value);
                    break;
                case TypeCode.Byte:
                    binaryWriter.Write((Byte) value);
                    break;
                case TypeCode.Char:
                    // The char is written in the writer's text encoding, so the reader must use
                    // the same encoding.
                    binaryWriter.Write((Char) value);
                    break;
                case TypeCode.Decimal:
                    // A decimal takes 16 bytes on the stream.
                    binaryWriter.Write((Decimal) value);
                    break;
                case TypeCode.Double:
                    binaryWriter.Write((Double) value);
                    break;
                case TypeCode.Int16:
                    binaryWriter.Write((Int16) value);
                    break;
                case TypeCode.Int32:
                    binaryWriter.Write((Int32) value);
                    break;
                case TypeCode.Int64:
                    binaryWriter.Write((Int64) value);
                    break;
                case TypeCode.SByte:
                    binaryWriter.Write((SByte) value);
                    break;
                case TypeCode.Single:
                    binaryWriter.Write((Single) value);
                    break;
                case TypeCode.String:
                    // The string is written with a length prefix, which ReadString expects. A null
                    // string never reaches this point because GetTypeCode already throws on null.
                    binaryWriter.Write((String) value);
                    break;
                case TypeCode.UInt16:
                    binaryWriter.Write((UInt16) value);
                    break;
                case TypeCode.UInt32:
                    binaryWriter.Write((UInt32) value);
                    break;
                case TypeCode.UInt64:
                    binaryWriter.Write((UInt64) value);
                    break;

                default:
                    // DateTime, DBNull and Object values land here.
                    throw new ArgumentException("Invalid value " + value.GetType());
            }
        }

        /// <summary>
        /// Reads by type code
        /// </summary>
        /// <param name="binaryReader">The binaryReader.</param>
        /// <param name="value">The type code.</param>
        public static object Read(this BinaryReader binaryReader, TypeCode value)
        {
            // The code must match what was written at this position. A wrong code either reads the
            // bytes as another type without any error or runs past the end of the stream.
            switch (value)
            {
                case TypeCode.Boolean:
                    return binaryReader.ReadBoolean();
                case TypeCode.Byte:
                    return binaryReader.ReadByte();
                case TypeCode.Char:
                    return binaryReader.ReadChar();
                case TypeCode.Decimal:
                    return binaryReader.ReadDecimal();
                case TypeCode.Double:
                    return binaryReader.ReadDouble();
                case TypeCode.Int16:
                    return binaryReader.ReadInt16();
                case TypeCode.Int32:
                    return binaryReader.ReadInt32();
                case TypeCode.Int64:
                    return binaryReader.ReadInt64();
                case TypeCode.SByte:
                    return binaryReader.ReadSByte();
                case TypeCode.Single:
                    return binaryReader.ReadSingle();
                case TypeCode.String:
                    return binaryReader.ReadString();
                case TypeCode.UInt16:
                    return binaryReader.ReadUInt16();
                case TypeCode.UInt32:
                    return binaryReader.ReadUInt32();
                case TypeCode.UInt64:
                    return binaryReader.ReadUInt64();

                default:
                    // As in Write, DateTime, DBNull, Empty and Object are rejected here.
                    throw new ArgumentException("Invalid value " + value);
            }
        }
    }
}
