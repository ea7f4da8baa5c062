/*
 * Pairs a SaveLoadResult with an optional Stream; the implicit conversions let a bare result be
 * used wherever a LoadResult is expected, and the reverse.
 */
using System.IO;

namespace Syvebex.Common {

	public struct LoadResult {

		public SaveLoadResult result;
		public Stream stream;

		public LoadResult(SaveLoadResult result, Stream stream = null) {
			this.result = result;
			this.stream = stream;
		}

		public static implicit operator LoadResult(SaveLoadResult result) {
			return new LoadResult(result);
		}

		public static implicit operator SaveLoadResult(LoadResult lr) {
			return lr.result;
		}

		/// <summary>
		/// Adds the flags to a copy of l and keeps its stream.
		/// </summary>
		public static LoadResult operator |(LoadResult l, SaveLoadResult r) {
			l.result |= r;
			return l;
		}

	}

}
