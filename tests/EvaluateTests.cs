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
	}
}
