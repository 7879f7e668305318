/*
 * Resolves a .NET constructor, method, property, field or enum member by name and invokes it with
 * arguments taken from a Perl array reference. objects_from_av turns that array into argument
 * values plus a type signature, the lookup uses that signature, and results go back through wrap.
 * Every failure is stored as a new handle in e and the method returns null; for a
 * TargetInvocationException the inner exception is stored instead.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;

namespace PerlRuntime {
	public partial class Interpreter {

		/// <summary>
		/// An SV that reports a null type adds that type to the signature with a null argument, so
		/// a typed null can still select an overload. Otherwise the value's runtime type is used,
		/// or object when the value is null.
		/// </summary>
		private object[] objects_from_av(int args_, out Type[] types) {
			AV args = (AV) newSV(args_).RV;
			object[] parms = new object[args.Count];
			types = new Type[args.Count];
			for (int i = 0; i < parms.Length; i++) {
				SV v = args[i];
				types[i] = v.GetNullType();
				if (types[i] == null) {
					parms[i] = v.ToObject();
					types[i] = parms[i] == null ? typeof(object) : parms[i].GetType();
				} else parms[i] = null;
			}
			return parms;
		}

		public object ctor(int package_, int klass_, int args_, ref int e, ref int rt) {
			try {
				string klass = (string) newSV(klass_);
				Type t = GetType(package_, klass);
				Type[] types;
				object[] parms = objects_from_av(args_, out types);
				ConstructorInfo cons = t.GetConstructor(types);
				if(cons != null) {
					try {
						return wrap(cons.Invoke(parms), ref rt);
					} catch (TargetInvocationException exc) {
						e = (int) (IntPtr) GCHandle.Alloc(exc.InnerException);
						return null;
					}
				}

				// With no matching constructor, a delegate type is built from parms[0] as the
				// target and parms[1] as the method name.
				if (t.IsSubclassOf(typeof(Delegate))) {
					string call = (string) parms[1];
					return wrap(Delegate.CreateDelegate(t, parms[0], call), ref rt);
				}
				
				// The message shows the signature through param_list, e.g. "No constructor for
				// Foo(System.Int32, System.String) found".
				e = (int) (IntPtr) GCHandle.Alloc(new ApplicationException("No constructor for " + klass + param_list(types) + " found"));
				return null;
			} catch (Exception exc) {
				e = (int) (IntPtr) GCHandle.Alloc(exc);
				return null;
			}
		}

		private object call(object o, Type t, int method_, int args_, ref int e, ref int rt) {
			try {
				string method = (string) newSV(method_);
				Type[] types;
				object[] parms = objects_from_av(args_, out types);
				BindingFlags bindingFlags = BindingFlags.Public|BindingFlags.NonPublic;
				// A null target means a static lookup, and non-public members are searched as well
				// as public ones.
				bindingFlags |= o == null ? BindingFlags.Static : BindingFlags.Instance;
				MethodInfo m = t.GetMethod(method, bindingFlags, null, types, null);
				if(m != null) {
					try {
						return wrap(m.Invoke(o, parms), ref rt);
					} catch (TargetInvocationException exc) {
						e = (int) (IntPtr) GCHandle.Alloc(exc.InnerException);
						return null;
					}
				}

				// A name called with no arguments falls back to a property, then a field, of the
				// same name.
				if (parms == null || parms.Length == 0) {
					PropertyInfo p = t.GetProperty(method, bindingFlags);
					if (p != null) return wrap(p.GetValue(o, null), ref rt);
					FieldInfo f = t.GetField(method, bindingFlags);
					if (f != null) return wrap(f.GetValue(o), ref rt);
				}

				method += param_list(types);
				string modifier = (o == null) ? "static " : "";
				e = (int) (IntPtr) GCHandle.Alloc(new ApplicationException("Can't locate public " + modifier + "method " + method + " for " + t.FullName));
				return null;
			} catch (Exception exc) {
				e = (int) (IntPtr) GCHandle.Alloc(exc);
				return null;
			}
		}

		public object call_static(int package_, int klass_, int method_, int args_, ref int e, ref int rt) {
			try {
				Type t = GetType(package_, klass_);
				return call(null, t, method_, args_, ref e, ref rt);
			} catch (Exception exc) {
				e = (int) (IntPtr) GCHandle.Alloc(exc);
				return null;
			}
		}

		public object enum_value(int package_, int klass_, int name_, ref int e, ref int rt) {
			try {
				Type t = GetType(package_, klass_);
				return wrap(Enum.Parse(t, (string) newSV(name_)), ref rt);
			} catch (Exception exc) {
				e = (int) (IntPtr) GCHandle.Alloc(exc);
				return null;
			}
		}

		public object call(int package_, int o_, int method_, int args_, ref int e, ref int rt) {
			try {
				object o = GCHandle.FromIntPtr((IntPtr) o_).Target;
				return call(o, o.GetType(), method_, args_, ref e, ref rt);
			} catch (Exception exc) {
				e = (int) (IntPtr) GCHandle.Alloc(exc);
				return null;
			}
		}
	}
}
