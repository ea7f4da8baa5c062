namespace CS.Platform.Systems.User
{
    /// <summary>
    /// A platform's local users, held in numbered slots.
    /// </summary>
    public interface IUserManager
    {
        LocalID PrimaryUser { get; }
        void SetPrimaryUser(LocalID user);
        /// <summary>
        /// Signs a user into slot; the task completes on a later Update with the user in Result1
        /// and the slot in Result2.
        /// </summary>
        void UserJoin(int slot, TaskResult<LocalID, int> task);
        /// <summary>
        /// Empties slot and returns the user that was in it (INVALID when none).
        /// </summary>
        LocalID UserLeave(int slot);
        void Update();
    }
}
