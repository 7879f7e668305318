/*
 * Maps a handle's target to the integer truth value the Perl side expects. Null, numeric zero, an
 * empty string and the one-character "0" are false, collections are true when non-empty, and any
 * other object is true. The second overload stores a thrown exception as a new handle in e and
 * returns 0.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections;
using System.Text;

namespace PerlRuntime {
	public partial class Interpreter {
		public int boolify(int o_) {
			object o = GCHandle.FromIntPtr((IntPtr) o_).Target;
			if (o == null) return 0;
			if (o is ValueType) {
				// Enums are reduced to their underlying integer first, so an enum member whose
				// value is 0 counts as false.
				if (o is Enum) o = Convert.ChangeType(o, Enum.GetUnderlyingType(o.GetType()));
                if (o is bool) return (bool) o ? 1 : 0;
                if (o is double || o is float) return Convert.ToDouble(o) != 0 ? 1 : 0;
				if (o is sbyte || o is byte || o is short || o is ushort || o is int) return Convert.ToInt32(o) != 0 ? 1 : 0;
                if (o is uint) return (uint) o != 0 ? 1 : 0;
                if (o is long) return (long) o != 0 ? 1 : 0;
                if (o is ulong) return (ulong) o != 0 ? 1 : 0;
                if (o is decimal) return (decimal) o != 0 ? 1 : 0;
                if (o is char) return (char) o != 0 ? 1 : 0;
				return 1;
			}
            if (o is string) {
                string s = (string) o;
                if (s.Length == 0) return 0;
                if (s.Length == 1 && s[0] == '0') return 0;
				return 1;
			}
            if (o is StringBuilder) {
                StringBuilder sb = (StringBuilder) o;
                if (sb.Length == 0) return 0;
                if (sb.Length == 1 && sb[0] == '0') return 0;
				return 1;
			}
			// The raw Count is returned, so a three-element list yields 3, and callers must treat
			// any nonzero value as true.
			if (o is ICollection) return ((ICollection) o).Count;
			// Only the first MoveNext is tried, so an enumerable is true as soon as it yields one
			// item.
			if (o is IEnumerable) return ((IEnumerable) o).GetEnumerator().MoveNext() ? 1 : 0;
			return 1;
		}

		public int boolify(int o_, ref int e) {
			try {
				return boolify(o_);
			} catch (Exception exc) {
				e = (int) (IntPtr) GCHandle.Alloc(exc);
				return 0;
			}
		}
	}
}
