/*
 * Runs all save and load requests through one queue, which Update advances by at most one task per
 * frame. Each request is counted in savesPending or loadsPending from Save or Load until Finish,
 * and these counts back IsSaving and IsLoading. A StorageError while a PopUpUI is set keeps the
 * task in current behind a retry prompt and holds up the queue until the user answers. AbortThread
 * empties the queue at once.
 */
using System.Collections.Generic;
using CS.Platform.Systems;
using CS.Platform.Systems.Storage;
using CS.Platform.Systems.UI;
using CS.Platform.Utils;

namespace CS.Platform
{
    /// <summary>
    /// Saves and loads files for the game, one queued task per Update. Files go to StorageBase
    /// (the local disk), and also to StorageCloud for a task with Cloud set. When the storage
    /// itself fails and a PopUpUI is set, the user is asked whether to retry.
    /// </summary>
    public static class Storage
    {
        /// <summary>
        /// Pairs a request with its direction; save chooses Write or Read in Run and which counter
        /// Finish lowers.
        /// </summary>
        private class QueuedTask
        {
            public SingleStorageTask task;
            public bool save;
        }

        private static readonly Queue<QueuedTask> queue = new Queue<QueuedTask>();
        /// <summary>
        /// The task being run or waiting on a retry answer; it stays set across Updates only while
        /// a prompt is open or a retry is due.
        /// </summary>
        private static QueuedTask current;
        private static IDisplayTask retryPrompt;
        private static int savesPending;
        private static int loadsPending;

        public static IStorage StorageBase { get; set; }
        public static IStorage StorageCloud { get; set; }

        /// <summary>
        /// True from Save until that task finishes, including while a retry prompt is open.
        /// </summary>
        public static bool IsSaving => savesPending > 0;
        public static bool IsLoading => loadsPending > 0;

        public static void Save(SingleStorageTask task)
        {
            savesPending++;
            queue.Enqueue(new QueuedTask { task = task, save = true });
        }

        public static void Load(SingleStorageTask task)
        {
            loadsPending++;
            queue.Enqueue(new QueuedTask { task = task, save = false });
        }

        /// <summary>
        /// Ends the queue: with finishQueued the waiting tasks run now, without prompts;
        /// otherwise they fail.
        /// </summary>
        public static void AbortThread(bool finishQueued)
        {
            // Any open prompt is dropped, and the current task goes behind the waiting ones, so it
            // finishes last.
            retryPrompt = null;
            if (current != null)
            {
                queue.Enqueue(current);
                current = null;
            }
            while (queue.Count > 0)
            {
                QueuedTask queued = queue.Dequeue();
                // Every task is finished either way, and each Finish lowers its pending count.
                Finish(queued, finishQueued ? Run(queued) : ErroCode.Fail);
            }
        }

        internal static void Update()
        {
            if (retryPrompt != null)
            {
                // While the prompt is open the queue does not move.
                if (!retryPrompt.Closed)
                {
                    return;
                }
                bool retry = retryPrompt.Result;
                retryPrompt = null;
                UI.PopUpUI?.Closed();
                // Declining fails the task with StorageError; accepting keeps current, so the next
                // Update runs it again.
                if (!retry)
                {
                    Finish(current, ErroCode.StorageError);
                    current = null;
                }
                // A retry runs on the next Update.
                return;
            }
            if (current == null)
            {
                if (queue.Count == 0)
                {
                    return;
                }
                current = queue.Dequeue();
            }
            uint result = Run(current);
            // Only StorageError prompts: NotFound or Fail finish the task at once, and without a
            // PopUpUI a StorageError finishes it too.
            if (result == ErroCode.StorageError && UI.PopUpUI != null)
            {
                retryPrompt = new DisplayTask(Localisation.Localise(current.save ? "STORAGE_SAVE_RETRY" : "STORAGE_LOAD_RETRY", 0, null));
                UI.PopUpUI.Show(retryPrompt);
                return;
            }
            Finish(current, result);
            current = null;
        }

        private static uint Run(QueuedTask queued)
        {
            SingleStorageTask task = queued.task;
            // The cloud is used only when the task asks for it and a cloud storage is set.
            bool useCloud = task.Cloud && StorageCloud != null;
            if (StorageBase == null)
            {
                return ErroCode.StorageError;
            }
            if (queued.save)
            {
                uint written = StorageBase.Write(task.LocalID, task.File, task.Data);
                // The cloud is written only after the local write succeeds, and its result then
                // decides the task; a local failure is returned without touching the cloud.
                return written == ErroCode.Ok && useCloud ? StorageCloud.Write(task.LocalID, task.File, task.Data) : written;
            }
            uint read = StorageBase.Read(task.LocalID, task.File, out byte[] data);
            // The cloud is read only when the local file is missing; other local errors are
            // returned as they are.
            if (read == ErroCode.NotFound && useCloud)
            {
                read = StorageCloud.Read(task.LocalID, task.File, out data);
            }
            if (read == ErroCode.Ok)
            {
                // Data is replaced only on success, so a failed load keeps whatever the task
                // already held.
                task.Data = data;
            }
            return read;
        }

        private static void Finish(QueuedTask queued, uint result)
        {
            if (queued.save)
            {
                savesPending--;
            }
            else
            {
                loadsPending--;
            }
            // Ok completes the task; any other code fails it with that code.
            if (result == ErroCode.Ok)
            {
                queued.task.Complete(result);
            }
            else
            {
                queued.task.Fail(result);
            }
        }
    }
}
