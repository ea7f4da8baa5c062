namespace CS.Platform
{
    /// <summary>
    /// One platform's start-up, per-frame pump and shut-down, driven by Core.
    /// </summary>
    public interface IPlatformCore
    {
        bool Initialize();
        void Update();
        void Terminate();
    }
}
