/*
 * Pairs a TypeCode tag with a primitive payload so a value of one of thirteen built-in scalar
 * types can be carried around untyped and later turned back into its own type. tprimitive holds
 * only the tag and payload. oprimitive adds an object reference so it can also hold strings and
 * arbitrary objects. PrimitiveExtensions writes and reads these pairs with BinaryWriter and
 * BinaryReader, picking the payload width from the tag. Code that writes a tprimitive with
 * TryWrite must read it back with TryRead in the same order, because the stream holds no other
 * framing.
 */
using System;
using System.IO;
using UnityEngine;

namespace Syvebex.Common
{
    /// <summary>
    /// Immutable tagged value: type says which view of prim is meaningful, and both fields are
    /// fixed at construction.
    /// </summary>
    [System.Serializable]
    public struct tprimitive
    {
        /// <summary>
        /// Tag chosen by the typed constructor. ToString, Get, equality and binary writing all read
        /// it.
        /// </summary>
        public readonly TypeCode type;
        public readonly primitive prim;

        #region methods
        #region constructors
        
        /// <summary>
        /// Each typed constructor fixes the tag to match its argument and hands the value to the
        /// general constructor through the implicit conversion into primitive.
        /// </summary>
        public tprimitive(bool    val) : this(TypeCode.Boolean, val) { }
        public tprimitive(char      val) : this(TypeCode.Char   ,   val) { }
        public tprimitive(byte    val) : this(TypeCode.Byte   , val) { }
        public tprimitive(ushort  val) : this(TypeCode.UInt16 , val) { }
        public tprimitive(uint    val) : this(TypeCode.UInt32 , val) { }
        public tprimitive(ulong   val) : this(TypeCode.UInt64 , val) { }
        public tprimitive(sbyte   val) : this(TypeCode.SByte  , val) { }
        public tprimitive(short   val) : this(TypeCode.Int16  , val) { }
        public tprimitive(int     val) : this(TypeCode.Int32  , val) { }
        public tprimitive(long    val) : this(TypeCode.Int64  , val) { }
        public tprimitive(float   val) : this(TypeCode.Single , val) { }
        public tprimitive(double  val) : this(TypeCode.Double , val) { }
        public tprimitive(DateTime val) : this(TypeCode.DateTime  , val) { }
        /// <summary>
        /// General constructor: the caller supplies the tag, and nothing here checks that it
        /// matches how prim was filled.
        /// </summary>
        public tprimitive(TypeCode type, primitive prim)
        {
            using (DebugX.ThrowAsserts(true))
            {

            }
            this.type = type;
            this.prim = prim;
        }

        #endregion
        #region operators

        /// <summary>
        /// These conversions let a plain scalar be passed wherever a tprimitive is expected, with
        /// the tag set by the overload the compiler picks.
        /// </summary>
        public static implicit operator tprimitive(bool val) => new tprimitive(val);
        public static implicit operator tprimitive(char val) => new tprimitive(val);
        public static implicit operator tprimitive(byte val) => new tprimitive(val);
        public static implicit operator tprimitive(ushort val) => new tprimitive(val);
        public static implicit operator tprimitive(uint val) => new tprimitive(val);
        public static implicit operator tprimitive(ulong val) => new tprimitive(val);
        public static implicit operator tprimitive(sbyte val) => new tprimitive(val);
        public static implicit operator tprimitive(short val) => new tprimitive(val);
        public static implicit operator tprimitive(int val) => new tprimitive(val);
        public static implicit operator tprimitive(long val) => new tprimitive(val);
        public static implicit operator tprimitive(float val) => new tprimitive(val);
        public static implicit operator tprimitive(double val) => new tprimitive(val);
        public static implicit operator tprimitive(DateTime val) => new tprimitive(val);


        /// <summary>
        /// These conversions read the field view for the target type without consulting type, so
        /// convert to the type the tag names.
        /// </summary>
        public static implicit operator bool    (tprimitive tprim) => tprim.prim.@bool;
        public static implicit operator char    (tprimitive tprim) => tprim.prim.@char;
        public static implicit operator byte    (tprimitive tprim) => tprim.prim.@byte;
        public static implicit operator ushort  (tprimitive tprim) => tprim.prim.@ushort;
        public static implicit operator uint    (tprimitive tprim) => tprim.prim.@uint;
        public static implicit operator ulong   (tprimitive tprim) => tprim.prim.@ulong;
        public static implicit operator sbyte   (tprimitive tprim) => tprim.prim.@sbyte;
        public static implicit operator short   (tprimitive tprim) => tprim.prim.@short;
        public static implicit operator int     (tprimitive tprim) => tprim.prim.@int;
        public static implicit operator long    (tprimitive tprim) => tprim.prim.@long;
        public static implicit operator float   (tprimitive tprim) => tprim.prim.@float;
        public static implicit operator double  (tprimitive tprim) => tprim.prim.@double;
        public static implicit operator DateTime(tprimitive tprim) => DateTime.FromBinary(tprim.prim.@long);

        #endregion
        #region overrides

        /// <summary>
        /// Both delegate to primitive, passing the tag so it knows which view to format or box.
        /// </summary>
        public override string ToString() => prim.ToString(type);
        public object Get() => prim.Get(type);

        #endregion
        #region cmp methods

        /// <summary>
        /// Equal only when tags match and the payloads compare equal under primitive's operator.
        /// The same payload with a different tag is unequal, for example a Byte and an SByte.
        /// </summary>
        public static bool operator ==(tprimitive left, tprimitive right)
        {
            if (left.type == right.type &&
                left.prim == right.prim)
                return true;
            else
                return false;
        }

        /// <summary>
        /// Exact negation of the equality test above, so keep the two conditions in step.
        /// </summary>
        public static bool operator !=(tprimitive left, tprimitive right)
        {
            if (left.type == right.type &&
                left.prim == right.prim)
                return false;
            else
                return true;
        }

        public override bool Equals(object obj) => base.Equals(obj);
        /// <summary>
        /// The constant product is wrapped in unchecked because it overflows, and a constant
        /// expression that overflows will not compile outside an unchecked context. The tag and
        /// then prim.@int are mixed in with the same multiplier.
        /// </summary>
        public override int GetHashCode() => ((unchecked(-865977542 * -1521134295) + ((int)type)) * -1521134295) + prim.@int;

        #endregion
        #endregion
    }

    /// <summary>
    /// Like tprimitive, but with an extra object reference so strings and other reference values
    /// can ride alongside the tagged payload.
    /// </summary>
    [Serializable]
    public struct oprimitive
    {
        public readonly TypeCode type;
        public readonly primitive prim;

        /// <summary>
        /// Holds the string or object for the String, Object and object-constructor cases. The
        /// chained general constructor leaves it null.
        /// </summary>
        public readonly object obj;

        #region methods
        #region constructors

        public oprimitive(bool    val) : this(TypeCode.Boolean, val) { }
        public oprimitive(char  val) : this(TypeCode.Char   , val) { }
        public oprimitive(byte    val) : this(TypeCode.Byte   , val) { }
        public oprimitive(ushort  val) : this(TypeCode.UInt16 , val) { }
        public oprimitive(uint    val) : this(TypeCode.UInt32 , val) { }
        public oprimitive(ulong   val) : this(TypeCode.UInt64 , val) { }
        public oprimitive(sbyte   val) : this(TypeCode.SByte  , val) { }
        public oprimitive(short   val) : this(TypeCode.Int16  , val) { }
        public oprimitive(int     val) : this(TypeCode.Int32  , val) { }
        public oprimitive(long    val) : this(TypeCode.Int64  , val) { }
        public oprimitive(float   val) : this(TypeCode.Single , val) { }
        public oprimitive(double  val) : this(TypeCode.Double , val) { }
        public oprimitive(DateTime val) : this(TypeCode.DateTime , val) { }

        /// <summary>
        /// A null string is tagged Empty with payload 0, and any other string is tagged String with
        /// its length as the payload. For example, "abc" gives String with 3. The body runs after
        /// the chained constructor has set obj to null, so this assignment is the one that sticks.
        /// </summary>
        public oprimitive(string str) : this(str == null ? TypeCode.Empty : TypeCode.String, str == null ? 0 : str.Length)
        {
            obj = str;
        }
        /// <summary>
        /// Convert.GetTypeCode returns Empty for null and Object for values that are not
        /// IConvertible. The reference is kept in obj whatever primitive makes of it.
        /// </summary>
        public oprimitive(object obj) : this(Convert.GetTypeCode(obj), new primitive(obj))
        {
            this.obj = obj;
        }
        /// <summary>
        /// Every constructor chains here, and it must assign all three fields. obj starts as null
        /// and the string and object constructors overwrite it afterwards.
        /// </summary>
        public oprimitive(TypeCode type, primitive prim)
        {
            using (DebugX.ThrowAsserts(true))
            {

            }
            this.type = type;
            this.prim = prim;
            obj = null;
        }

        #endregion
        #region operators

        public static implicit operator oprimitive(bool val) => new oprimitive(val);
        public static implicit operator oprimitive(char val) => new oprimitive(val);
        public static implicit operator oprimitive(byte val) => new oprimitive(val);
        public static implicit operator oprimitive(ushort val) => new oprimitive(val);
        public static implicit operator oprimitive(uint val) => new oprimitive(val);
        public static implicit operator oprimitive(ulong val) => new oprimitive(val);
        public static implicit operator oprimitive(sbyte val) => new oprimitive(val);
        public static implicit operator oprimitive(short val) => new oprimitive(val);
        public static implicit operator oprimitive(int val) => new oprimitive(val);
        public static implicit operator oprimitive(long val) => new oprimitive(val);
        public static implicit operator oprimitive(float val) => new oprimitive(val);
        public static implicit operator oprimitive(double val) => new oprimitive(val);
        public static implicit operator oprimitive(DateTime val) => new oprimitive(val);
        /// <summary>
        /// Strings convert implicitly too, so a null string yields an Empty-tagged value.
        /// </summary>
        public static implicit operator oprimitive(string   val) => new oprimitive(val);

        public static implicit operator bool    (oprimitive oprim) => oprim.prim.@bool;
        public static implicit operator char    (oprimitive oprim) => oprim.prim.@char;
        public static implicit operator byte    (oprimitive oprim) => oprim.prim.@byte;
        public static implicit operator ushort  (oprimitive oprim) => oprim.prim.@ushort;
        public static implicit operator uint    (oprimitive oprim) => oprim.prim.@uint;
        public static implicit operator ulong   (oprimitive oprim) => oprim.prim.@ulong;
        public static implicit operator sbyte   (oprimitive oprim) => oprim.prim.@sbyte;
        public static implicit operator short   (oprimitive oprim) => oprim.prim.@short;
        public static implicit operator int     (oprimitive oprim) => oprim.prim.@int;
        public static implicit operator long    (oprimitive oprim) => oprim.prim.@long;
        public static implicit operator float   (oprimitive oprim) => oprim.prim.@float;
        public static implicit operator double  (oprimitive oprim) => oprim.prim.@double;
        public static implicit operator DateTime(oprimitive oprim) => DateTime.FromBinary(oprim.prim.@long);

        /// <summary>
        /// Goes through ToString, so a String tag yields the stored string and any other tag yields
        /// the formatted payload.
        /// </summary>
        public static implicit operator string(oprimitive oprim) => oprim.ToString();
        
        #endregion
        #region overrides

        /// <summary>
        /// For String the text lives in obj and prim holds only the length, so the payload cannot
        /// be formatted in its place.
        /// </summary>
        public override string ToString()
        {
            if (type == TypeCode.String)
                return (string)obj;
            else
                return prim.ToString(type);
        }
        /// <summary>
        /// Empty yields null, and Object or String return the stored reference. Every other tag is
        /// boxed from prim by primitive.Get.
        /// </summary>
        public object Get()
        {
            switch (type)
            {
                case TypeCode.Empty:
                    return null;
                case TypeCode.Object:
                case TypeCode.String:
                    return obj;
            }

            return prim.Get(type);
        }

        #endregion
        #region cmp methods

        /// <summary>
        /// obj is compared with == on static type object, which is reference equality. Two distinct
        /// string instances with the same text, and so the same length payload, compare unequal
        /// unless they are the same instance.
        /// </summary>
        public static bool operator ==(oprimitive left, oprimitive right)
        {
            if (left.type == right.type &&
                left.prim == right.prim &&
                left.obj == right.obj)
                return true;
            else
                return false;
        }

        public static bool operator !=(oprimitive left, oprimitive right)
        {
            if (left.type == right.type &&
                left.prim == right.prim &&
                left.obj == right.obj)
                return false;
            else
                return true;
        }

        public override bool Equals(object obj) => base.Equals(obj);
        /// <summary>
        /// Same mixing as tprimitive, with one more round for obj's own hash code, or 0 when obj is
        /// null.
        /// </summary>
        public override int GetHashCode() => ((((unchecked(753729988 * -1521134295) + ((int)type)) * -1521134295) + prim.@int) * -1521134295) + (obj == null ? 0 : obj.GetHashCode());

        #endregion
        #endregion
    }

    public static class PrimitiveExtensions
    {
        /// <summary>
        /// Maps a tag to its CLR type. Empty, Object, DBNull and Decimal fall to the default case
        /// and give null.
        /// </summary>
        public static Type GetCodedType(this TypeCode code)
        {
            switch (code)
            {
                case TypeCode.Boolean:  return typeof(bool);
                case TypeCode.Char:     return typeof(char);
                case TypeCode.Byte:     return typeof(byte);
                case TypeCode.UInt16:   return typeof(ushort);
                case TypeCode.UInt32:   return typeof(uint);
                case TypeCode.UInt64:   return typeof(ulong);
                case TypeCode.SByte:    return typeof(sbyte);
                case TypeCode.Int16:    return typeof(short);
                case TypeCode.Int32:    return typeof(int);
                case TypeCode.Int64:    return typeof(long);
                case TypeCode.Single:   return typeof(float);
                case TypeCode.Double:   return typeof(double);
                case TypeCode.DateTime: return typeof(DateTime);
                case TypeCode.String:   return typeof(string);
                default: return null;
            }
        }

        /// <summary>
        /// Writes only the payload, using the BinaryWriter overload for the type the tag names. A
        /// Char's byte count depends on the writer's encoding.
        /// </summary>
        public static bool TryWrite(this BinaryWriter writer, primitive prim, TypeCode type)
        {
            switch (type)
            {
                case TypeCode.Boolean:
                    writer.Write(prim.@bool);
                    return true;
                case TypeCode.Char:
                    writer.Write(prim.@char);
                    return true;
                case TypeCode.Byte:
                    writer.Write(prim.@byte);
                    return true;
                case TypeCode.UInt16:
                    writer.Write(prim.@ushort);
                    return true;
                case TypeCode.UInt32:
                    writer.Write(prim.@uint);
                    return true;
                case TypeCode.UInt64:
                    writer.Write(prim.@ulong);
                    return true;
                case TypeCode.SByte:
                    writer.Write(prim.@sbyte);
                    return true;
                case TypeCode.Int16:
                    writer.Write(prim.@short);
                    return true;
                case TypeCode.Int32:
                    writer.Write(prim.@int);
                    return true;
                case TypeCode.Int64:
                    writer.Write(prim.@long);
                    return true;
                case TypeCode.Single:
                    writer.Write(prim.@float);
                    return true;
                case TypeCode.Double:
                    writer.Write(prim.@double);
                    return true;
                // DateTime goes out as its @long view, eight bytes, the same view the DateTime
                // conversions read.
                case TypeCode.DateTime:
                    writer.Write(prim.@long);
                    return true;
                // Unsupported tags write nothing and report false, and this includes String, since
                // a string payload is only a length.
                default:
                    return false;
            }
        }
        /// <summary>
        /// The tag goes out as one byte, which fits because TypeCode values are small, and then the
        /// payload follows. An Int32 value takes 1 + 4 = 5 bytes. For an unsupported tag the byte
        /// is still written before false is returned.
        /// </summary>
        public static bool TryWrite(this BinaryWriter writer, tprimitive prim)
        {
            writer.Write((byte)prim.type);
            return writer.TryWrite(prim.prim, prim.type);
        }
        /// <summary>
        /// Reads exactly the width the matching TryWrite case wrote. The read value reaches pr
        /// through primitive's implicit conversions.
        /// </summary>
        public static bool TryRead(this BinaryReader reader, TypeCode type, out primitive pr)
        {
            switch (type)
            {
                case TypeCode.Boolean:
                    pr = reader.ReadBoolean();
                    return true;
                case TypeCode.Char:
                    pr = reader.ReadChar();
                    return true;
                case TypeCode.Byte:
                    pr = reader.ReadByte();
                    return true;
                case TypeCode.UInt16:
                    pr = reader.ReadUInt16();
                    return true;
                case TypeCode.UInt32:
                    pr = reader.ReadUInt32();
                    return true;
                case TypeCode.UInt64:
                    pr = reader.ReadUInt64();
                    return true;
                case TypeCode.SByte:
                    pr = reader.ReadSByte();
                    return true;
                case TypeCode.Int16:
                    pr = reader.ReadInt16();
                    return true;
                case TypeCode.Int32:
                    pr = reader.ReadInt32();
                    return true;
                case TypeCode.Int64:
                    pr = reader.ReadInt64();
                    return true;
                case TypeCode.Single:
                    pr = reader.ReadSingle();
                    return true;
                case TypeCode.Double:
                    pr = reader.ReadDouble();
                    return true;
                // Reads the eight bytes written from @long and rebuilds the DateTime from its
                // binary form before storing it in pr.
                case TypeCode.DateTime:
                    pr = DateTime.FromBinary(reader.ReadInt64());
                    return true;
                // Nothing is read for an unsupported tag, and pr gets an empty primitive so the
                // out parameter is assigned.
                default:
                    pr = new primitive();
                    return false;
            }
        }
        /// <summary>
        /// Mirror of TryWrite for tprimitive: the tag byte first, then the payload it selects.
        /// </summary>
        public static bool TryRead(this BinaryReader reader, out tprimitive pr)
        {
            var type = (TypeCode)reader.ReadByte();
            primitive prim = new primitive();
            // On failure the tag byte has already been consumed, so the reader is one byte further
            // on and pr is default.
            if (!reader.TryRead(type, out prim))
            {
                pr = default;
                return false;
            }
            pr = new tprimitive(type, prim);
            return true;
        }

        /// <summary>
        /// Wraps a long as a primitive so callers can build a payload by hand, for example to pass
        /// to the general constructors with a tag of their choice.
        /// </summary>
        public static primitive ToPrim(this long val) => new primitive(val);
    }
}
