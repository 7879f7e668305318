/*
 * Gives the Perl side array-like access to .NET objects: element count, indexed read and write,
 * and flattening into a list. Arrays are used directly. Other objects go through ICollection, a
 * Length member, or the one-parameter default indexer found by GetIndexer. Errors are stored as a
 * handle in e.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Collections;

namespace PerlRuntime {
    public partial class Interpreter {
		/// <summary>
		/// Only a default-member property with exactly one index parameter qualifies, so a type
		/// whose only indexer is this[int,int] makes the lookup throw.
		/// </summary>
		private PropertyInfo GetIndexer(object o) {
			foreach (MemberInfo member in o.GetType().GetDefaultMembers()) {
				if (!(member is PropertyInfo)) continue;
                ParameterInfo[] parms = ((PropertyInfo) member).GetIndexParameters();
                if (parms.Length == 1) return (PropertyInfo) member;
			}
			throw new ApplicationException("Can't locate indexer for " + o.GetType().FullName);
		}

        public int array_fetchsize(int o_, ref int e) {
			try {
				object o = GCHandle.FromIntPtr((IntPtr) o_).Target;
				if (o is ICollection) return ((ICollection) o).Count;
				int rt = 0;
				// An object that is not a collection must expose a Length property or field; its
				// wrapped value is cast to int.
				return (int) prop_fetch(o, o.GetType(), "Length", ref e, ref rt);
			} catch (Exception exc) {
				e = (int) (IntPtr) GCHandle.Alloc(exc);
				return 0;
			}
		}

        public object array_fetch(int o_, int i, ref int e, ref int rt) {
			try {
				object o = GCHandle.FromIntPtr((IntPtr) o_).Target;
				if (o is Array) return wrap(((Array) o).GetValue(i), ref rt);
				PropertyInfo prop = GetIndexer(o);
				return wrap(prop.GetValue(o, new object[] {i}), ref rt);
			} catch (Exception exc) {
				e = (int) (IntPtr) GCHandle.Alloc(exc);
				return null;
			}
		}

        public void array_store(int o_, int i, int v_, ref int e) {
			try {
				object o = GCHandle.FromIntPtr((IntPtr) o_).Target;
				SV v = newSV(v_);
				if (o is Array) {
					Array array = (Array) o;
                    // The SV is converted with the delegate for the array's element type; indexer
                    // stores below also pass the result through convert.
                    ToObject to_object = SV.GetToObjectDelegate(array.GetType().GetElementType());
					array.SetValue(to_object(v), i);
					return;
				}
				PropertyInfo prop = GetIndexer(o);
                ToObject to_object_ = SV.GetToObjectDelegate(prop.PropertyType);
                prop.SetValue(o, convert(prop.PropertyType, to_object_(v)), new object[] { i });
			} catch (Exception exc) {
				e = (int) (IntPtr) GCHandle.Alloc(exc);
			}
		}

        public object enumeration(int o_, ref int e, ref int rt) {
			try {
				object o = GCHandle.FromIntPtr((IntPtr) o_).Target;
				// Arrays and ArrayLists are returned as they are, other collections are copied,
				// enumerables are drained, and any other object becomes a one-element array.
				if (o is Array || o is ArrayList) return wrap(o, ref rt);
				if (o is ICollection) return wrap(new ArrayList((ICollection) o), ref rt);
				if (o is IEnumerable) {
					ArrayList list = new ArrayList();
					IEnumerator i = ((IEnumerable) o).GetEnumerator();
					while (i.MoveNext()) list.Add(i.Current);
					return wrap(list, ref rt);
				}
				return wrap(new object[] {o}, ref rt);
			} catch (Exception exc) {
				e = (int) (IntPtr) GCHandle.Alloc(exc);
				return null;
			}
		}
	}
}
