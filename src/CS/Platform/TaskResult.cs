using System;

namespace CS.Platform
{
    /// <summary>
    /// An operation that finishes later, usually on a following frame. It completes once: the
    /// first Complete or Fail sets the result code and raises OnComplete; later calls are ignored.
    /// </summary>
    public class TaskResult
    {
        private bool failed;

        public bool IsComplete { get; private set; }
        public bool IsSuccessful => IsComplete && !failed;
        public bool IsFail => IsComplete && failed;
        /// <summary>
        /// The code given to Complete or Fail; ErroCode.Ok on success.
        /// </summary>
        public uint SystemResult { get; private set; }

        public void Complete(uint code)
        {
            Finish(code, false);
        }

        public void Fail(uint code)
        {
            Finish(code, true);
        }

        private void Finish(uint code, bool fail)
        {
            if (IsComplete)
            {
                return;
            }
            SystemResult = code;
            failed = fail;
            IsComplete = true;
            RaiseOnComplete();
        }

        protected virtual void RaiseOnComplete()
        {
        }
    }

    public class TaskResult<T> : TaskResult
    {
        public T Result { get; set; }
        public event Action<TaskResult<T>> OnComplete;

        protected override void RaiseOnComplete()
        {
            OnComplete?.Invoke(this);
        }
    }

    public class TaskResult<T1, T2> : TaskResult
    {
        public T1 Result1 { get; set; }
        public T2 Result2 { get; set; }
        public event Action<TaskResult<T1, T2>> OnComplete;

        protected override void RaiseOnComplete()
        {
            OnComplete?.Invoke(this);
        }
    }

    public class TaskResult<T1, T2, T3> : TaskResult
    {
        public T1 Result1 { get; set; }
        public T2 Result2 { get; set; }
        public T3 Result3 { get; set; }
        public event Action<TaskResult<T1, T2, T3>> OnComplete;

        protected override void RaiseOnComplete()
        {
            OnComplete?.Invoke(this);
        }
    }
}
