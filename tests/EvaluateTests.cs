/*
 * Tests eval on the shared interpreter: a die throws a PerlException whose trace starts at the
 * Perl line, and the out form hands the error back instead.
 */
using System;
using PerlRuntime;
using Xunit;

namespace PerlRuntime.Tests {
	public class EvaluateTests {
		[Fact]
		public void EvalRunsPerlCode() {
			Perl.Interp.eval("our $answer = 6 * 7;");
			Assert.Equal(42, Perl.Value("$main::answer"));
		}

		[Fact]
		public void DieBecomesAPerlExceptionThatStartsAtThePerlLocation() {
			PerlException e = Assert.Throws<PerlException>(() => Perl.Interp.eval("\n die 'oops'"));
			Assert.Equal("oops", e.Message);
			Assert.Matches(@"^   at unknown in \(eval \d+\):line 2\n +at ", e.StackTrace);
		}

		[Fact]
		public void EvalWithAnOutErrorThrowsNothing() {
			Exception e;
			Perl.Interp.eval("die \"no location\\n\"", out e);
			Assert.IsType<PerlException>(e);
			Assert.Equal("no location\n", e.Message);
			// A message ending in a newline gets no Perl location, and an exception that was never
			// thrown has no trace.
			Assert.Null(e.StackTrace);
			Perl.Interp.eval("1", out e);
			Assert.Null(e);
		}
	}
}
