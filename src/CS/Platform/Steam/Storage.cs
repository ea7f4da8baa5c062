/*
 * Reads and writes whole files in Steam remote storage and returns ErroCode values, which
 * Storage.Run acts on.
 */
using System.IO;
using CS.Platform.Systems;
using CS.Platform.Systems.Storage;
using CS.Platform.Systems.User;
using Steamworks;

namespace CS.Platform.Steam
{
    /// <summary>
    /// Steam cloud files of the signed-in Steam user.
    /// </summary>
    public class Storage : IStorage
    {
        public uint Write(LocalID user, string file, byte[] data)
        {
            // A null buffer is written as an empty file.
            data = data ?? new byte[0];
            try
            {
                return SteamRemoteStorage.FileWrite(file, data, data.Length) ? ErroCode.Ok : ErroCode.StorageError;
            }
            catch (IOException)
            {
                return ErroCode.StorageError;
            }
        }

        public uint Read(LocalID user, string file, out byte[] data)
        {
            data = null;
            // Reports NotFound rather than a general failure, so Storage.Run can fall back to
            // StorageCloud when this is the base storage.
            if (!SteamRemoteStorage.FileExists(file))
            {
                return ErroCode.NotFound;
            }
            try
            {
                // The buffer is sized from the file first. Reading fewer bytes than that counts as
                // StorageError, and data keeps the partly filled buffer.
                data = new byte[SteamRemoteStorage.GetFileSize(file)];
                return SteamRemoteStorage.FileRead(file, data, data.Length) == data.Length ? ErroCode.Ok : ErroCode.StorageError;
            }
            catch (IOException)
            {
                return ErroCode.StorageError;
            }
        }
    }
}
