/*
 * Asks the SV at the given address to dump itself, reporting any exception as a handle in e.
 */
using System;
using System.Runtime.InteropServices;

namespace PerlRuntime {
    public partial class Interpreter {
        public void svdump(int ptr, ref int e) {
			try {
                newSV(ptr).Dump();
			} catch (Exception exc) {
				e = (int) (IntPtr) GCHandle.Alloc(exc);
			}
        }
    }
}
