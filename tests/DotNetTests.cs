/*
 * Tests Perl code driving .NET through the PerlNET subs: building objects, resolving types,
 * calling methods, reading and writing members and arrays, the .NET exceptions that failures
 * raise, and how objects behave as Perl truth, numbers and strings. Sample supplies a static
 * field, an instance field, an enum property and an overload pair.
 */
using System;
using Xunit;

namespace PerlRuntime.Tests {
	public class Sample {
		public static int Count;
		public int Number;
		private DayOfWeek day;

		public DayOfWeek Day {
			get { return day; }
			set { day = value; }
		}

		public static string Which(string s) {
			return "string";
		}

		public static string Which(Version v) {
			return "Version";
		}
	}

	public class DotNetTests {
		private static string Fails(string code) {
			return Assert.ThrowsAny<Exception>(() => Perl.Value(code)).Message;
		}

		/// <summary>
		/// Hands a new object to Perl, which lets it go when the call returns.
		/// </summary>
		private static WeakReference HandedToPerl() {
			object o = new object();
			Exception e;
			Perl.Interp.pushmark();
			Perl.Interp.pushobj(o);
			Perl.Interp.callvoid(false, "describe", out e);
			// Only the weak reference leaves this method, so nothing in .NET keeps o alive
			// afterwards.
			return new WeakReference(o);
		}

		[Fact]
		public void PerlUsesDotNetObjects() {
			Assert.Equal("abc!", Perl.Value("my $sb = PerlNET::ctor('System.Text.StringBuilder', 'abc'); PerlNET::call($sb, 'Append', '!'); \"$sb\""));
		}

		[Fact]
		public void TypesAreFoundByFullNameOrUnderTheDeclaredNamespaces() {
			Assert.Equal(typeof(Sample), Perl.Value("PerlNET::typeof('PerlRuntime.Tests.Sample')"));
			// Inside package Short, use PerlNET with namespace names lets the bare name
			// StringBuilder resolve; without them the next line fails.
			Assert.Equal(typeof(System.Text.StringBuilder), Perl.Value("package Short; use PerlNET qw(System.IO System.Text); PerlNET::typeof('StringBuilder')"));
			Assert.Equal("Can't locate type StringBuilder", Fails("PerlNET::typeof('StringBuilder')"));
		}

		[Fact]
		public void MembersAreCalledFetchedAndStored() {
			// The string '41' and the number 5 are converted to int and DayOfWeek.Friday; the
			// static Count gets 2.0 and reads back as int 2.
			Perl.Value("our $s = PerlNET::ctor('PerlRuntime.Tests.Sample'); PerlNET::prop_store($s, 'Number', '41'); PerlNET::prop_store($s, 'Day', 5)");
			Perl.Value("PerlNET::prop_store_static('PerlRuntime.Tests.Sample', 'Count', 2.0)");
			Assert.Equal(41, Perl.Value("PerlNET::prop_fetch($s, 'Number')"));
			Assert.Equal(41, Perl.Value("PerlNET::call($s, 'Number')"));
			Assert.Equal(DayOfWeek.Friday, Perl.Value("PerlNET::call($s, 'Day')"));
			Assert.Equal(2, Perl.Value("PerlNET::prop_fetch_static('PerlRuntime.Tests.Sample', 'Count')"));
			Assert.Equal(DayOfWeek.Monday, Perl.Value("PerlNET::enum_value('System.DayOfWeek', 'Monday')"));
			// PerlNET::null turns a type name into a typed null, so the overload is chosen by that
			// type: Version first, then string.
			Assert.Equal("Version string", Perl.Value("join ' ', map { PerlNET::call_static('PerlRuntime.Tests.Sample', 'Which', PerlNET::null($_)) } 'System.Version', 'System.String'"));
			// Builds a delegate from a target and a method name; invoking it calls ToString on the
			// StringBuilder.
			Func<string> f = (Func<string>) Perl.Value("PerlNET::ctor('System.Func`1[System.String]', PerlNET::ctor('System.Text.StringBuilder', 'x'), 'ToString')");
			Assert.Equal("x", f());
		}

		[Fact]
		public void FailuresDieWithTheDotNetException() {
			Perl.Value("our $sample = PerlNET::ctor('PerlRuntime.Tests.Sample')");
			// Within Perl the .NET exception lands in $@ as a PerlNET::Object; from .NET, eval
			// throws an exact ApplicationException and, for Int32.Parse('x'), a FormatException.
			Assert.Equal("PerlNET::Object", Perl.Value("eval { PerlNET::typeof('NoSuch') }; ref $@"));
			Assert.Equal("Can't locate type NoSuch", Assert.Throws<ApplicationException>(() => Perl.Interp.eval("PerlNET::typeof('NoSuch')")).Message);
			Assert.IsType<FormatException>(Assert.ThrowsAny<Exception>(() => Perl.Interp.eval("PerlNET::call_static('System.Int32', 'Parse', 'x')")));
			Assert.Equal("No constructor for System.Text.StringBuilder(PerlRuntime.Tests.Sample) found", Fails("PerlNET::ctor('System.Text.StringBuilder', $sample)"));
			Assert.Equal("Can't locate public method Nope(System.Int32) for PerlRuntime.Tests.Sample", Fails("PerlNET::call($sample, 'Nope', 1)"));
			Assert.Equal("Can't locate public static method Nope() for PerlRuntime.Tests.Sample", Fails("PerlNET::call_static('PerlRuntime.Tests.Sample', 'Nope')"));
			Assert.Equal("Can't locate any property or field called 'Nope' for PerlRuntime.Tests.Sample", Fails("PerlNET::prop_store($sample, 'Nope', 1)"));
		}

		[Fact]
		public void ArraysAndCollections() {
			// The dimension list [2, 3] lays the values 1 to 6 out row by row.
			Assert.Equal(new int[,] { { 1, 2, 3 }, { 4, 5, 6 } }, Perl.Value("PerlNET::mkarray('System.Int32', [2, 3], [1 .. 6])"));
			// The List converts the stored string '7' to int; the result is c, the list's count 2
			// and its new first item.
			Assert.Equal("c 2 7", Perl.Value(@"
				my $a = PerlNET::mkarray('System.String', [2], ['a', 'b']);
				PerlNET::array_store($a, 1, 'c');
				our $list = PerlNET::ctor('System.Collections.Generic.List`1[System.Int32]');
				PerlNET::call($list, 'Add', $_) for 1, 2;
				PerlNET::array_store($list, 0, '7');
				join ' ', PerlNET::array_fetch($a, 1), PerlNET::array_fetchsize($list), PerlNET::array_fetch($list, 0)"));
			Assert.Equal("7,2 1,2,3 1.2", Perl.Value("join ' ', map { items($_) } $list, PerlNET::call_static('System.Linq.Enumerable', 'Range', 1, 3), PerlNET::ctor('System.Version', 1, 2)"));
		}

		[Fact]
		public void DotNetObjectsAsPerlValues() {
			// An empty StringBuilder, one holding '0' and an empty ArrayList are false; '00', a
			// Version and a plain object are true.
			Assert.Equal("0 0 1 0 1 1", Perl.Value("join ' ', map { $_ ? 1 : 0 } map { PerlNET::ctor(@$_) } ['System.Text.StringBuilder'], ['System.Text.StringBuilder', '0'], ['System.Text.StringBuilder', '00'], ['System.Collections.ArrayList'], ['System.Version', 1, 2], ['System.Object']"));
			// Sunday, whose value is 0, is false; Friday and DateTime.MinValue are true.
			Assert.Equal("0 1 1", Perl.Value("join ' ', map { $_ ? 1 : 0 } PerlNET::enum_value('System.DayOfWeek', 'Sunday'), PerlNET::enum_value('System.DayOfWeek', 'Friday'), PerlNET::prop_fetch_static('System.DateTime', 'MinValue')"));
			Assert.Equal(6, Perl.Value("PerlNET::enum_value('System.DayOfWeek', 'Friday') + 1"));
			Assert.Equal("1.2", Perl.Value("'' . PerlNET::ctor('System.Version', 1, 2)"));
			Assert.Equal(1, Perl.Value("PerlNET::svdump('dumped'); 1"));
			// HandedToPerl runs on its own thread, so after collection only a handle Perl still
			// held could keep the object alive.
			WeakReference released = Perl.OnItsOwnThread<WeakReference>(HandedToPerl);
			GC.Collect();
			GC.WaitForPendingFinalizers();
			Assert.False(released.IsAlive);
		}
	}
}
