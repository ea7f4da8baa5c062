/*
 * Hands out reusable enumerators over a sequence instead of allocating a new one for each foreach.
 * The source is turned into a ResettableEnumerable once. A pool array holds Enumerator wrappers,
 * and GetEnumerator claims the first slot whose retained flag is clear, creating the wrapper if
 * the slot is empty and growing the array when every slot is taken. Disposing a wrapper, as
 * foreach does at the end, passes its inner enumerator to the source's Reset and clears the flag
 * so the slot can be claimed again. The generic subclass points the pool's virtual hooks at its
 * own typed array, and the prestepped types return an enumerator already moved by one.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Syvebex.Common {
  public class PooledEnumerable : IEnumerable {
    /// <summary>
    /// Pool slot wrapping one enumerator of the shared source; retained stays true from the moment
    /// RetainEnumerator hands it out until Dispose gives it back.
    /// </summary>
    protected class Enumerator : IDisposable, IEnumerator {
      private static readonly object normalResetPoint    = ((object) 0);
      private static readonly object prestepResetPoint   = ((object) 1);

      private readonly PooledEnumerable owner;
      public readonly  IEnumerator      enumerator;
      public           bool             retained;

      public Enumerator(PooledEnumerable owner) {
        this.owner      = owner;
        // The inner enumerator is obtained once here and reused by every later claim of this slot,
        // with only a Reset between uses.
        this.enumerator = owner.enumerable.GetEnumerator();
      }

      /// <summary>
      /// Lets a subclass supply the inner enumerator itself instead of asking the owner's source
      /// for one.
      /// </summary>
      protected Enumerator(PooledEnumerable owner, IEnumerator enumerator) {
        this.owner      = owner;
        this.enumerator = enumerator;
      }

      object IEnumerator.Current {
        get { return enumerator.Current; }
      }

      bool IEnumerator.MoveNext() {
        return enumerator.MoveNext();
      }

      public void Reset() {
        enumerator.Reset();
      }

      /// <summary>
      /// Releasing only while retained makes a second Dispose of the same wrapper a no-op, because
      /// the first one clears the flag; with disposing false nothing is released.
      /// </summary>
      protected virtual void Dispose(bool disposing) {
        if (retained) {
          if (disposing)
            owner.ReleaseFrame(this);
        }
      }

      void IDisposable.Dispose() {
        Dispose(true);
      }
    }

    /// <summary>
    /// Source wrapped by GetResettable(false); ReleaseFrame hands enumerators back to it before
    /// their slot is reused.
    /// </summary>
    private readonly ResettableEnumerable enumerable;
    protected readonly     bool                   preallocate;
    private                Enumerator[]           enumerators;

    /// <summary>
    /// cap is the starting pool size; with preallocate every slot gets its wrapper now, otherwise
    /// slots stay null and RetainEnumerator fills them on first use.
    /// </summary>
    public PooledEnumerable(IEnumerable enumerable, int cap = 1, bool preallocate = true) {
      this.enumerable  = enumerable.GetResettable(false);
      this.preallocate = preallocate;
      this.enumerators = new Enumerator[cap];
      if (preallocate) {
        for (int i = 0; i < cap; i++) {
          this.enumerators[i] = new Enumerator(this);
        }
      }
    }

    /// <summary>
    /// Leaves the pool array unset, for subclasses that keep their own array and override the
    /// count, get, create and expand hooks.
    /// </summary>
    protected PooledEnumerable(IEnumerable enumerable, bool preallocate = true) {
      this.enumerable  = enumerable.GetResettable(false);
      this.preallocate = preallocate;
    }

    public IEnumerator GetEnumerator() {
      // Goes through the virtual index lookup so a subclass's pool is the one used.
      return GetEnumerator(RetainEnumerator());
    }

    /// <summary>
    /// Returns the index of the slot it marked retained. A null slot counts as free and is filled
    /// on the spot, and a retained one is skipped. When the scan finds nothing, i equals the old
    /// count, which is the first slot added by growing.
    /// </summary>
    protected int RetainEnumerator() {
      int i     = 0;
      int count = GetEnumeratorsCount();
      Enumerator enumerator;
      for (; i < count; i++) {
        enumerator = GetEnumerator(i);
        if (enumerator == null)
          enumerator = CreateEnumerator(i);
        else if (enumerator.retained)
          continue;
        goto foundEnumerator;
      }

      // If no free enumerators are found, force a grow
      ExpandPool(count = Mathf.CeilToInt(count * 1.5f));
      enumerator = CreateEnumerator(i);
      if (preallocate)
        for (int j = i + 1; j < count; j++) {
          CreateEnumerator(j);
        }

      // The found path and the grown path meet here so the flag is set in one place.
      foundEnumerator:
      enumerator.retained = true;
      return i;
    }

    protected virtual int GetEnumeratorsCount() {
      return enumerators.Length;
    }

    protected virtual Enumerator GetEnumerator(int i) {
      return enumerators[i];
    }
    protected virtual Enumerator CreateEnumerator(int i) {
      return enumerators[i] = new Enumerator(this);
    }

    protected virtual void ExpandPool(int newSize) {
      Array.Resize(ref enumerators, newSize);
    }

    /// <summary>
    /// Called from the wrapper's Dispose; the source's Reset runs before the flag is cleared, so
    /// the slot cannot be claimed again until that call is done.
    /// </summary>
    private void ReleaseFrame(Enumerator frame) {
      enumerable.Reset(frame.enumerator);
      frame.retained = false;
    }
  }

  public partial class PooledEnumerable<T> : PooledEnumerable, IEnumerable<T> {
    protected new partial class Enumerator : PooledEnumerable.Enumerator, IDisposable, IEnumerator<T> {
      /// <summary>
      /// Typed field that hides the base field of the same name and is read by the typed Current;
      /// the non-generic members still use the base field.
      /// </summary>
      public readonly IEnumerator<T> enumerator;

      T IEnumerator<T>.Current {
        get { return enumerator.Current; }
      }
    }

    private readonly ResettableEnumerable<T> enumerable;
    /// <summary>
    /// The overrides below make the base RetainEnumerator read, fill and grow this typed array.
    /// </summary>
    private          Enumerator[]            enumerators;

    public new IEnumerator<T> GetEnumerator() {
      // The claimed slot is returned directly as IEnumerator<T>; disposing it releases it as in
      // the base class.
      return enumerators[RetainEnumerator()];
    }

    protected override int GetEnumeratorsCount() {
      return enumerators.Length;
    }

    protected override PooledEnumerable.Enumerator GetEnumerator(int i) {
      return enumerators[i];
    }
    protected override PooledEnumerable.Enumerator CreateEnumerator(int i) {
      return enumerators[i] = new Enumerator(this, null);
    }

    protected override void ExpandPool(int newSize) {
      Array.Resize(ref enumerators, newSize);
    }
  }

  /// <summary>
  /// Returns enumerators that have already been moved once, so Current holds the first element as
  /// soon as GetEnumerator returns.
  /// </summary>
  public class PresteppedEnumerable : IEnumerable {
    private readonly IEnumerable enumerable;

    public PresteppedEnumerable(IEnumerable enumerable) {
      this.enumerable = enumerable;
    }

    public IEnumerator GetEnumerator() {
      var enumerator = enumerable.GetEnumerator();
      // The result of this MoveNext is dropped, so for an empty source the enumerator comes back
      // already past its end. A foreach over this type calls MoveNext again before reading, so it
      // starts at the second element.
      enumerator.MoveNext();
      return enumerator;
    }
  }

  public class PresteppedEnumerable<T> : PresteppedEnumerable, IEnumerable<T> {
    private readonly IEnumerable<T> enumerable;

    /// <summary>
    /// The base gets the same source so non-generic enumeration steps the same way.
    /// </summary>
    public PresteppedEnumerable(IEnumerable<T> enumerable) : base(enumerable) {
      this.enumerable = enumerable;
    }

    public new IEnumerator<T> GetEnumerator() {
      var enumerator = enumerable.GetEnumerator();
      enumerator.MoveNext();
      return enumerator;
    }
  }
}
