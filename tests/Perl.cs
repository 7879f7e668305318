using System;
using System.Threading;
using PerlRuntime;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PerlRuntime.Tests {
	/// <summary>
	/// The one interpreter that the tests share, running test.pl with no arguments.
	/// </summary>
	public static class Perl {
		public static readonly Interpreter Interp = Start();

		private static Interpreter Start() {
			Interpreter interp = null;
			new Interpreter(ref interp, new string[0], false);
			return interp;
		}

		/// <summary>
		/// The value of Perl code, through test.pl's value sub, as an owned SV.
		/// </summary>
		public static SV Eval(string code) {
			Exception e;
			Interp.pushmark();
			Interp.pushstr(code);
			SV sv = Interp.callobj(false, "value", out e);
			if (e != null) throw e;
			return sv;
		}

		/// <summary>
		/// Runs f on a thread of its own, so that no stale reference to what it made stays on the
		/// stack that the garbage collector scans.
		/// </summary>
		public static T OnItsOwnThread<T>(Func<T> f) {
			T result = default(T);
			Thread thread = new Thread(() => result = f());
			thread.Start();
			thread.Join();
			return result;
		}

		public static object Value(string code) {
			using (SV sv = Eval(code)) {
				return sv == null ? null : sv.ToObject();
			}
		}
	}
}
