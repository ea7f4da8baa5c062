// Stand-in for Steamworks.NET (Steamworks): cloud files, kept on the local disk in Folder.
using System;
using System.IO;

namespace Steamworks
{
    public static class SteamRemoteStorage
    {
        /// <summary>Where the files live: a folder beside the process unless set.</summary>
        public static string Folder { get; set; } = Path.Combine(AppContext.BaseDirectory, "SteamRemoteStorage");

        private static string PathOf(string pchFile)
        {
            return Path.Combine(Folder, pchFile);
        }

        public static bool FileWrite(string pchFile, byte[] pvData, int cubData)
        {
            string path = PathOf(pchFile);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (FileStream stream = File.Create(path))
            {
                stream.Write(pvData, 0, cubData);
            }
            return true;
        }

        public static int FileRead(string pchFile, byte[] pvData, int cubDataToRead)
        {
            if (!FileExists(pchFile))
            {
                return 0;
            }
            using (FileStream stream = File.OpenRead(PathOf(pchFile)))
            {
                return stream.Read(pvData, 0, Math.Min(cubDataToRead, (int)stream.Length));
            }
        }

        public static bool FileExists(string pchFile)
        {
            return File.Exists(PathOf(pchFile));
        }

        public static int GetFileSize(string pchFile)
        {
            return FileExists(pchFile) ? (int)new FileInfo(PathOf(pchFile)).Length : 0;
        }
    }
}
