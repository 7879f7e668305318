/*
 * Resolves Perl-side class names to .NET types. A name is looked up first in the global cache and
 * then in every loaded assembly. A name without a dot is then tried under each namespace its Perl
 * package lists, and hits are cached per package. The signature text for error messages is also
 * built here.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Collections;

namespace PerlRuntime {
	public partial class Interpreter {
		public object @typeof(int package_, int klass_, ref int e, ref int rt) {
			try {
				return wrap(GetType(package_, klass_), ref rt);
			} catch (Exception exc) {
				e = (int) (IntPtr) GCHandle.Alloc(exc);
				return null;
			}
		}

		private Type GetType(int package_, string klass) {
			// globaltypes stores null for names already searched without success, so Contains
			// tells "not found" apart from "never searched".
			Type t = (Type) globaltypes[klass];
			if (t != null) return t;
			if (!globaltypes.Contains(klass)) {
				foreach(Assembly assembly in AppDomain.CurrentDomain.GetAssemblies()) {
					t = assembly.GetType(klass, false, false);
					if (t != null) {
						globaltypes[klass] = t;
						return t;
					}
				}
				globaltypes[klass] = null;
			}
			
			if (klass.IndexOf('.') < 0) {
				string package = (string) newSV(package_);

				Hashtable packagetable = (Hashtable) packagetypes[package];
				if (packagetable != null) {
					t = (Type) packagetable[klass];
					if (t != null) return t;
				}

				string[] ns = (string[]) namespaces[package];
				// The namespace list comes from the Perl sub PerlNET::_namespaces, called with the
				// package as its argument, as a '|'-separated string. An empty reply is not
				// cached, so the call repeats on the next lookup.
				if (ns == null && !namespaces.Contains(package)) {
					pushmark(perl);
					pushsv(perl, package_);
					Exception e;
					using(SV o =  this.callobj(false, "PerlNET::_namespaces", out e)) {
						if (e != null) throw e;
						string s = o.ToString();
						if (s != null && s.Length > 0) {
							namespaces[package] = ns = s.Split('|');
						}
					}
				}
				if (ns != null) {
					foreach (string n in ns) {
						// For example, with namespaces "System|System.IO" and klass "File",
						// System.File is tried before System.IO.File.
						string name = n + "." + klass;
						foreach(Assembly assembly in AppDomain.CurrentDomain.GetAssemblies()) {
							t = assembly.GetType(name, false, false);
							if (t != null) {
								if (packagetable == null) packagetypes[package] = packagetable = new Hashtable();
								packagetable[klass] = t;
								return t;
							}
						}
					}
				}
			}

			throw new ApplicationException("Can't locate type " + klass);
		}

		private Type GetType(int package_, int klass_) {
			return GetType(package_, (string) newSV(klass_));
		}

		/// <summary>
		/// For no types the result is "()"; otherwise full names are joined with ", ".
		/// </summary>
		private string param_list(Type[] types) {
			string param = "";
			foreach (Type type in types) {
				if (param.Length > 0) param += ", ";
				param += type.FullName;
			}
			return "(" + param + ")";
		}
	}
}
