/*
 * Stores one value of any primitive numeric type, bool, char or DateTime in the same eight bytes,
 * so it can be held and copied without boxing. Explicit layout puts every typed view at offset 0,
 * plus per-byte, per-bool and two 32-bit views across offsets 0 to 7; writing one view and reading
 * another reinterprets the bits instead of converting them. The struct never records which type
 * was stored, so callers pass a TypeCode to ToString and Get, and Supports tells which codes those
 * switches handle. Constructors zero the whole value first, which lets == compare all eight bytes
 * as one long.
 */
using System;
using System.Runtime.InteropServices;
using Random = UnityEngine.Random;

namespace Syvebex.Common {
  [StructLayout(LayoutKind.Explicit)]
  public struct primitive : IConvertible {
    #region Variable union
    [FieldOffset(0)] public bool    @bool;
    [FieldOffset(0)] public char    @char;
    [FieldOffset(0)] public byte    @byte;
    [FieldOffset(0)] public ushort  @ushort;
    [FieldOffset(0)] public uint    @uint;
    [FieldOffset(0)] public ulong   @ulong;
    [FieldOffset(0)] public sbyte   @sbyte;
    [FieldOffset(0)] public short   @short;
    [FieldOffset(0)] public int     @int;
    [FieldOffset(0)] public long    @long;
    [FieldOffset(0)] public float   @float;
    [FieldOffset(0)] public double  @double;

    [FieldOffset(0)] public bool    bool0;
    [FieldOffset(1)] public bool    bool1;
    [FieldOffset(2)] public bool    bool2;
    [FieldOffset(3)] public bool    bool3;
    [FieldOffset(4)] public bool    bool4;
    [FieldOffset(5)] public bool    bool5;
    [FieldOffset(6)] public bool    bool6;
    [FieldOffset(7)] public bool    bool7;
    [FieldOffset(0)] public byte    byte0;
    [FieldOffset(1)] public byte    byte1;
    [FieldOffset(2)] public byte    byte2;
    [FieldOffset(3)] public byte    byte3;
    [FieldOffset(4)] public byte    byte4;
    [FieldOffset(5)] public byte    byte5;
    [FieldOffset(6)] public byte    byte6;
    [FieldOffset(7)] public byte    byte7;
    [FieldOffset(0)] public sbyte   sbyte0;
    [FieldOffset(1)] public sbyte   sbyte1;
    [FieldOffset(2)] public sbyte   sbyte2;
    [FieldOffset(3)] public sbyte   sbyte3;
    [FieldOffset(4)] public sbyte   sbyte4;
    [FieldOffset(5)] public sbyte   sbyte5;
    [FieldOffset(6)] public sbyte   sbyte6;
    [FieldOffset(7)] public sbyte   sbyte7;
    /// <summary>
    /// int0 and float0 share the first four bytes, int1 and float1 the last four.
    /// </summary>
    [FieldOffset(0)] public int     int0;
    [FieldOffset(4)] public int     int1;
    [FieldOffset(0)] public float   float0;
    [FieldOffset(4)] public float   float1;
    #endregion

    public primitive(bool   val) : this() { @bool   = val; }
    public primitive(char   val) : this() { @char   = val; }
    public primitive(byte   val) : this() { @byte   = val; }
    public primitive(ushort val) : this() { @ushort = val; }
    public primitive(uint   val) : this() { @uint   = val; }
    public primitive(ulong  val) : this() { @ulong  = val; }
    public primitive(sbyte  val) : this() { @sbyte  = val; }
    public primitive(short  val) : this() { @short  = val; }
    public primitive(int    val) : this() { @int    = val; }
    public primitive(long   val) : this() { @long   = val; }
    public primitive(float  val) : this() { @float  = val; }
    public primitive(double val) : this() { @double = val; }

    public primitive(DateTime val)  : this(val.ToBinary()) {}

    /// <summary>
    /// Picks the view by pointer size: on 32-bit only the low four bytes are written, and the
    /// IntPtr conversion below reads the same view back.
    /// </summary>
    public primitive(IntPtr val)  : this() {
      if (IntPtr.Size == 4)
        @int  = val.ToInt32();
      else
        @long = val.ToInt64();
    }

    public primitive(UIntPtr val)  : this() {
      if (UIntPtr.Size == 4)
        @uint  = val.ToUInt32();
      else
        @ulong = val.ToUInt64();
    }

    public primitive(decimal val) : this((double) val) {}

    /// <summary>
    /// Packs two ints into the low and high halves through int0 and int1.
    /// </summary>
    public primitive(int val0, int val1) : this() {
      this.int0 = val0;
      this.int1 = val1;
    }

    /// <summary>
    /// Convert.GetTypeCode gives TypeCode.Empty for null, which matches no case below, so null
    /// yields an all-zero value.
    /// </summary>
    public primitive(object obj) : this(obj, Convert.GetTypeCode(obj)) {}
    
    /// <summary>
    /// Each case unboxes, so the runtime type of obj must match the code exactly: a boxed int
    /// passed with TypeCode.Int64 throws InvalidCastException. Codes not listed, including Decimal,
    /// String and Empty, leave the value all zero.
    /// </summary>
    public primitive(object obj, TypeCode code) : this() {
      switch (code) {
        case TypeCode.Boolean:  @bool   = (bool)  obj; break;
        case TypeCode.Char:     @char   = (char)  obj; break;
        case TypeCode.Byte:     @byte   = (byte)  obj; break;
        case TypeCode.UInt16:   @ushort = (ushort)obj; break;
        case TypeCode.UInt32:   @uint   = (uint)  obj; break;
        case TypeCode.UInt64:   @ulong  = (ulong) obj; break;
        case TypeCode.SByte:    @sbyte  = (sbyte) obj; break;
        case TypeCode.Int16:    @short  = (short) obj; break;
        case TypeCode.Int32:    @int    = (int)   obj; break;
        case TypeCode.Int64:    @long   = (long)  obj; break;
        case TypeCode.Single:   @float  = (float) obj; break;
        case TypeCode.Double:   @double = (double)obj; break;
        case TypeCode.DateTime: @long   = ((DateTime)obj).ToBinary(); break;
      }
    }

    #region Implicit conversions
    public static implicit operator primitive(bool   val) { return new primitive(val); }
    public static implicit operator primitive(char   val) { return new primitive(val); }
    public static implicit operator primitive(byte   val) { return new primitive(val); }
    public static implicit operator primitive(ushort val) { return new primitive(val); }
    public static implicit operator primitive(uint   val) { return new primitive(val); }
    public static implicit operator primitive(ulong  val) { return new primitive(val); }
    public static implicit operator primitive(sbyte  val) { return new primitive(val); }
    public static implicit operator primitive(short  val) { return new primitive(val); }
    public static implicit operator primitive(int    val) { return new primitive(val); }
    public static implicit operator primitive(long   val) { return new primitive(val); }
    public static implicit operator primitive(float  val) { return new primitive(val); }
    public static implicit operator primitive(double val) { return new primitive(val); }

    public static implicit operator primitive(DateTime val) { return new primitive(val); }
    public static implicit operator primitive(IntPtr   val) { return new primitive(val); }
    public static implicit operator primitive(UIntPtr  val) { return new primitive(val); }
    public static implicit operator primitive(decimal  val) { return new primitive(val); }

    /// <summary>
    /// Outgoing conversions read the named view without converting: a value built from int 1 read
    /// as float gives the float whose bit pattern is 1, about 1.4e-45, not 1.0f.
    /// </summary>
    public static implicit operator bool     (primitive prim) { return prim.@bool;   }
    public static implicit operator char     (primitive prim) { return prim.@char;   }
    public static implicit operator byte     (primitive prim) { return prim.@byte;   }
    public static implicit operator ushort   (primitive prim) { return prim.@ushort; }
    public static implicit operator uint     (primitive prim) { return prim.@uint;   }
    public static implicit operator ulong    (primitive prim) { return prim.@ulong;  }
    public static implicit operator sbyte    (primitive prim) { return prim.@sbyte;  }
    public static implicit operator short    (primitive prim) { return prim.@short;  }
    public static implicit operator int      (primitive prim) { return prim.@int;    }
    public static implicit operator long     (primitive prim) { return prim.@long;   }
    public static implicit operator float    (primitive prim) { return prim.@float;  }
    public static implicit operator double   (primitive prim) { return prim.@double; }

    public static implicit operator DateTime (primitive prim) { return DateTime.FromBinary(prim.@long); }
    public static implicit operator IntPtr   (primitive prim) { return IntPtr.Size == 4? new IntPtr(prim.@int) : new IntPtr(prim.@long); }
    public static implicit operator UIntPtr  (primitive prim) { return UIntPtr.Size == 4? new UIntPtr(prim.@uint) : new UIntPtr(prim.@ulong); }
    public static implicit operator decimal  (primitive prim) { return new decimal(prim.@double); }
    #endregion

    /// <summary>
    /// Formats the view chosen by code; codes outside Supports return null.
    /// </summary>
    public string ToString(TypeCode code) {
      switch (code) {
        case TypeCode.Boolean:  return  @bool.ToString();
        case TypeCode.Char:     return  @char.ToString();
        case TypeCode.Byte:     return  @byte.ToString();
        case TypeCode.UInt16:   return @ushort.ToString();
        case TypeCode.UInt32:   return  @uint.ToString();
        case TypeCode.UInt64:   return @ulong.ToString();
        case TypeCode.SByte:    return @sbyte.ToString();
        case TypeCode.Int16:    return @short.ToString();
        case TypeCode.Int32:    return   @int.ToString();
        case TypeCode.Int64:    return  @long.ToString();
        case TypeCode.Single:   return @float.ToString();
        case TypeCode.Double:   return @double.ToString();
        case TypeCode.DateTime: return DateTime.FromBinary(@long).ToString();
      }
      return null;
    }

    /// <summary>
    /// bool and char ignore format because their ToString is called without it; the other views
    /// pass it on.
    /// </summary>
    public string ToString(TypeCode code, string format) {
      switch (code) {
        case TypeCode.Boolean:  return  @bool.ToString();
        case TypeCode.Char:     return  @char.ToString();
        case TypeCode.Byte:     return  @byte.ToString(format);
        case TypeCode.UInt16:   return @ushort.ToString(format);
        case TypeCode.UInt32:   return  @uint.ToString(format);
        case TypeCode.UInt64:   return @ulong.ToString(format);
        case TypeCode.SByte:    return @sbyte.ToString(format);
        case TypeCode.Int16:    return @short.ToString(format);
        case TypeCode.Int32:    return   @int.ToString(format);
        case TypeCode.Int64:    return  @long.ToString(format);
        case TypeCode.Single:   return @float.ToString(format);
        case TypeCode.Double:   return @double.ToString(format);
        case TypeCode.DateTime: return DateTime.FromBinary(@long).ToString(format);
      }
      return null;
    }

    public object Get(TypeCode code) {
      switch (code) {
        case TypeCode.Boolean:  return  @bool;
        case TypeCode.Char:     return  @char;
        case TypeCode.Byte:     return  @byte;
        case TypeCode.UInt16:   return @ushort;
        case TypeCode.UInt32:   return  @uint;
        case TypeCode.UInt64:   return @ulong;
        case TypeCode.SByte:    return @sbyte;
        case TypeCode.Int16:    return @short;
        case TypeCode.Int32:    return   @int;
        case TypeCode.Int64:    return  @long;
        case TypeCode.Single:   return @float;
        case TypeCode.Double:   return @double;
        case TypeCode.DateTime: return DateTime.FromBinary(@long);
      }
      return null;
    }

    #region Get/Set
    /// <summary>
    /// Indexes the byte views 0 to 7; any other index throws IndexOutOfRangeException.
    /// </summary>
    public byte GetByte(int i) {
      switch (i) { 
        case 0: return byte0;
        case 1: return byte1;
        case 2: return byte2;
        case 3: return byte3;
        case 4: return byte4;
        case 5: return byte5;
        case 6: return byte6;
        case 7: return byte7;
      }
      throw new IndexOutOfRangeException();
    }

    /// <summary>
    /// Writes one byte in place and leaves the other seven untouched, so it can patch part of an
    /// int, long or float view.
    /// </summary>
    public void SetByte(int i, byte val) {
      switch (i) { 
        case 0: byte0 = val; return;
        case 1: byte1 = val; return;
        case 2: byte2 = val; return;
        case 3: byte3 = val; return;
        case 4: byte4 = val; return;
        case 5: byte5 = val; return;
        case 6: byte6 = val; return;
        case 7: byte7 = val; return;
      }
      throw new IndexOutOfRangeException();
    }

    /// <summary>
    /// Same indexing as GetByte, but the byte is read as signed.
    /// </summary>
    public sbyte GetSByte(int i) {
      switch (i) { 
        case 0: return sbyte0;
        case 1: return sbyte1;
        case 2: return sbyte2;
        case 3: return sbyte3;
        case 4: return sbyte4;
        case 5: return sbyte5;
        case 6: return sbyte6;
        case 7: return sbyte7;
      }
      throw new IndexOutOfRangeException();
    }

    /// <summary>
    /// Signed counterpart of SetByte with the same 0 to 7 range.
    /// </summary>
    public void SetSByte(int i, sbyte val) {
      switch (i) { 
        case 0: sbyte0 = val; return;
        case 1: sbyte1 = val; return;
        case 2: sbyte2 = val; return;
        case 3: sbyte3 = val; return;
        case 4: sbyte4 = val; return;
        case 5: sbyte5 = val; return;
        case 6: sbyte6 = val; return;
        case 7: sbyte7 = val; return;
      }
      throw new IndexOutOfRangeException();
    }
    #endregion

    /// <summary>
    /// Equality compares all eight bytes as one long, so it is bitwise: float 0.0 and -0.0 differ,
    /// and two NaN values with the same bits are equal.
    /// </summary>
    public static bool operator ==(primitive left, primitive right) { return left.@long == right.@long; }
    public static bool operator !=(primitive left, primitive right) { return left.@long != right.@long; }
    public override bool Equals(object obj) { return base.Equals(obj); }
    /// <summary>
    /// Hashes only the low four bytes; values equal under == share all eight bytes and so always
    /// get the same hash.
    /// </summary>
    public override int GetHashCode() { return this.@int; }

    #region IConvertible Members
    /// <summary>
    /// No type is stored alongside the bytes, and this throws NotSupportedException, as do
    /// ToString(provider) and ToType below; the other members return the matching raw view and
    /// ignore provider.
    /// </summary>
    public TypeCode GetTypeCode() { throw new NotSupportedException(); }
    public bool      ToBoolean(IFormatProvider provider) { return  this.@bool;   }
    public byte      ToByte   (IFormatProvider provider) { return  this.@byte;   }
    public char      ToChar   (IFormatProvider provider) { return  this.@char;   }
    public DateTime  ToDateTime(IFormatProvider provider) { return (DateTime) this;}
    public decimal   ToDecimal(IFormatProvider provider) { return (decimal)  this;}
    public double    ToDouble (IFormatProvider provider) { return  this.@double; }
    public short     ToInt16  (IFormatProvider provider) { return  this.@short;  }
    public int       ToInt32  (IFormatProvider provider) { return  this.@int;    }
    public long      ToInt64  (IFormatProvider provider) { return  this.@long;   }
    public sbyte     ToSByte  (IFormatProvider provider) { return  this.@sbyte;  }
    public float     ToSingle (IFormatProvider provider) { return  this.@float;  }
    public string    ToString (IFormatProvider provider) { throw new NotSupportedException();}
    public object    ToType   (Type conversionType, IFormatProvider provider) { throw new NotSupportedException(); }
    public ushort    ToUInt16 (IFormatProvider provider) { return  this.@ushort; }
    public uint      ToUInt32 (IFormatProvider provider) { return  this.@uint;   }
    public ulong     ToUInt64 (IFormatProvider provider) { return  this.@ulong;  }
    #endregion

    /// <summary>
    /// True for exactly the 13 codes that the constructor, ToString and Get switches handle;
    /// Decimal, String, Object, DBNull and Empty give false.
    /// </summary>
    public static bool Supports(TypeCode type) {
      switch (type) {
        case TypeCode.Boolean:
        case TypeCode.Char:
        case TypeCode.Byte:
        case TypeCode.UInt16:
        case TypeCode.UInt32:
        case TypeCode.UInt64:
        case TypeCode.SByte:
        case TypeCode.Int16:
        case TypeCode.Int32:
        case TypeCode.Int64:
        case TypeCode.Single:
        case TypeCode.Double:
        case TypeCode.DateTime:
          return true;
        default:
          return false;
      }
    }

    /// <summary>
    /// Type.GetTypeCode returns the underlying type's code for an enum, so an enum type with a
    /// supported base type reports true.
    /// </summary>
    public static bool Supports(Type type) {
      return Supports(Type.GetTypeCode(type));
    }
  }
}
