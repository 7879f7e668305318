/*
 * Declares the COM-visible callbacks the native host uses to make .NET find types, build objects,
 * call methods, read and write members and arrays, and turn objects into Perl truth, numbers and
 * strings. As an IUnknown-based interface, its slots follow IUnknown's three, so adding, removing
 * or reordering a member moves every later slot.
 */
using System;
using System.Runtime.InteropServices;

namespace PerlRuntime {
	/// <summary>
	/// The callbacks that the native host makes into the Interpreter. The host calls them through
	/// this interface's vtable, so they keep the order of its C file.
	/// </summary>
	[ComVisible(true)]
	[Guid("5C1F4E2A-8B3D-4F6A-9E71-2D0C6B8A4F13")]
	[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface IInterpreter {
		/// <summary>
		/// argv alone returns an object with rt but no e; every other callback takes e.
		/// </summary>
		object argv(int perl, ref int rt);
		/// <summary>
		/// The @ prefix lets the method be named typeof, which is a C# keyword.
		/// </summary>
		object @typeof(int package_, int klass_, ref int e, ref int rt);
		object ctor(int package_, int klass_, int args_, ref int e, ref int rt);
		object call(int package_, int o_, int method_, int args_, ref int e, ref int rt);
		object call_static(int package_, int klass_, int method_, int args_, ref int e, ref int rt);
		object enum_value(int package_, int klass_, int name_, ref int e, ref int rt);
		object prop_fetch(int o_, int prop_name_, ref int e, ref int rt);
		void prop_store(int o_, int prop_name_, int value_, ref int e);
		object prop_fetch_static(int package_, int klass_, int prop_name_, ref int e, ref int rt);
		void prop_store_static(int package_, int klass_, int prop_name_, int value_, ref int e);
		object mkarray(int package_, int basetype_, int dims_, int values_, ref int e, ref int rt);
		int array_fetchsize(int o_, ref int e);
		object array_fetch(int o_, int i, ref int e, ref int rt);
		void array_store(int o_, int i, int v_, ref int e);
		object enumeration(int o_, ref int e, ref int rt);
		int extract_target(int o_, ref int e);
		void svdump(int ptr, ref int e);
		int boolify(int o_, ref int e);
		double numify(int o_, ref int e);
		string stringify(int o_, ref int e);
		void gch_free(int o_, ref int e);
	}
}
