namespace CS.Platform.Systems.Storage
{
    /// <summary>
    /// One file to save or load. Save writes Data to File; a successful Load fills Data. With
    /// Cloud set, the cloud storage is written too and read when the local file is missing.
    /// </summary>
    public class SingleStorageTask : TaskResult
    {
        public bool Cloud { get; set; }
        public byte[] Data { get; set; }
        public string File { get; set; }
        public User.LocalID LocalID { get; set; }
    }
}
