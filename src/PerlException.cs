using System;

namespace PerlRuntime {
	/// <summary>
	/// A Perl error. Its stack trace starts with the Perl location, when Perl gave one.
	/// </summary>
	public class PerlException: ApplicationException {
		private string perl_point;

		public PerlException(string message, string perl_point): base(message) {
			this.perl_point = perl_point;
		}

		public override string StackTrace {
			get {
				string trace = base.StackTrace;
				if (perl_point.Length == 0) return trace;
				if (trace == null) return perl_point;
				return perl_point + Environment.NewLine + trace;
			}
		}
	}
}
