/*
 * Converts a handle's target to double through convert; a null or non-convertible target makes the
 * cast throw, which is reported as a handle in e with 0 returned.
 */
using System;
using System.Runtime.InteropServices;

namespace PerlRuntime {
	public partial class Interpreter {
		public double numify(int o_, ref int e) {
			try {
                object o = GCHandle.FromIntPtr((IntPtr) o_).Target;
                return (double)convert(typeof(double), o);
			} catch (Exception exc) {
				e = (int) (IntPtr) GCHandle.Alloc(exc);
				return 0;
			}
		}
	}
}
