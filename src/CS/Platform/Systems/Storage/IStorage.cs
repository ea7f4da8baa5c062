namespace CS.Platform.Systems.Storage
{
    /// <summary>
    /// A place files are kept. Both methods return an ErroCode: Ok, NotFound or StorageError.
    /// </summary>
    public interface IStorage
    {
        uint Write(User.LocalID user, string file, byte[] data);
        uint Read(User.LocalID user, string file, out byte[] data);
    }
}
