using System;
using CS.Platform.Systems;
using CS.Platform.Systems.User;

namespace CS.Platform
{
    /// <summary>
    /// The local users, through the platform's UserManager.
    /// </summary>
    public static class Users
    {
        public static IUserManager UserManager { get; set; }

        /// <summary>
        /// Raised by UserLeave with the user that left.
        /// </summary>
        public static event Action<Systems.User.LocalID> OnUserLeft;

        public static Systems.User.LocalID PrimaryUser
        {
            get { return UserManager != null ? UserManager.PrimaryUser : Systems.User.LocalID.INVALID; }
        }

        /// <summary>
        /// Fails at once when there is no UserManager; otherwise completes on a later Update.
        /// </summary>
        public static TaskResult<Systems.User.LocalID, int> UserJoin(int slot)
        {
            var task = new TaskResult<Systems.User.LocalID, int> { Result2 = slot };
            if (UserManager == null)
            {
                task.Fail(ErroCode.Fail);
            }
            else
            {
                UserManager.UserJoin(slot, task);
            }
            return task;
        }

        public static void UserLeave(int slot)
        {
            if (UserManager == null)
            {
                return;
            }
            Systems.User.LocalID user = UserManager.UserLeave(slot);
            if (user.IsValid())
            {
                OnUserLeft?.Invoke(user);
            }
        }

        public static void SetPrimaryUser(Systems.User.LocalID user)
        {
            UserManager?.SetPrimaryUser(user);
        }

        /// <summary>
        /// The user that storage tasks are made for: the primary user.
        /// </summary>
        public static Systems.User.LocalID LocalID()
        {
            return PrimaryUser;
        }

        internal static void Update()
        {
            UserManager?.Update();
        }
    }
}
