using System;
using PerlRuntime;

namespace PerlRuntime.Tests {
	/// <summary>
	/// The test assembly as a host program: the start tests run it in a process of its own.
	/// </summary>
	public static class Host {
		public static int Main(string[] args) {
			Interpreter interp = null;
			new Interpreter(ref interp, args, Array.IndexOf(args, "--debug") >= 0);
			Console.WriteLine("exit status " + Environment.ExitCode + (interp.IsAlive ? ", alive" : ""));
			return Environment.ExitCode;
		}
	}
}
