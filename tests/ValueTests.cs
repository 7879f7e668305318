/*
 * Tests reading Perl values from .NET: ToObject's mapping of each kind, the SV and AV readers,
 * typed conversions from GetToObjectDelegate, and the error on disposing an SV twice.
 */
using System;
using PerlRuntime;
using Xunit;

namespace PerlRuntime.Tests {
	public class ValueTests {
		[Fact]
		public void ToObjectGivesTheDotNetValue() {
			Assert.Null(Perl.Value("undef"));
			Assert.Equal(-7, Perl.Value("-7"));
			// 1 << 40 is beyond int range, so ToObject gives a long.
			Assert.Equal(1L << 40, Perl.Value("1 << 40"));
			Assert.Equal(2.5, Perl.Value("5 / 2"));
			Assert.Equal("h\u00e9llo \U0001F600", Perl.Value("\"h\\x{e9}llo \\x{1F600}\""));
			AV av = (AV) Perl.Value("[1, 'two']");
			Assert.Equal(new object[] { 1, "two" }, new object[] { av[0].ToObject(), av[1].ToObject() });
			// A blessed hash that is not a PerlNET object comes back as the same SV.
			using (SV sv = Perl.Eval("bless {}, 'Thing'")) Assert.Same(sv, sv.ToObject());
		}

		[Fact]
		public void SVsReadPerlValues() {
			using (SV sv = Perl.Eval("'12.5'")) {
				Assert.Equal("12.5", (string) sv);
				// '12.5' reads as 12 through the integer getters and as 12.5 as a number.
				Assert.Equal(12, sv.ToInt32());
				Assert.Equal(12L, Perl.Interp.sv_2i64(sv.Address));
				Assert.Equal(12.5, Perl.Interp.sv_2nv(sv.Address));
				Assert.True(Perl.Interp.sv_2bool(sv.Address));
			}
			using (SV sv = Perl.Eval("[10, 20]"))
			using (AV av = (AV) sv.RV) {
				Assert.Equal(2, av.Count);
				Assert.Equal(20, av[1].ToInt32());
			}
		}

		[Fact]
		public void GetToObjectDelegateYieldsTheTypeAskedFor() {
			using (SV sv = Perl.Eval("'3'")) {
				Assert.Equal((byte) 3, SV.GetToObjectDelegate(typeof(byte))(sv));
				Assert.Equal(3f, SV.GetToObjectDelegate(typeof(float))(sv));
				Assert.Equal(true, SV.GetToObjectDelegate(typeof(bool))(sv));
				Assert.Equal("3", SV.GetToObjectDelegate(typeof(object))(sv));
				object day = SV.GetToObjectDelegate(typeof(DayOfWeek))(sv);
				// For an enum type the delegate gives the underlying int 3, not a DayOfWeek;
				// Interpreter.convert makes it Wednesday.
				Assert.Equal(3, day);
				Assert.Equal(DayOfWeek.Wednesday, Interpreter.convert(typeof(DayOfWeek), day));
			}
		}

		[Fact]
		public void ASecondFreeThrows() {
			SV sv = Perl.Eval("1");
			sv.Dispose();
			Assert.Equal("Freeing already freed SV", Assert.Throws<ApplicationException>(() => sv.Dispose()).Message);
		}
	}
}
