/*
 * Builds a possibly multidimensional .NET array of a named element type from Perl array refs
 * holding the lengths and the values.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace PerlRuntime {
	public partial class Interpreter {
		public object mkarray(int package_, int basetype_, int dims_, int values_, ref int e, ref int rt) {
			try {
                Type basetype = GetType(package_, basetype_);

				AV dims = (AV) newSV(dims_).RV;
				AV values = (AV) newSV(values_).RV;

				int[] len = new int[dims.Count];
                for (int i = 0; i < dims.Count; i++) len[i] = dims[i].ToInt32();
				Array array = Array.CreateInstance(basetype, len);

				int[] pos = new int[len.Length];
				foreach (SV v_ in values) {
					object value = v_.ToObject();
					if (value is IConvertible) value = Convert.ChangeType(value, basetype);
					array.SetValue(value, pos);
					// Advances pos like an odometer with the last index fastest: for lengths {2,3}
					// the values fill [0,0], [0,1], [0,2], [1,0] and so on, and after the final
					// cell pos wraps to all zeros.
					for(int i = pos.Length - 1; i >= 0; i--) {
						pos[i]++;
						if (pos[i] < len[i]) {
							break;
						} else {
							pos[i] = 0;
						}
					}
				}
				
				return wrap(array, ref rt);
			} catch (Exception exc) {
				e = (int) (IntPtr) GCHandle.Alloc(exc);
				return null;
			}
		}
	}
}
