/*
 * Hosts an embedded Perl interpreter through a native library and bridges calls in both
 * directions. The constructor creates the interpreter, and the native pointer ends up in perl.
 * Public methods push arguments onto the Perl stack, call subs or eval code, and turn Perl error
 * values into exceptions. Values handed back to native code pass through wrap, which returns
 * primitives as they are and wraps other objects as GCHandle integers. convert and ToArray coerce
 * Perl data into the .NET types that methods, fields and arrays expect.
 */
using System;
using System.Reflection;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Collections;
using System.Text.RegularExpressions;


namespace PerlRuntime {
    [ClassInterface(ClassInterfaceType.None)]
    public partial class Interpreter: IInterpreter {
        /// <summary>
        /// Name of the native library that every DllImport here binds to.
        /// </summary>
        private const string PerlNH = "Perl58NH90";

        private string filename;
        private string[] args;
        /// <summary>
        /// Native interpreter pointer, where zero means not created or already destroyed. argv sets
        /// it while it is still zero, and ProcessExit clears it.
        /// </summary>
        internal int perl = 0;

		[DllImport("kernel32", EntryPoint="OutputDebugString")]
		public static extern void debug(string message);

		[DllImport(PerlNH)]
		private static extern int create(IInterpreter interp,
					                     bool debug,
                                         string filename,
                                         string progname,
					                     string check,
                                         int paperl,
                                         ref int exitstatus);

		[DllImport(PerlNH)]
		private static extern void destroy(int perl);
		
		[DllImport(PerlNH)]
		private static extern void eval(int perl, 
										string cmd,
                                        out int err);
				
		[DllImport(PerlNH)]
        private static extern int newobj(int perl, 
										 string package,
                                         int weak,
                                         bool mixed);
		
        [DllImport(PerlNH)]
        private static extern void callvoid(int perl, 
                                            bool method,
                                            string sub,
                                            out int err);


        [DllImport(PerlNH)]
		private static extern int callobj(int perl, 
										  bool method,
										  string sub,
                                          out int err);
		
		[DllImport(PerlNH)]
		private static extern int callarray(int perl, 
											bool method,
											string sub,
											bool wantarray,
                                            out int err);

		/// <summary>
		/// The push functions each place one argument on the Perl stack. A call is built as GetType
		/// does it: pushmark, then the arguments, then the call.
		/// </summary>
		[DllImport(PerlNH)]
		private static extern void pushmark(int perl);

		[DllImport(PerlNH)]
		private static extern void pushstr(int perl, 
                                           [MarshalAs(UnmanagedType.BStr)] string s);
		[DllImport(PerlNH)]
		private static extern void pushgch(int perl, 
		                                   int i);
		   
        [DllImport(PerlNH)]
        private static extern void pushsv(int perl, 
                                          int sv);
        
        [DllImport(PerlNH)]
		private static extern void pushnull(int perl);
        
        [DllImport(PerlNH)]
		private static extern void pushBoolean(int perl, 
                                               bool b);
        
        [DllImport(PerlNH)]
		private static extern void pushChar(int perl, 
                                            int ch);

        [DllImport(PerlNH)]
		private static extern void pushDouble(int perl, 
                                              double d);

        [DllImport(PerlNH)]
		private static extern void pushSingle(int perl, 
                                              float f);

        [DllImport(PerlNH)]
		private static extern void pushSByte(int perl, 
                                            sbyte b);

        [DllImport(PerlNH)]
		private static extern void pushInt16(int perl, 
                                            short i);

        [DllImport(PerlNH)]
		private static extern void pushInt32(int perl, 
                                            int i);

        [DllImport(PerlNH)]
		private static extern void pushInt64(int perl, 
                                             long i);

        [DllImport(PerlNH)]
		private static extern void pushByte(int perl, 
                                            byte b);
        
        [DllImport(PerlNH)]
		private static extern void pushUInt16(int perl, 
                                             ushort i);

        [DllImport(PerlNH)]
		private static extern void pushUInt32(int perl, 
                                             uint i);

        [DllImport(PerlNH)]
		private static extern void pushUInt64(int perl, 
                                              ulong i);

        [DllImport(PerlNH)]
		private static extern void pushDecimal(int perl, 
                                              decimal d);

        [DllImport(PerlNH)]
		private static extern void decref(int perl, 
                                          int sv);
        
		/// <summary>
		/// Type caches used by GetType: globaltypes is keyed by full name, packagetypes by Perl
		/// package and then short name, and namespaces maps a package to its namespace list.
		/// </summary>
		private Hashtable globaltypes = new Hashtable();
		private Hashtable packagetypes = new Hashtable();
		private Hashtable namespaces = new Hashtable();

		/// <summary>
		/// The ref parameter is written before create runs, so the caller's variable already holds
		/// this instance during native initialization.
		/// </summary>
		public Interpreter(ref Interpreter interp, string[] args, bool debug) {
			filename = Assembly.GetCallingAssembly().Location;
			string progname = Environment.GetCommandLineArgs()[0];
			interp = this;
			this.args = args;

			int exitstatus = 0;
			if (args != null) foreach (string arg in args) 
				if (arg == "--err2out") {
					Console.SetError(Console.Out);
					exitstatus = 1;
				}
			create(this, debug, filename, progname, null, 0, ref exitstatus);

			Environment.ExitCode = exitstatus;
			// An exitstatus of 254 from create ends the process at once. Otherwise perl must be
			// nonzero by now, or construction fails.
			if (exitstatus == 254) Environment.Exit(exitstatus);
			if (perl == 0) throw new ApplicationException("Couldn't create Perl interpreter");

			AppDomain.CurrentDomain.ProcessExit += ProcessExit;
		}

		/// <summary>
		/// Runs at process exit under a lock on this instance, destroying the native interpreter
		/// and zeroing perl so IsAlive reports false afterwards.
		/// </summary>
		private void ProcessExit(object sender, EventArgs e) {
			lock(this) {
				destroy(perl);
				perl = 0;
			}
		}

        public bool IsAlive {
            get {
                return perl != 0;
            }
        }

		private Exception exception(int err) {
			if (err == 0) return null;
			object o = newSV(err).ToObject();
			if (o is Exception) return (Exception) o;
			string message = o.ToString();

			string perl_point = "";
			Match match = Regex.Match(message,
									  @"^(.*) at ([^\n]+) line (\d+)\.?$",
				  			          RegexOptions.Singleline);
			if (match.Success) {
				message = match.Groups[1].Value;
				perl_point = "   at unknown in " + match.Groups[2] + ":line " + match.Groups[3];
			}
			return new PerlException(message, perl_point);
		}

		public void eval(string cmd) {
			int err;
			eval(perl, cmd, out err);
			if (err != 0) throw exception(err);
		}

		public void eval(string cmd, out Exception e) {
			int err;
			eval(perl, cmd, out err);
			e = exception(err);
		}

		public SV newobj(string package, WeakReference weak, bool mixed) {
			// The WeakReference goes to native code as a new GCHandle, the form that
			// extract_target later turns into a strong handle.
			return new SV(this, newobj(perl, package, (int)(IntPtr)GCHandle.Alloc(weak), mixed), true);
		}

		public void callvoid(bool method, string sub, out Exception e) {
			int err;
			callvoid(perl, method, sub, out err);
			e = exception(err);
		}	

		/// <summary>
		/// Works like callobj, but the result must derive from the Perl class named by type. A zero
		/// result or one of the wrong class is logged, the latter is disposed, and null is returned
		/// with e left null.
		/// </summary>
		public SV callsv(bool method, string sub, string type, out Exception e) {
			int err;
			int sv = callobj(perl, method, sub, out err);
			e = exception(err);
			if (e != null) return null;
			if (sv == 0) {
				debug("***ALERT*** Method " + sub + " didn't return an object" + new StackTrace());
				return null;
			}
			SV rv = new SV(this, sv, true);
			if (rv.IsDerivedFrom(type)) return rv;
			rv.Dispose();
			debug("***ALERT*** Method " + sub + " didn't return an object of type " + type);
			return null;
		}

		/// <summary>
		/// Returns null both when the sub returns nothing and on error; only e tells the two apart.
		/// </summary>
		public SV callobj(bool method, string sub, out Exception e) {
			int err;
			int sv = callobj(perl, method, sub, out err);
			e = exception(err);
			if (sv == 0) return null;
			if (e != null) return null;
			return new SV(this, sv, true);
		}

		/// <summary>
		/// Converts a Perl array into a .NET array of type t. Each element goes through the element
		/// type's delegate, and enum elements also go through convert. Nested array types recurse,
		/// so for int[][] each inner Perl array becomes an int[]. Input that is not an AV is cast
		/// straight to Array.
		/// </summary>
		private object ToArray(Type t, object o) {
			if (o == null) return null;
			if (o is SV) o = ((SV) o).ToObject();
			if (!(o is AV)) return (Array) o;
			
			AV av = (AV) o;
			int len = av.Count;
			if (len < 0) return null;

			Type et = t.GetElementType();
			Array a = Array.CreateInstance(et, len);
            
            ToObject to_object = et.IsArray ? null
                                            : SV.GetToObjectDelegate(et);
            bool convert_enum = et.IsSubclassOf(typeof(Enum));
			for(int i = 0; i < len; i++) {
				SV sv = av[i];
				object obj;
				if (et.IsArray) obj = ToArray(et, sv.ToObject());
				else {
                    obj = to_object(sv);
                    if (convert_enum) obj = convert(et, obj);
                }
				a.SetValue(obj, i);
			}
			return a;
		}

		public object callarray(bool method, string sub, bool wantarray, out Exception e, Type t) {
			int err;
			int rv = callarray(perl, method, sub, wantarray, out err);
			e = exception(err);
			if (e != null) return null;
			if (rv == 0) {
				// With wantarray set, an empty result gives an empty array of the element type
				// instead of null.
				if (wantarray) return Array.CreateInstance(t.GetElementType(), 0);
				return null;
			}

			using (SV sv = new SV(this, rv, true)) {
				return ToArray(t, sv);
			}
		}

		/* @ARGV */
        public object argv(int perl, ref int rt) {
			// Besides returning the constructor's args through wrap, it records the native pointer
			// if perl is still zero.
			if (this.perl == 0) this.perl = perl;
			return wrap(args, ref rt);
		}

        public void pushmark() {
			pushmark(perl);
		}

		public void pushstr(string s) {
			pushstr(perl, s);
		}

		/// <summary>
		/// Each primitive goes through its own typed push. A char is sent as its integer code ('A'
		/// as 65), an SV by its address, and any other object as a new GCHandle integer.
		/// </summary>
		public void pushobj(object o) {
			if (o == null) {
				pushnull(perl);
			} else if (o is string) {
				pushstr(perl, Convert.ToString(o));
            } else if (o is bool) {
                pushBoolean(perl, (bool)o);
            } else if (o is char) {
                pushChar(perl, Convert.ToInt32(o));
            } else if (o is sbyte) {
                pushSByte(perl, (sbyte)o);
            } else if (o is short) {
                pushInt16(perl, (short)o);
            } else if (o is int) {
                pushInt32(perl, (int)o);
            } else if (o is long) {
                pushInt64(perl, (long)o);
            } else if (o is byte) {
                pushByte(perl, (byte)o);
            } else if (o is ushort) {
                pushUInt16(perl, (ushort)o);
            } else if (o is uint) {
                pushUInt32(perl, (uint)o);
            } else if (o is ulong) {
                pushUInt64(perl, (ulong)o);
            } else if (o is double) {
                pushDouble(perl, (double)o);
            } else if (o is float) {
                pushSingle(perl, (float)o);
            } else if (o is decimal) {
                pushDecimal(perl, (decimal)o);
			} else if (o is SV) {
				pushsv(perl, ((SV) o).Address);
			} else {
				pushgch(perl, (int)(IntPtr)GCHandle.Alloc(o));
			}
		}

		public void decref(int sv) {
		 	// A zero address is treated as a double free: it is logged with a stack trace and
		 	// rejected before reaching native code.
		 	if (sv == 0) {
				debug("***ERROR*** Freeing already freed SV" + new StackTrace());
				throw new ApplicationException("Freeing already freed SV");
			}
		 	decref(perl, sv);
		}

		/// <summary>
		/// These wrappers read an SV in the current interpreter as bool, int, double, BSTR string
		/// or 64-bit integer.
		/// </summary>
		[DllImport(PerlNH)]
		private static extern bool sv_2bool_(int perl, int sv);

		public bool sv_2bool(int sv) {
			return sv_2bool_(perl, sv);
		}

		[DllImport(PerlNH)]
		private static extern int sv_2iv_(int perl, int sv);

		public int sv_2iv(int sv) {
			return sv_2iv_(perl, sv);
		}

		[DllImport(PerlNH)]
		private static extern double sv_2nv_(int perl, int sv);

		public double sv_2nv(int sv) {
			return sv_2nv_(perl, sv);
		}

		[DllImport(PerlNH)]
		[return: MarshalAs(UnmanagedType.BStr)]
		private static extern string sv_2pv_(int perl, int sv);

		public string sv_2pv(int sv) {
			return sv_2pv_(perl, sv);
		}
        
        [DllImport(PerlNH)]
		private static extern Int64 sv_2i64_(int perl, int sv);

		public Int64 sv_2i64(int sv) {
			return sv_2i64_(perl, sv);
		}
        
		public SV newSV(int sv) {
			return new SV(this, sv);
		}

		/// <summary>
		/// Coerces o to t. Values already of type t pass through, and enum values are first reduced
		/// to their underlying integer. An enum target is parsed from a string or built from a
		/// number, with null giving 0. Other IConvertible values go through Convert.ChangeType, so
		/// convert(typeof(int), "42") yields 42. Values that are not convertible, including null
		/// for a non-enum target, are returned unchanged.
		/// </summary>
		public static object convert(Type t, object o) {
			if (t.IsInstanceOfType(o)) return o;
			if (o is Enum) o = Convert.ChangeType(o, Enum.GetUnderlyingType(o.GetType()));
			if (t.IsSubclassOf(typeof(Enum))) {
				if (o is string) return Enum.Parse(t, (string) o);
				return Enum.ToObject(t, o == null ? 0 : o);
            }
            else if (t.Equals(o) == false && o is IConvertible)
                return Convert.ChangeType(o, t);
            else 
                return o;
		}

		/// <summary>
		/// Encodes a result for native code: null, strings, numbers and bools are returned as they
		/// are and leave rt alone. A char returns its UInt16 code and any other object returns a
		/// new GCHandle integer; both set rt to 1, so 'A' comes back as 65.
		/// </summary>
		private object wrap(object o, ref int rt) {
			if (o == null) return null;
			if (o is string) return o;
			if (o is ValueType) {
				if (o is sbyte || o is short || o is int || o is long ||
				    o is byte || o is ushort || o is uint || o is ulong ||
				    o is float || o is double || o is decimal || o is bool) return o;
				if (o is char) {
					rt = 1;
					return Convert.ToUInt16((char) o);
				}
			}
			rt = 1;
			return (int)(IntPtr)GCHandle.Alloc(o);
		}
	}
}
