using System;
using System.Collections.Generic;
using System.Threading;
using CS.Platform.Systems;

namespace CS.Platform
{
    /// <summary>
    /// Runs the platform layer. All of its work happens in Update, which the game calls once a
    /// frame, so tasks started in one frame complete in a later one and every callback runs on
    /// the game's thread. There is no worker thread: the "off-thread" updates run in Update too.
    /// </summary>
    public static class Core
    {
        private static readonly List<IPlatformCore> runningCores = new List<IPlatformCore>();
        private static readonly List<KeyValuePair<IPlatformCore, TaskResult<bool>>> startingCores = new List<KeyValuePair<IPlatformCore, TaskResult<bool>>>();
        private static readonly List<object> addons = new List<object>();
        private static readonly List<Action> offThreadUpdates = new List<Action>();
        private static readonly Queue<Action> mainThreadActions = new Queue<Action>();

        public static IPlatformCore MainCore { get; set; }

        /// <summary>
        /// Starts core on the next Update. The task's Result is whether it started; onComplete
        /// (may be null) is added to the task's OnComplete. priority is not used, as there is no
        /// worker thread.
        /// </summary>
        public static TaskResult<bool> Initialize(IPlatformCore core, Action<TaskResult<bool>> onComplete, ThreadPriority priority)
        {
            var task = new TaskResult<bool>();
            if (onComplete != null)
            {
                task.OnComplete += onComplete;
            }
            startingCores.Add(new KeyValuePair<IPlatformCore, TaskResult<bool>>(core, task));
            return task;
        }

        public static void Terminate(IPlatformCore core)
        {
            if (runningCores.Remove(core))
            {
                core.Terminate();
            }
            if (MainCore == core)
            {
                MainCore = null;
            }
        }

        /// <summary>
        /// Registers an addon; the systems look through the addons for the interfaces they serve,
        /// e.g. IProgressionAddon.
        /// </summary>
        public static void AddAddon(object addon)
        {
            addons.Add(addon);
        }

        public static IEnumerable<T> GetAddons<T>()
        {
            foreach (object addon in addons.ToArray())
            {
                if (addon is T typed)
                {
                    yield return typed;
                }
            }
        }

        /// <summary>
        /// Runs action at the end of the next Update.
        /// </summary>
        public static void AddMainThreadAction(Action action)
        {
            lock (mainThreadActions)
            {
                mainThreadActions.Enqueue(action);
            }
        }

        public static void AddOffThreadUpdate(Action update)
        {
            offThreadUpdates.Add(update);
        }

        public static void RemoveOffThreadUpdate(Action update)
        {
            offThreadUpdates.Remove(update);
        }

        public static void Update()
        {
            if (startingCores.Count > 0)
            {
                // Copied first: a completion handler may start or add more.
                var starting = startingCores.ToArray();
                startingCores.Clear();
                foreach (var pair in starting)
                {
                    bool started = pair.Key.Initialize();
                    pair.Value.Result = started;
                    if (started)
                    {
                        runningCores.Add(pair.Key);
                        pair.Value.Complete(ErroCode.Ok);
                    }
                    else
                    {
                        pair.Value.Fail(ErroCode.Fail);
                    }
                }
            }
            foreach (IPlatformCore core in runningCores.ToArray())
            {
                core.Update();
            }
            foreach (Action update in offThreadUpdates.ToArray())
            {
                update();
            }
            Users.Update();
            Storage.Update();
            Progression.Update();

            // Only the actions queued before this point run now; ones they queue wait a frame.
            int count;
            lock (mainThreadActions)
            {
                count = mainThreadActions.Count;
            }
            for (int i = 0; i < count; i++)
            {
                Action action;
                lock (mainThreadActions)
                {
                    action = mainThreadActions.Dequeue();
                }
                action();
            }
        }
    }
}
