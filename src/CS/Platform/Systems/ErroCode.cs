namespace CS.Platform.Systems
{
    /// <summary>
    /// Result codes of the platform layer. Failures are negative numbers kept as uint, e.g.
    /// StorageError is -17.
    /// </summary>
    public static class ErroCode
    {
        public const uint Ok = 0u;
        /// <summary>
        /// A general failure (-1).
        /// </summary>
        public const uint Fail = 4294967295u;
        /// <summary>
        /// The file or item asked for does not exist (-2).
        /// </summary>
        public const uint NotFound = 4294967294u;
        /// <summary>
        /// Reading or writing the storage itself failed (-17); the game stops using storage for
        /// the session on this code.
        /// </summary>
        public const uint StorageError = 4294967279u;
    }
}
