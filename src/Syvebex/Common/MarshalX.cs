namespace Syvebex.Common
{
	using System;
	using System.Runtime.InteropServices;
	using System.IO;
	using UnityEngine;


    /// <summary>
    /// All sizes and layouts here are the marshalled ones from Marshal.SizeOf. These can differ
    /// from the managed layout.
    /// </summary>
    public static class MarshalX
    {
        public static bool LoadBinaryFileAsStructs<T>(string path, out T[] outputArray) where T : struct
        {
            // A missing file returns false with a null array. An empty file returns true with a
            // zero-length array.
            if (!File.Exists(path))
            {
                outputArray = null;
                return false;
            }

            int tSize = Marshal.SizeOf<T>();

            byte[] byteBuffer = new byte[tSize];

            using (FileStream fileStream = File.OpenRead(path))
            {
                // Integer division drops any trailing partial record. Example: 100 bytes of
                // 12-byte structs gives 8 records, and the last 4 bytes are ignored.
                int numFeatures = (int)(fileStream.Length / byteBuffer.Length);

                outputArray = new T[numFeatures];

                int count = 0;

                while (fileStream.Read(byteBuffer, 0, byteBuffer.Length) == byteBuffer.Length)
                {
                    outputArray[count] = byteBuffer.ToStruct<T>();
                    count++;
                }
            }

            return true;
        }


		
        /// <summary>
        /// Safely reads a struct using the supplied BinaryReader. 
        /// REQUIRES that the Struct throughout inheritance be marked as { [StructLayout(LayoutKind.Sequential, Pack = 0)] public struct ABC}.
        /// 
        /// if using the "optionalBuffer" param, supply an array with a size equal to the size of T. Invalid lengths will result in only part of the struct
        /// to be read, or an incomplete readto occur
        /// </summary>
        /// <param name="reader"></param>
        /// <returns></returns>
        public static T ReadStruct<T>(this BinaryReader reader, byte[] optionalBuffer = null) where T : struct
        {
            int byteLen = Marshal.SizeOf(typeof(T));

            // Passing a buffer lets repeated reads reuse one array. Its length must equal the
            // struct size exactly, or ToStruct logs an error and returns a default T.
            if (optionalBuffer == null)
                optionalBuffer = new byte[byteLen];

            int totalRead = 0;
            while (totalRead < byteLen)
            {
                int bytesRead = reader.Read(optionalBuffer, totalRead, byteLen - totalRead);
                if (bytesRead == 0)
                    throw new EndOfStreamException();
                totalRead += bytesRead;
            }
            return optionalBuffer.ToStruct<T>();
        }

        /// <summary>
        /// Safely writes a struct using the supplied BinaryWriter. 
        /// REQUIRES that the Struct throughout inheritance be marked as { [StructLayout(LayoutKind.Sequential, Pack = 0)] public struct ABC}.
        /// 
        /// if using the "optionalBuffer" param, supply an array with a size equal to the size of T. Invalid lengths will result in only part of the struct
        /// to be written, or an incomplete read to occur
        /// </summary>
        /// <param name="writer"></param>
        /// <returns></returns>
        public static void WriteStruct<T>(this BinaryWriter writer, ref T @struct, byte[] optionalBuffer = null) where T : struct
        {
            int byteLen = Marshal.SizeOf(typeof(T));
            if (optionalBuffer == null)
                optionalBuffer = new byte[byteLen];
            // A buffer whose length is not exactly the struct size makes ToByteArray log an error
            // and leave the buffer unchanged.
            @struct.ToByteArray(optionalBuffer);

            writer.Write(optionalBuffer, 0, byteLen);
        }

        /// <summary>
        /// Takes the struct by value and forwards a reference to that local copy.
        /// </summary>
        public static void WriteStruct<T>(this BinaryWriter writer, T @struct, byte[] optionalBuffer = null) where T : struct
        {
            WriteStruct(writer, ref @struct, optionalBuffer);
        }

        /// <summary>
        /// Safely writes a struct using the supplied BinaryWriter. 
        /// REQUIRES that the Struct throughout inheritance be marked as { [StructLayout(LayoutKind.Sequential, Pack = 0)] public struct ABC}.
        /// 
        /// The supplied buffer is resized to the size of T before it is used.
        /// </summary>
        /// <param name="writer"></param>
        /// <returns></returns>
        public static void WriteStruct<T>(this BinaryWriter writer, ref T @struct, ref byte[] buffer) where T : struct
        {
            int byteLen = Marshal.SizeOf(typeof(T));
            // Array.Resize may allocate a new array, which is why buffer is passed by ref. This
            // lets the caller keep the correctly sized array for the next call. A null buffer is
            // created here.
            Array.Resize(ref buffer, byteLen);
            writer.WriteStruct(ref @struct, buffer);
        }

        public static void WriteStruct<T>(this BinaryWriter writer, T @struct, ref byte[] buffer) where T : struct
        {
            writer.WriteStruct(ref @struct, ref buffer);
        }

        public static byte[] ToByteArray<T>(this T s) where T : struct
        {
            int arrayLen = Marshal.SizeOf(s);
            var arr = new byte[arrayLen];

            IntPtr ptr = Marshal.AllocHGlobal(arrayLen);
            try
            {
                Marshal.StructureToPtr(s, ptr, false);
                Marshal.Copy(ptr, arr, 0, arrayLen);
            }
            finally
            {
                // The finally block always frees the unmanaged block, even if marshalling throws.
                Marshal.FreeHGlobal(ptr);
            }

            return arr;
        }

        public static byte[] ToByteArray<T>(this T s, byte[] array) where T : struct
        {
            int arrayLen = Marshal.SizeOf(s);
            if (arrayLen != array.Length)
            {
                Debug.LogError("Serialize failed: mismatch between supplied array length and struct size");
                // Returns null rather than throwing, and the array is left untouched.
                return null;
            }
            IntPtr ptr = Marshal.AllocHGlobal(arrayLen);
            try
            {
                Marshal.StructureToPtr(s, ptr, false);
                Marshal.Copy(ptr, array, 0, arrayLen);
            }
            finally
            {
                Marshal.FreeHGlobal(ptr);
            }

            return array;
        }

        public static T ToStruct<T>(this byte[] array) where T : struct
        {
            int byteLen = Marshal.SizeOf<T>();

            if (byteLen != array.Length)
            {
                Debug.LogError("Deserialize failed: mismatch between supplied array length and struct size");
                // Returns a default T (all fields zero), which callers cannot tell apart from a
                // real zeroed record.
                return new T();
            }

            IntPtr ptr = Marshal.AllocHGlobal(byteLen);
            try
            {
                Marshal.Copy(array, 0, ptr, byteLen);
                // PtrToStructure copies the data into a managed value before the finally block
                // frees the memory.
                return Marshal.PtrToStructure<T>(ptr);
            }
            finally
            {
                Marshal.FreeHGlobal(ptr);
            }
        }

    }
}
