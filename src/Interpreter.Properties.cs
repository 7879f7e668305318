/*
 * Reads and writes a named property or field, either on an object held by a handle or as a static
 * member of a type resolved by name. The public methods decode the handle or type and the name,
 * then call the private workers. The workers search public and non-public members and try a
 * property before a field. A missing member and a thrown exception both become a handle in e.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;

namespace PerlRuntime {
	public partial class Interpreter {
		private object prop_fetch(object o, Type t, string prop_name, ref int e, ref int rt) {
			try {
				BindingFlags bindingFlags = BindingFlags.Public|BindingFlags.NonPublic;
				// A null object selects static members, so the same worker serves both prop_fetch
				// and prop_fetch_static.
				bindingFlags |= o == null ? BindingFlags.Static : BindingFlags.Instance;
				PropertyInfo p = t.GetProperty(prop_name, bindingFlags);
				if (p != null) return wrap(p.GetValue(o, null), ref rt);
				FieldInfo f = t.GetField(prop_name, bindingFlags);
				if (f != null) return wrap(f.GetValue(o), ref rt);
				e = (int) (IntPtr) GCHandle.Alloc(new ApplicationException("Can't locate any property or field called '" + prop_name + "' for " + t.FullName));
				return null;
			} catch (Exception exc) {
				e = (int) (IntPtr) GCHandle.Alloc(exc);
				return null;
			}
		}

		public object prop_fetch(int o_, int prop_name_, ref int e, ref int rt) {
			try {
				object o = GCHandle.FromIntPtr((IntPtr) o_).Target;
				return prop_fetch(o, o.GetType(), (string) newSV(prop_name_), ref e, ref rt);
			} catch (Exception exc) {
				e = (int) (IntPtr) GCHandle.Alloc(exc);
				return null;
			}
		}

		public object prop_fetch_static(int package_, int klass_, int prop_name_, ref int e, ref int rt) {
			try {
				Type t = GetType(package_, klass_);
				return prop_fetch(null, t, (string) newSV(prop_name_), ref e, ref rt);
			} catch (Exception exc) {
				e = (int) (IntPtr) GCHandle.Alloc(exc);
				return null;
			}
		}

		private void prop_store(object o, Type t, string prop_name, int value_, ref int e) {
			try {
				SV value = newSV(value_);
				BindingFlags bindingFlags = BindingFlags.Public|BindingFlags.NonPublic;
				bindingFlags |= o == null ? BindingFlags.Static : BindingFlags.Instance;
				PropertyInfo p = t.GetProperty(prop_name, bindingFlags);
				if (p != null) {
                    // The SV is first turned into an object with the delegate for the property's
                    // declared type, then convert adjusts it, e.g. turning a number into an enum
                    // member.
                    ToObject to_object = SV.GetToObjectDelegate(p.PropertyType);
					p.SetValue(o, convert(p.PropertyType, to_object(value)), null);
					return;
				}
				FieldInfo f = t.GetField(prop_name, bindingFlags);
				if (f != null) {
                    ToObject to_object = SV.GetToObjectDelegate(f.FieldType);
					f.SetValue(o, convert(f.FieldType, to_object(value)));
					return;
				}
				// Reached only when neither a property nor a field of that name exists.
				e = (int) (IntPtr) GCHandle.Alloc(new ApplicationException("Can't locate any property or field called '" + prop_name + "' for " + t.FullName));
			} catch (Exception exc) {
				e = (int) (IntPtr) GCHandle.Alloc(exc);
			}
		}

		public void prop_store(int o_, int prop_name_, int value_, ref int e) {
			try {
				object o = GCHandle.FromIntPtr((IntPtr) o_).Target;
				// A null handle target makes o.GetType throw, which the catch reports through e.
				prop_store(o, o.GetType(), (string) newSV(prop_name_), value_, ref e);
			} catch (Exception exc) {
				e = (int) (IntPtr) GCHandle.Alloc(exc);
			}
		}

		public void prop_store_static(int package_, int klass_, int prop_name_, int value_, ref int e) {
			try {
				Type t = GetType(package_, klass_);
				prop_store(null, t, (string) newSV(prop_name_), value_, ref e);
			} catch (Exception exc) {
				e = (int) (IntPtr) GCHandle.Alloc(exc);
			}
		}
	}
}
