/*
 * Reads a native Perl array through Perl58NH90 exports, using the interpreter handle and the
 * address that the base SV keeps; each element read becomes a new owned SV.
 */
using System;
using System.Collections;
using System.Runtime.InteropServices;

namespace PerlRuntime {
	/// <summary>
	/// A Perl array. Its elements are SVs that the caller owns.
	/// </summary>
	public class AV: SV, IEnumerable {
		[DllImport("Perl58NH90")]
		private static extern int av_count_(int perl, int av);

		[DllImport("Perl58NH90")]
		private static extern int av_fetch_(int perl, int av, int i);

		public AV(Interpreter interp, int av, bool owned): base(interp, av, owned) {
		}

		public int Count {
			get {
				return av_count_(interp.perl, Address);
			}
		}

		public SV this[int i] {
			get {
				return new SV(interp, av_fetch_(interp.perl, Address, i), true);
			}
		}

		public IEnumerator GetEnumerator() {
			// Count is read once, so elements added during the enumeration are not visited.
			int count = Count;
			for (int i = 0; i < count; i++) yield return this[i];
		}
	}
}
