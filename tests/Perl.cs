using System;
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

		public static object Value(string code) {
			using (SV sv = Eval(code)) {
				return sv == null ? null : sv.ToObject();
			}
		}
	}
}
