/*
 * Tests calling subs of the shared test interpreter. Each call pushes a mark and its arguments,
 * then calls by name and gets back an owned SV, null, a typed array or nothing, with a Perl die
 * reported through the out exception.
 */
using System;
using PerlRuntime;
using Xunit;

namespace PerlRuntime.Tests {
	public class CallTests {
		private static Interpreter perl = Perl.Interp;

		/// <summary>
		/// Passes the code to test.pl's value sub and has callarray return the resulting list as an
		/// array of type t.
		/// </summary>
		private static object List(string code, Type t) {
			Exception e;
			perl.pushmark();
			perl.pushstr(code);
			return perl.callarray(false, "value", true, out e, t);
		}

		private static object Extract(SV obj) {
			Exception e;
			perl.pushmark();
			perl.pushobj(obj);
			using (SV target = perl.callobj(false, "PerlNET::extract_target", out e)) {
				return target == null ? null : target.ToObject();
			}
		}

		[Fact]
		public void PushedArgumentsReachPerl() {
			Exception e;
			using (SV sv = Perl.Eval("'an SV'")) {
				perl.pushmark();
				// Pushes one value of each kind that pushobj takes; describe joins how each
				// arrived, so true shows as 1, null as undef and the Version as a PerlNET::Object.
				foreach (object o in new object[] { "s", true, 'c', (sbyte) -1, (short) 2, 3, 4L, (byte) 5, (ushort) 6,
				                                    7u, 8UL, 1.5, 2.5f, -3.25m, null, sv, new Version(1, 2) })
					perl.pushobj(o);
				using (SV result = perl.callobj(false, "describe", out e))
					Assert.Equal("s|1|c|-1|2|3|4|5|6|7|8|1.5|2.5|-3.25|undef|an SV|PerlNET::Object 1.2", (string) result);
			}
		}

		[Fact]
		public void MethodsAndVoidSubsAreCalled() {
			Exception e;
			perl.pushmark();
			perl.pushstr("Thing");
			// The class name is the invocant of new, and callsv gives null unless the result is a
			// Thing.
			using (SV thing = perl.callsv(true, "new", "Thing", out e)) {
				perl.pushmark();
				perl.pushobj(thing);
				perl.pushobj(1);
				using (SV name = perl.callobj(true, "name", out e)) Assert.Equal("thing 1", (string) name);
			}
			perl.pushmark();
			perl.pushstr("our $called = 'yes'");
			perl.callvoid(false, "value", out e);
			Assert.Equal("yes", Perl.Value("$main::called"));
		}

		[Fact]
		public void MissingObjectsWrongClassesAndDiesGiveNull() {
			Exception e;
			perl.pushmark();
			perl.pushstr("undef");
			Assert.Null(perl.callsv(false, "value", "Thing", out e));
			perl.pushmark();
			perl.pushstr("bless {}, 'Other'");
			Assert.Null(perl.callsv(false, "value", "Thing", out e));
			// A result of the wrong class is not an error; only a die sets e.
			Assert.Null(e);
			perl.pushmark();
			perl.pushstr("die 'inside'");
			Assert.Null(perl.callobj(false, "value", out e));
			Assert.Equal("inside", e.Message);
		}

		[Fact]
		public void CallarrayMakesTypedArrays() {
			Assert.Equal(new string[] { "a", "b" }, List("qw(a b)", typeof(string[])));
			Assert.Equal(new int[] { 1, 2 }, List("(1, '2')", typeof(int[])));
			Assert.Equal(new DayOfWeek[] { DayOfWeek.Monday, DayOfWeek.Friday }, List("(1, 5)", typeof(DayOfWeek[])));
			Assert.Equal(new int[][] { new int[] { 1 }, new int[] { 2, 3 } }, List("([1], [2, 3])", typeof(int[][])));
			Assert.Equal(new int[0], List("()", typeof(int[])));
		}

		[Fact]
		public void PerlObjectsGiveTheirTargetBackOnce() {
			object target = new object();
			using (SV obj = perl.newobj("Thing", new WeakReference(target), false)) {
				Assert.True(obj.IsDerivedFrom("Thing"));
				Assert.Same(target, Extract(obj));
				// The target is handed over once only.
				Assert.Null(Extract(obj));
			}
			// Built on its own thread so that no stack slot keeps the new object alive; once it is
			// collected there is no target to extract.
			using (SV obj = Perl.OnItsOwnThread(() => perl.newobj("Thing", new WeakReference(new object()), false))) {
				GC.Collect();
				GC.WaitForPendingFinalizers();
				Assert.Null(Extract(obj));
			}
		}
	}
}
