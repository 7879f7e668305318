/*
 * Starts the test assembly as a separate mono process running Host.Main, reads what it prints and
 * checks its exit status. The script sees its arguments and sets the status, status 254 ends the
 * process before Host prints, and --debug runs the Perl debugger.
 */
using System;
using System.Diagnostics;
using Xunit;

namespace PerlRuntime.Tests {
	public class StartTests {
		/// <summary>
		/// Runs Host.Main in a process of its own, with standard error sent to standard output.
		/// </summary>
		private static string Run(string args, out int status) {
			ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + typeof(Host).Assembly.Location + "\" --err2out " + args);
			info.UseShellExecute = false;
			info.RedirectStandardOutput = true;
			// NonStop makes the Perl debugger run without waiting for commands, so the --debug run
			// ends on its own.
			info.EnvironmentVariables["PERLDB_OPTS"] = "NonStop";
			using (Process process = Process.Start(info)) {
				string output = process.StandardOutput.ReadToEnd();
				process.WaitForExit();
				status = process.ExitCode;
				return output;
			}
		}

		[Fact]
		public void StartRunsTheScriptWithItsArguments() {
			int status;
			Assert.Equal("to standard error\nARGV: --err2out one exit 3\nexit status 3, alive\n", Run("one exit 3", out status));
			Assert.Equal(3, status);
			Assert.True(Perl.Interp.IsAlive);
		}

		[Fact]
		public void ExitStatus254EndsTheProcess() {
			int status;
			Assert.Equal("to standard error\nARGV: --err2out exit 254\n", Run("exit 254", out status));
			Assert.Equal(254, status);
		}

		[Fact]
		public void DebugRunsTheScriptUnderThePerlDebugger() {
			int status;
			Assert.Contains("debugger\nexit status 0", Run("--debug", out status));
		}
	}
}
