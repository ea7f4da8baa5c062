/*
 * Reads and writes whole files under one directory, turning IO and permission exceptions into
 * StorageError codes instead of letting them escape to the caller.
 */
using System.IO;

namespace CS.Platform.Systems.Storage
{
    /// <summary>
    /// Files in a folder on the local disk; the folder is made on the first write.
    /// </summary>
    public class SystemStorage : IStorage
    {
        private readonly string _directory;

        public SystemStorage(string directory)
        {
            _directory = directory;
        }

        public uint Write(User.LocalID user, string file, byte[] data)
        {
            try
            {
                // Creating a directory that already exists does nothing, so this can run on every
                // write.
                Directory.CreateDirectory(_directory);
                // Null data writes an empty file rather than throwing; an existing file is
                // overwritten.
                System.IO.File.WriteAllBytes(Path.Combine(_directory, file), data ?? new byte[0]);
                return ErroCode.Ok;
            }
            catch (IOException)
            {
                return ErroCode.StorageError;
            }
            catch (System.UnauthorizedAccessException)
            {
                return ErroCode.StorageError;
            }
        }

        public uint Read(User.LocalID user, string file, out byte[] data)
        {
            data = null;
            string path = Path.Combine(_directory, file);
            // A missing file is reported as NotFound, apart from read errors, with data left null.
            if (!System.IO.File.Exists(path))
            {
                return ErroCode.NotFound;
            }
            try
            {
                data = System.IO.File.ReadAllBytes(path);
                return ErroCode.Ok;
            }
            catch (IOException)
            {
                return ErroCode.StorageError;
            }
            catch (System.UnauthorizedAccessException)
            {
                return ErroCode.StorageError;
            }
        }
    }
}
