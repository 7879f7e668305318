using System;
using System.Runtime.InteropServices;

namespace PerlRuntime {
	/// <summary>
	/// Turns a Perl value into a .NET object.
	/// </summary>
	public delegate object ToObject(SV sv);

	/// <summary>
	/// A Perl value, named by the handle that the native host gave. An owned SV gives its handle
	/// back on Dispose; a lent one belongs to the host.
	/// </summary>
	public class SV: IDisposable {
		[DllImport("Perl58NH90")]
		private static extern int sv_type_(int perl, int sv);

		[DllImport("Perl58NH90")]
		private static extern int sv_rv_(int perl, int sv);

		[DllImport("Perl58NH90")]
		private static extern bool sv_isa_(int perl, int sv, string package);

		[DllImport("Perl58NH90")]
		private static extern void sv_dump_(int perl, int sv);

		// The kinds that sv_type_ tells apart.
		private const int UNDEF = 0, INTEGER = 1, NUMBER = 2, STRING = 3, ARRAY = 4, ARRAY_REF = 5;

		protected Interpreter interp;
		private int sv;
		private bool owned;

		public SV(Interpreter interp, int sv): this(interp, sv, false) {
		}

		public SV(Interpreter interp, int sv, bool owned) {
			this.interp = interp;
			this.sv = sv;
			this.owned = owned;
		}

		public int Address {
			get {
				return sv;
			}
		}

		/// <summary>
		/// Gives an owned handle back; a second Dispose throws, as a second decref does.
		/// </summary>
		public void Dispose() {
			if (!owned) return;
			interp.decref(sv);
			sv = 0;
		}

		public int ToInt32() {
			return interp.sv_2iv(sv);
		}

		public override string ToString() {
			return interp.sv_2pv(sv);
		}

		public static explicit operator string(SV sv) {
			return sv.ToString();
		}

		/// <summary>
		/// The referenced value, an AV for an array reference; null when this is no reference.
		/// </summary>
		public SV RV {
			get {
				int rv = sv_rv_(interp.perl, sv);
				if (rv == 0) return null;
				if (sv_type_(interp.perl, rv) == ARRAY) return new AV(interp, rv, true);
				return new SV(interp, rv, true);
			}
		}

		public bool IsDerivedFrom(string package) {
			return sv_isa_(interp.perl, sv, package);
		}

		/// <summary>
		/// The type that a typed null (PerlNET::null) holds, or null for any other value.
		/// </summary>
		public Type GetNullType() {
			if (!IsDerivedFrom("PerlNET::null")) return null;
			using (SV type = RV) {
				return (Type) type.ToObject();
			}
		}

		public void Dump() {
			sv_dump_(interp.perl, sv);
		}

		/// <summary>
		/// undef gives null, an integer an int (a long when it is larger), a number a double, a
		/// string a string, a .NET object its target, a typed null null, an unblessed array
		/// reference an AV, and any other value this SV.
		/// </summary>
		public object ToObject() {
			switch (sv_type_(interp.perl, sv)) {
			case UNDEF:
				return null;
			case INTEGER:
				long l = interp.sv_2i64(sv);
				if (l < int.MinValue || l > int.MaxValue) return l;
				return (int) l;
			case NUMBER:
				return interp.sv_2nv(sv);
			case STRING:
				return interp.sv_2pv(sv);
			case ARRAY_REF:
				return RV;
			}
			if (IsDerivedFrom("PerlNET::Object")) {
				using (SV gch = RV) {
					return GCHandle.FromIntPtr((IntPtr) gch.ToInt32()).Target;
				}
			}
			if (IsDerivedFrom("PerlNET::null")) return null;
			return this;
		}

		/// <summary>
		/// A conversion that yields exactly type t for strings, bools and numbers, the underlying
		/// number for an enum, and ToObject's result for any other type.
		/// </summary>
		public static ToObject GetToObjectDelegate(Type t) {
			if (t.IsEnum) t = Enum.GetUnderlyingType(t);
			TypeCode code = Type.GetTypeCode(t);
			switch (code) {
			case TypeCode.String:
				return delegate(SV sv) { return sv.ToString(); };
			case TypeCode.Boolean:
				return delegate(SV sv) { return sv.interp.sv_2bool(sv.sv); };
			case TypeCode.Single:
			case TypeCode.Double:
			case TypeCode.Decimal:
				return delegate(SV sv) { return Convert.ChangeType(sv.interp.sv_2nv(sv.sv), t); };
			}
			if (code >= TypeCode.SByte && code <= TypeCode.UInt64)
				return delegate(SV sv) { return Convert.ChangeType(sv.interp.sv_2i64(sv.sv), t); };
			return delegate(SV sv) { return sv.ToObject(); };
		}
	}
}
