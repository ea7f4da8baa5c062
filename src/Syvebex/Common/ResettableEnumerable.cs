/*
 * Wraps an enumerable so that its enumerators can be rewound. On the first GetEnumerator,
 * reflection finds the iterator's <>1__state field and saves its value. Reset writes that value
 * back into an enumerator's iterator, so the next MoveNext continues from the saved point; with
 * stepAfterReset it then advances once more. The generic subclass adds a typed Current and
 * IEnumerator<T> on top of the same mechanism.
 */
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace Syvebex.Common {
	/// <summary>
	/// An enumerable that will reset/replay to the state it was in right after receiving it's first yield value.
	/// </summary>
	public class ResettableEnumerable : IEnumerable {

		private readonly IEnumerable enumerable;
		/// <summary>
		/// Shared by every enumerator from this instance; it is looked up and read only once, from
		/// the first enumerator's iterator.
		/// </summary>
		protected FieldInfo sourcePC;
		protected object resetPoint;
		protected readonly bool stepAfterReset;

		public ResettableEnumerable(IEnumerable enumerable, bool stepAfterReset = false) {
			this.enumerable = enumerable;
			this.stepAfterReset = stepAfterReset;
		}

		public IResettableEnumerator GetEnumerator() {
			Enumerator enumerator = new Enumerator(this);
			SetUp(enumerator);
			return enumerator;
		}

		protected void SetUp(Enumerator enumerator) {
			if (sourcePC == null) {
				sourcePC = enumerator.enumerator.GetType().GetField(
					"<>1__state",
					BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public
				);
				// Read before any MoveNext, so it records the iterator's state as first handed
				// out.
				resetPoint = sourcePC.GetValue(enumerator.enumerator);
			}
			// With stepAfterReset, each new or reset enumerator has already advanced one item, so
			// Current can be read without calling MoveNext first.
			if (stepAfterReset) {
				enumerator.MoveNext();
			}
		}

		IEnumerator IEnumerable.GetEnumerator() {
			return GetEnumerator();
		}

		public bool Reset(IEnumerator enumerator) {
			// Enumerators this class did not create are left alone, and false is returned.
			if (!(enumerator is Enumerator resettable)) {
				return false;
			}
			Reset(resettable);
			return true;
		}

		private void Reset(Enumerator resettable) {
			// Only the state field is rewritten; the iterator's other fields keep their values.
			sourcePC.SetValue(resettable.enumerator, resetPoint);
			if (stepAfterReset) {
				resettable.enumerator.MoveNext();
			}
		}

		protected class Enumerator : IResettableEnumerator {

			public readonly IEnumerator enumerator;
			private readonly ResettableEnumerable enumerable;

			public Enumerator(ResettableEnumerable enumerable, IEnumerator enumerator = null) {
				this.enumerable = enumerable;
				this.enumerator = enumerator ?? enumerable.enumerable.GetEnumerator();
			}


			public object Current => enumerator.Current;

			/// <summary>
			/// Resets before returning itself, so enumerating it again replays from the reset
			/// point.
			/// </summary>
			public IEnumerator GetEnumerator() {
				Reset();
				return this;
			}

			public bool MoveNext() {
				return enumerator.MoveNext();
			}

			public void Reset() {
				enumerable.Reset(this);
			}

		}

	}

	/// <summary>
	/// An enumerable that will reset/replay to the state it was in right after receiving it's first yield value.
	/// </summary>
	public class ResettableEnumerable<T> : ResettableEnumerable, IEnumerable<T>, IEnumerable {

		private readonly IEnumerable<T> enumerable;

		public ResettableEnumerable(IEnumerable<T> enumerable, bool stepAfterReset = false) : base(enumerable, stepAfterReset) {
			this.enumerable = enumerable;
		}

		public new IResettableEnumerator<T> GetEnumerator() {
			Enumerator enumerator = new Enumerator(this);
			SetUp(enumerator);
			return enumerator;
		}

		IEnumerator<T> IEnumerable<T>.GetEnumerator() {
			return GetEnumerator();
		}

		private class Enumerator : ResettableEnumerable.Enumerator, IResettableEnumerator<T> {

			public readonly IEnumerator<T> enumerator;
			private readonly ResettableEnumerable<T> enumerable;

			/// <summary>
			/// The base field and this field hold the same iterator object, so a reset through the
			/// base also changes what Current returns here.
			/// </summary>
			public Enumerator(ResettableEnumerable<T> enumerable, IEnumerator<T> enumerator = null) : base(enumerable, enumerator = enumerable.enumerable.GetEnumerator()) {
				this.enumerable = enumerable;
				this.enumerator = enumerator;
			}

			public new T Current => enumerator.Current;

			public void Dispose() {}

			public new IEnumerator<T> GetEnumerator() {
				Reset();
				return this;
			}
		}

	}

}
