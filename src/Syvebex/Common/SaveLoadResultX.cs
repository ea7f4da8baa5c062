namespace Syvebex.Common {
	/// <summary>
	/// This class adds extension methods to SaveLoadResult.
	/// </summary>
	public static class SaveLoadResultX {

		/// <summary>
		/// Returns if a result is equal to any specified result(s).
		/// </summary>
		public static bool Is(this SaveLoadResult res, SaveLoadResult check1, SaveLoadResult check2 = SaveLoadResult.None, SaveLoadResult check3 = SaveLoadResult.None) {
			// Tests for any shared flag bit, not equality, so a result holding several flags
			// matches each one. Unused checks default to None.
			return (res & (check1 | check2 | check3)) != 0;
		}
		/// <summary>
		/// Returns if a result is equal to any specified result(s).
		/// </summary>
		public static bool ResultedIn(this SaveLoadResult res, SaveLoadResult check1, SaveLoadResult check2 = SaveLoadResult.None, SaveLoadResult check3 = SaveLoadResult.None) {
			return Is(res, check1, check2, check3);
		}
		/// <summary>
		/// Returns if a result is successful, whether it completed, or is pending to complete.
		/// </summary>
		public static bool Succeeded(this SaveLoadResult res) {
			// Only the Success flag is tested; Pending is not looked at.
			return Is(res, SaveLoadResult.Success);
		}
		/// <summary>
		/// Returns if a result is successful, whether it completed, or is pending to complete.
		/// </summary>
		public static bool IsSuccess(this SaveLoadResult res) {
			return Is(res, SaveLoadResult.Success);
		}
		/// <summary>
		/// Returns if a result has failed.
		/// </summary>
		public static bool Failed(this SaveLoadResult res) {
			return Is(res, SaveLoadResult.Failure);
		}
		/// <summary>
		/// Returns if a result has failed.
		/// </summary>
		public static bool IsFailure(this SaveLoadResult res) {
			return Is(res, SaveLoadResult.Failure);
		}
		/// <summary>
		/// Returns if a result has failed and its failure was listed as corrupted data.
		/// <para>Mostly just a convenience, since `!result.Failed()` doesn't make too much sense alone.</para>
		/// </summary>
		public static bool IsCorrupted(this SaveLoadResult res) {
			// True only when both the Failure and CorruptedData flags are set.
			return Is(res, SaveLoadResult.Failure) && Is(res, SaveLoadResult.CorruptedData);
		}
		/// <summary>
		/// Returns if a result is pending, presumably for future completion.
		/// </summary>
		public static bool IsPending(this SaveLoadResult res) {
			return Is(res, SaveLoadResult.Pending);
		}
		/// <summary>
		/// Returns if a result is None.
		/// </summary>
		public static bool IsNone(this SaveLoadResult res) {
			// Unlike the other checks, this compares the whole value.
			return res == SaveLoadResult.None;
		}
		/// <summary>
		/// Returns if a result is not Pending and not None, and can be assumed as existing.
		/// </summary>
		public static bool Exists(this SaveLoadResult res) {
			// Same test as Completed: a Failure without Pending also counts as existing.
			return !IsPending(res) && !IsNone(res);
		}
		/// <summary>
		/// Returns if a result did not complete.
		/// <para>Mostly just a convenience, since `!result.Completed()` doesn't make too much sense alone.</para>
		/// </summary>
		public static bool DidNotComplete(this SaveLoadResult res) {
			// Same test as IsPending and WillCompleteLater.
			return Is(res, SaveLoadResult.Pending);
		}
		/// <summary>
		/// Returns if a result labled `Pending` will later complete.
		/// <para>Mostly just a convenience, since `!result.WillCompleteLater()` doesn't make too much sense alone.</para>
		/// </summary>
		public static bool WillCompleteLater(this SaveLoadResult res) {
			return Is(res, SaveLoadResult.Pending);
		}
		/// <summary>
		/// Returns if a result is success or failure, and can be assumed as completed, or to be completed.
		/// </summary>
		public static bool Completed(this SaveLoadResult res) {
			return !IsPending(res) && !IsNone(res);
		}


	}

}
