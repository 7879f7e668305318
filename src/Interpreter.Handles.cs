/*
 * Releases GCHandles, and turns a handle to a WeakReference into a strong handle to its target.
 */
using System;
using System.Runtime.InteropServices;

namespace PerlRuntime {
	public partial class Interpreter {
		public void gch_free(int o_, ref int e) {
			try {
				GCHandle gch = (GCHandle) (IntPtr) o_;
				gch.Free();
			} catch (Exception exc) {
				e = (int) (IntPtr) GCHandle.Alloc(exc);
			}
		}

		public int extract_target(int o_, ref int e) {
			try {
				GCHandle gch = (GCHandle) (IntPtr) o_;
				WeakReference wr = (WeakReference) gch.Target;
				// The incoming handle is freed either way; a result of 0 means the target was
				// already collected.
				gch.Free();
				if (wr.IsAlive) return (int) (IntPtr) GCHandle.Alloc(wr.Target);
			} catch (Exception exc) {
				e = (int) (IntPtr) GCHandle.Alloc(exc);
			}
			return 0;
		}
	}
}
