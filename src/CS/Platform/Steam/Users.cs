/*
 * Joins the signed-in Steam user into numbered slots through queued tasks. UserJoin stores the
 * slot in the task. Update later checks that slot, fills it with an id one above the slot index
 * and completes the task. UserLeave empties a slot and clears PrimaryUser if the slot held that
 * id.
 */
using CS.Platform.Systems;
using CS.Platform.Systems.User;
using Steamworks;
using System.Collections.Generic;

namespace CS.Platform.Steam
{
    /// <summary>
    /// The Steam user signed in on this machine, who can be joined into any of the slots. A
    /// join completes on the next Update, and fails while Steam has no user logged on.
    /// </summary>
    public class Users : IUserManager
    {
        /// <summary>
        /// The index is the slot; UserLeave writes LocalID.INVALID into a slot it empties.
        /// </summary>
        private readonly LocalID[] _slots;
        private readonly List<TaskResult<LocalID, int>> _joining = new List<TaskResult<LocalID, int>>();

        public LocalID PrimaryUser { get; private set; }

        public Users(int maxUsers)
        {
            _slots = new LocalID[maxUsers];
        }

        public void SetPrimaryUser(LocalID user)
        {
            PrimaryUser = user;
        }

        public void UserJoin(int slot, TaskResult<LocalID, int> task)
        {
            // Result2 carries the slot until Update runs; nothing is checked here.
            task.Result2 = slot;
            _joining.Add(task);
        }

        public LocalID UserLeave(int slot)
        {
            if (slot < 0 || slot >= _slots.Length)
            {
                return LocalID.INVALID;
            }
            LocalID user = _slots[slot];
            _slots[slot] = LocalID.INVALID;
            // Leaving the primary user's slot also clears PrimaryUser.
            if (user.IsValid() && user == PrimaryUser)
            {
                PrimaryUser = LocalID.INVALID;
            }
            return user;
        }

        public void Update()
        {
            if (_joining.Count == 0)
            {
                return;
            }
            // The list is copied and cleared first, so a join started from a completion handler
            // waits for the next Update.
            var joining = _joining.ToArray();
            _joining.Clear();
            foreach (TaskResult<LocalID, int> task in joining)
            {
                int slot = task.Result2;
                // An out-of-range slot, or no logged-on Steam user, fails the task and leaves the
                // slot untouched.
                if (slot < 0 || slot >= _slots.Length || !SteamUser.BLoggedOn())
                {
                    task.Fail(ErroCode.Fail);
                    continue;
                }
                // Slot 0 gets LocalID 1 and slot 2 gets LocalID 3; joining a filled slot
                // overwrites it with the same id.
                _slots[slot] = new LocalID(slot + 1);
                task.Result1 = _slots[slot];
                task.Complete(ErroCode.Ok);
            }
        }
    }
}
