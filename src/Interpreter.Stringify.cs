/*
 * Returns the ToString of a handle's target; a null target throws, which is reported as a handle
 * in e with a null result.
 */
using System;
using System.Runtime.InteropServices;

namespace PerlRuntime {
	public partial class Interpreter {
		public string stringify(int o_, ref int e) {
			try {
				object o = GCHandle.FromIntPtr((IntPtr) o_).Target;
			 	return o.ToString();
			} catch (Exception exc) {
				e = (int) (IntPtr) GCHandle.Alloc(exc);
				return null;
			}
		}
	}
}
