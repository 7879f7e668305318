using System;
using PerlRuntime;

namespace Example {
	/// <summary>
	/// Starts example.pl with the program's arguments, calls one of its subs, and shows a Perl
	/// error.
	/// </summary>
	public static class Program {
		public static int Main(string[] args) {
			Interpreter perl = null;
			new Interpreter(ref perl, args, false);

			Exception e;
			perl.pushmark();
			perl.pushstr("world");
			perl.pushobj(2);
			using (SV greeting = perl.callobj(false, "greet", out e)) {
				Console.WriteLine("greet returned: " + (string) greeting);
			}

			try {
				perl.eval("die 'something went wrong'");
			} catch (PerlException error) {
				Console.WriteLine("Perl error: " + error.Message);
				Console.WriteLine(error.StackTrace.Split('\n')[0]);
			}
			return Environment.ExitCode;
		}
	}
}
