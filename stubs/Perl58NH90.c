/*
 * Stand-in for Perl58NH90, the native Perl host that PerlRuntime's DllImports name. It is a small
 * host written for PerlRuntime over Debian's libperl, not that library. Interpreters and SVs are
 * named by small ints, slots in the tables below, because pointers don't fit in an int. Perl code
 * reaches .NET through the PerlNET:: XS subs, which call back into the Interpreter through the
 * vtable of its IInterpreter COM interface. PerlNET.pm, beside the library, is the Perl side.
 */
#define PERL_NO_GET_CONTEXT
#include <EXTERN.h>
#include <perl.h>
#include <XSUB.h>
#include <dlfcn.h>
#include <stdint.h>

/* An object result as Mono marshals it: vt, 6 reserved bytes, the value, 24 bytes in all. */
typedef struct {
	unsigned short vt, reserved[3];
	union {
		signed char c; short s; int i; long long ll; unsigned char uc; unsigned short us;
		unsigned int ui; unsigned long long ull; float f; double d; short b; uint16_t *bstr;
		struct { void **vtbl; } *unknown;
	};
	void *record;
} VARIANT;

enum { VT_I2 = 2, VT_I4, VT_R4, VT_R8, VT_BSTR = 8, VT_DISPATCH, VT_BOOL = 11,
       VT_I1 = 16, VT_UI1, VT_UI2, VT_UI4, VT_I8, VT_UI8 };

/* A decimal parameter as Mono passes it. */
typedef struct { unsigned short reserved; unsigned char scale, sign; uint32_t hi32; uint64_t lo64; } DECIMAL;

/* IInterpreter: IUnknown's three slots, then its methods in the order of src/IInterpreter.cs. */
typedef struct Interp { struct Vtbl *v; } Interp;
struct Vtbl {
	void *QueryInterface, *AddRef, *Release;
	int (*argv)(Interp *, int perl, int *rt, VARIANT *);
	int (*typeof_)(Interp *, int package, int klass, int *e, int *rt, VARIANT *);
	int (*ctor)(Interp *, int package, int klass, int args, int *e, int *rt, VARIANT *);
	int (*call)(Interp *, int package, int o, int method, int args, int *e, int *rt, VARIANT *);
	int (*call_static)(Interp *, int package, int klass, int method, int args, int *e, int *rt, VARIANT *);
	int (*enum_value)(Interp *, int package, int klass, int name, int *e, int *rt, VARIANT *);
	int (*prop_fetch)(Interp *, int o, int name, int *e, int *rt, VARIANT *);
	int (*prop_store)(Interp *, int o, int name, int value, int *e);
	int (*prop_fetch_static)(Interp *, int package, int klass, int name, int *e, int *rt, VARIANT *);
	int (*prop_store_static)(Interp *, int package, int klass, int name, int value, int *e);
	int (*mkarray)(Interp *, int package, int klass, int dims, int values, int *e, int *rt, VARIANT *);
	int (*array_fetchsize)(Interp *, int o, int *e, int *size);
	int (*array_fetch)(Interp *, int o, int i, int *e, int *rt, VARIANT *);
	int (*array_store)(Interp *, int o, int i, int value, int *e);
	int (*enumeration)(Interp *, int o, int *e, int *rt, VARIANT *);
	int (*extract_target)(Interp *, int weak, int *e, int *target);
	int (*svdump)(Interp *, int sv, int *e);
	int (*boolify)(Interp *, int o, int *e, int *b);
	int (*numify)(Interp *, int o, int *e, double *d);
	int (*stringify)(Interp *, int o, int *e, uint16_t **s);
	int (*gch_free)(Interp *, int o, int *e);
};

/* The interpreters: each with the Interpreter that it calls back and the last error it reported. */
static struct { PerlInterpreter *perl; Interp *ii; int err; } hosts[16];

#define dHOST(h) PerlInterpreter *my_perl = hosts[h].perl; PERL_SET_CONTEXT(my_perl)

static int host(pTHX) {
	int h = 1;
	while (hosts[h].perl != my_perl) h++;
	return h;
}

/* The SVs that handles name; each slot holds one reference. Slot 0 is never used. */
static SV **svs;
static int *unused, nsvs = 1, nunused, cap;

static int keep(SV *sv) {
	int h = nunused ? unused[--nunused] : nsvs++;
	if (h >= cap) {
		cap += 256;
		svs = realloc(svs, cap * sizeof *svs);
		unused = realloc(unused, cap * sizeof *unused);
	}
	svs[h] = sv;
	return h;
}

static void let_go(pTHX_ int h) {
	SV *sv = svs[h];
	svs[h] = NULL;
	unused[nunused++] = h;
	SvREFCNT_dec(sv);
}

/* $@ as a handle that the host keeps until it reports the next error, or 0. */
static int error(pTHX_ int h) {
	if (!SvTRUE(ERRSV)) return 0;
	if (hosts[h].err) let_go(aTHX_ hosts[h].err);
	return hosts[h].err = keep(newSVsv(ERRSV));
}

static SV *utf16(pTHX_ const uint16_t *w, STRLEN n) {
	SV *sv = newSVpvs("");
	U8 *d = (U8 *) SvGROW(sv, 3 * n + 1);
	STRLEN i;
	for (i = 0; i < n; i++) {
		UV c = w[i];
		if (c >= 0xD800 && c < 0xDC00 && i + 1 < n) c = 0x10000 + ((c - 0xD800) << 10) + (w[++i] - 0xDC00);
		d = uvchr_to_utf8(d, c);
	}
	*d = 0;
	SvCUR_set(sv, d - (U8 *) SvPVX(sv));
	SvUTF8_on(sv);
	return sv;
}

#define BSTRLEN(b) (((const uint32_t *) (b))[-1] / 2)

/* A BSTR that a callback returned, which the host frees. */
static SV *from_bstr(pTHX_ uint16_t *b) {
	SV *sv;
	if (!b) return newSV(0);
	sv = utf16(aTHX_ b, BSTRLEN(b));
	free((char *) b - 4);
	return sv;
}

/* A BSTR for Mono, which frees it. */
static uint16_t *to_bstr(pTHX_ SV *sv) {
	STRLEN n, len;
	const U8 *s = (const U8 *) SvPVutf8(sv, n), *end = s + n;
	uint32_t *b = malloc(4 + 2 * n + 2);
	uint16_t *w = (uint16_t *) (b + 1), *d = w;
	while (s < end) {
		UV c = utf8n_to_uvchr(s, end - s, &len, UTF8_ALLOW_ANY);
		s += len ? len : 1;
		if (c > 0xFFFF) {
			c -= 0x10000;
			*d++ = 0xD800 + (c >> 10);
			c = 0xDC00 + (c & 0x3FF);
		}
		*d++ = c;
	}
	*d = 0;
	b[0] = 2 * (d - w);
	return w;
}

/* A PerlNET::Object that owns a GCHandle. */
static SV *object(pTHX_ int gch) {
	return sv_bless(newRV_noinc(newSViv(gch)), gv_stashpvs("PerlNET::Object", GV_ADD));
}

static int gch(pTHX_ SV *sv) {
	return SvROK(sv) ? SvIV(SvRV(sv)) : 0;
}

/* A callback's object result: with rt 1, a GCHandle or a char. */
static SV *value(pTHX_ int rt, VARIANT *r) {
	switch (r->vt) {
	case VT_I1: return newSViv(r->c);
	case VT_I2: return newSViv(r->s);
	case VT_I4: return rt ? object(aTHX_ r->i) : newSViv(r->i);
	case VT_I8: return newSViv(r->ll);
	case VT_UI1: return newSVuv(r->uc);
	case VT_UI2: return rt ? utf16(aTHX_ &r->us, 1) : newSVuv(r->us);
	case VT_UI4: return newSVuv(r->ui);
	case VT_UI8: return newSVuv(r->ull);
	case VT_R4: return newSVnv(r->f);
	case VT_R8: return newSVnv(r->d);
	case VT_BOOL: return newSVsv(boolSV(r->b));
	case VT_BSTR: return from_bstr(aTHX_ r->bstr);
	case VT_DISPATCH: /* a boxed decimal, which Mono hands over as no number */
		if (r->unknown) ((unsigned (*)(void *)) r->unknown->vtbl[2])(r->unknown);
	}
	return newSV(0);
}

/* A callback's result, or a die with the exception that it reported. */
static SV *answer(pTHX_ int e, SV *sv) {
	if (e) {
		SvREFCNT_dec(sv);
		croak_sv(sv_2mortal(object(aTHX_ e)));
	}
	return sv ? sv_2mortal(sv) : NULL;
}

/* One XS sub a callback. The handles that it lends (the calling package, names, values and args
   as an array reference) are given back when the callback returns. */
#define XSUB(name, n) static XS(XS_PerlNET_##name) { \
	dXSARGS; \
	int e = 0, rt = 0, lent[4], nlent = 0; \
	Interp *ii = hosts[host(aTHX)].ii; \
	VARIANT r = { 0 }; \
	PERL_UNUSED_VAR(rt); PERL_UNUSED_VAR(r); \
	if (items < n) croak_xs_usage(cv, #n " arguments");
#define LEND(sv) (lent[nlent++] = keep(SvREFCNT_inc(sv)))
#define PACKAGE (lent[nlent++] = keep(newSVpv(CopSTASHPV(PL_curcop), 0)))
#define ARGS(i) (lent[nlent++] = keep(newRV_noinc((SV *) av_make(items - (i), &ST(i)))))
#define ANSWER(sv) \
	while (nlent) let_go(aTHX_ lent[--nlent]); \
	ST(0) = answer(aTHX_ e, sv); \
	XSRETURN(ST(0) != NULL); }
#define RESULT value(aTHX_ rt, &r)

XSUB(typeof, 1)
	int package = PACKAGE, klass = LEND(ST(0));
	ii->v->typeof_(ii, package, klass, &e, &rt, &r);
	ANSWER(RESULT)

XSUB(ctor, 1)
	int package = PACKAGE, klass = LEND(ST(0)), args = ARGS(1);
	ii->v->ctor(ii, package, klass, args, &e, &rt, &r);
	ANSWER(RESULT)

XSUB(call, 2)
	int package = PACKAGE, method = LEND(ST(1)), args = ARGS(2);
	ii->v->call(ii, package, gch(aTHX_ ST(0)), method, args, &e, &rt, &r);
	ANSWER(RESULT)

XSUB(call_static, 2)
	int package = PACKAGE, klass = LEND(ST(0)), method = LEND(ST(1)), args = ARGS(2);
	ii->v->call_static(ii, package, klass, method, args, &e, &rt, &r);
	ANSWER(RESULT)

XSUB(enum_value, 2)
	int package = PACKAGE, klass = LEND(ST(0)), name = LEND(ST(1));
	ii->v->enum_value(ii, package, klass, name, &e, &rt, &r);
	ANSWER(RESULT)

XSUB(prop_fetch, 2)
	int name = LEND(ST(1));
	ii->v->prop_fetch(ii, gch(aTHX_ ST(0)), name, &e, &rt, &r);
	ANSWER(RESULT)

XSUB(prop_store, 3)
	int name = LEND(ST(1)), val = LEND(ST(2));
	ii->v->prop_store(ii, gch(aTHX_ ST(0)), name, val, &e);
	ANSWER(NULL)

XSUB(prop_fetch_static, 2)
	int package = PACKAGE, klass = LEND(ST(0)), name = LEND(ST(1));
	ii->v->prop_fetch_static(ii, package, klass, name, &e, &rt, &r);
	ANSWER(RESULT)

XSUB(prop_store_static, 3)
	int package = PACKAGE, klass = LEND(ST(0)), name = LEND(ST(1)), val = LEND(ST(2));
	ii->v->prop_store_static(ii, package, klass, name, val, &e);
	ANSWER(NULL)

XSUB(mkarray, 3)
	int package = PACKAGE, klass = LEND(ST(0)), dims = LEND(ST(1)), values = LEND(ST(2));
	ii->v->mkarray(ii, package, klass, dims, values, &e, &rt, &r);
	ANSWER(RESULT)

XSUB(array_fetchsize, 1)
	int size = 0;
	ii->v->array_fetchsize(ii, gch(aTHX_ ST(0)), &e, &size);
	ANSWER(newSViv(size))

XSUB(array_fetch, 2)
	ii->v->array_fetch(ii, gch(aTHX_ ST(0)), SvIV(ST(1)), &e, &rt, &r);
	ANSWER(RESULT)

XSUB(array_store, 3)
	int val = LEND(ST(2));
	ii->v->array_store(ii, gch(aTHX_ ST(0)), SvIV(ST(1)), val, &e);
	ANSWER(NULL)

XSUB(enumeration, 1)
	ii->v->enumeration(ii, gch(aTHX_ ST(0)), &e, &rt, &r);
	ANSWER(RESULT)

/* The weak handle that newobj kept goes back once; the target comes back while it lives. */
XSUB(extract_target, 1)
	SV *weak = SvROK(ST(0)) && SvTYPE(SvRV(ST(0))) == SVt_PVHV
		? hv_deletes((HV *) SvRV(ST(0)), "PerlNET::weak", 0) : NULL;
	int target = 0;
	if (weak) ii->v->extract_target(ii, SvIV(weak), &e, &target);
	ANSWER(target ? object(aTHX_ target) : newSV(0))

XSUB(svdump, 1)
	int val = LEND(ST(0));
	ii->v->svdump(ii, val, &e);
	ANSWER(NULL)

XSUB(boolify, 1)
	int b = 0;
	ii->v->boolify(ii, gch(aTHX_ ST(0)), &e, &b);
	ANSWER(newSVsv(boolSV(b)))

XSUB(numify, 1)
	double d = 0;
	ii->v->numify(ii, gch(aTHX_ ST(0)), &e, &d);
	ANSWER(newSVnv(d))

XSUB(stringify, 1)
	uint16_t *s = NULL;
	ii->v->stringify(ii, gch(aTHX_ ST(0)), &e, &s);
	ANSWER(from_bstr(aTHX_ s))

XSUB(gch_free, 1)
	ii->v->gch_free(ii, gch(aTHX_ ST(0)), &e);
	ANSWER(NULL)

EXTERN_C void boot_DynaLoader(pTHX_ CV *cv);

#define REGISTER(name) newXS("PerlNET::" #name, XS_PerlNET_##name, __FILE__);

static void xs_init(pTHX) {
	newXS("DynaLoader::boot_DynaLoader", boot_DynaLoader, __FILE__);
	REGISTER(typeof) REGISTER(ctor) REGISTER(call) REGISTER(call_static) REGISTER(enum_value)
	REGISTER(prop_fetch) REGISTER(prop_store) REGISTER(prop_fetch_static) REGISTER(prop_store_static)
	REGISTER(mkarray) REGISTER(array_fetchsize) REGISTER(array_fetch) REGISTER(array_store)
	REGISTER(enumeration) REGISTER(extract_target) REGISTER(svdump)
	REGISTER(boolify) REGISTER(numify) REGISTER(stringify) REGISTER(gch_free)
}

void destroy(int h) {
	dHOST(h);
	if (hosts[h].err) let_go(aTHX_ hosts[h].err);
	perl_destruct(my_perl);
	perl_free(my_perl);
	memset(&hosts[h], 0, sizeof hosts[h]);
}

/* Runs perl [-d] -I<this library's folder> -MPerlNET -x FILENAME, with @ARGV from Interpreter.argv. */
int create(Interp *ii, int debug, const char *filename, const char *progname, const char *check,
           int paperl, int *exitstatus) {
	static int booted;
	char **argv = calloc(7, sizeof *argv), *slash;
	int argc = 0, h = 1, rt = 0, e = 0, n = 0, i;
	VARIANT r = { 0 };
	Dl_info self;
	PerlInterpreter *my_perl;
	if (*exitstatus == 1) dup2(1, 2);
	if (!booted++) {
		/* libperl goes global, so that the XS modules that Perl code loads find its symbols. */
		int c = 0;
		char **v = NULL, **env = NULL;
		dladdr((void *) perl_alloc, &self);
		dlopen(self.dli_fname, RTLD_NOW | RTLD_NOLOAD | RTLD_GLOBAL);
		PERL_SYS_INIT3(&c, &v, &env);
	}
	dladdr((void *) create, &self);
	argv[argc++] = strdup(progname);
	if (debug) argv[argc++] = "-d";
	argv[argc] = malloc(strlen(self.dli_fname) + 4);
	sprintf(argv[argc], "-I%s", self.dli_fname);
	slash = strrchr(argv[argc++], '/');
	if (slash) *slash = 0; else strcpy(argv[argc - 1], "-I.");
	argv[argc++] = "-MPerlNET";
	argv[argc++] = "-x";
	argv[argc++] = strdup(filename);

	while (hosts[h].perl) h++;
	hosts[h].perl = my_perl = perl_alloc();
	hosts[h].ii = ii;
	((unsigned (*)(Interp *)) ii->v->AddRef)(ii);
	PERL_SET_CONTEXT(my_perl);
	perl_construct(my_perl);
	PL_exit_flags |= PERL_EXIT_DESTRUCT_END;
	if ((*exitstatus = perl_parse(my_perl, xs_init, argc, argv, NULL))) {
		destroy(h);
		return 0;
	}
	ii->v->argv(ii, h, &rt, &r);
	if (rt) {
		ii->v->array_fetchsize(ii, r.i, &e, &n);
		for (i = 0; i < n; i++) {
			VARIANT arg = { 0 };
			int art = 0;
			ii->v->array_fetch(ii, r.i, i, &e, &art, &arg);
			av_push(GvAVn(PL_argvgv), value(aTHX_ art, &arg));
		}
		ii->v->gch_free(ii, r.i, &e);
	}
	(void) check;
	(void) paperl;
	*exitstatus = perl_run(my_perl);
	PerlIO_flush(NULL);
	return h;
}

void eval(int h, const char *cmd, int *err) {
	dHOST(h);
	SV *code = newSVpv(cmd, 0);
	SvUTF8_on(code);
	ENTER;
	SAVETMPS;
	eval_sv(sv_2mortal(code), G_VOID | G_DISCARD);
	*err = error(aTHX_ h);
	FREETMPS;
	LEAVE;
}

int newobj(int h, const char *package, int weak, int mixed) {
	dHOST(h);
	HV *hv = newHV();
	(void) mixed;
	hv_stores(hv, "PerlNET::weak", newSViv(weak));
	return keep(sv_bless(newRV_noinc((SV *) hv), gv_stashpv(package, GV_ADD)));
}

/* pushmark opens the call frame, each push adds one value, and the call closes the frame. */
void pushmark(int h) {
	dHOST(h);
	dSP;
	ENTER;
	SAVETMPS;
	PUSHMARK(SP);
	PUTBACK;
}

static void push(pTHX_ SV *sv) {
	dSP;
	XPUSHs(sv);
	PUTBACK;
}

#define PUSH(name, type, sv) void name(int h, type v) { dHOST(h); push(aTHX_ sv_2mortal(sv)); }
PUSH(pushstr, const uint16_t *, v ? utf16(aTHX_ v, BSTRLEN(v)) : newSV(0))
PUSH(pushgch, int, object(aTHX_ v))
PUSH(pushBoolean, int, newSVsv(boolSV(v)))
PUSH(pushChar, int, utf16(aTHX_ &(uint16_t) { v }, 1))
PUSH(pushDouble, double, newSVnv(v))
PUSH(pushSingle, float, newSVnv(v))
PUSH(pushSByte, signed char, newSViv(v))
PUSH(pushInt16, short, newSViv(v))
PUSH(pushInt32, int, newSViv(v))
PUSH(pushInt64, long long, newSViv(v))
PUSH(pushByte, unsigned char, newSVuv(v))
PUSH(pushUInt16, unsigned short, newSVuv(v))
PUSH(pushUInt32, unsigned int, newSVuv(v))
PUSH(pushUInt64, unsigned long long, newSVuv(v))
PUSH(pushDecimal, DECIMAL, newSVnv((v.hi32 * 18446744073709551616.0 + v.lo64) / pow(10, v.scale)
                                   * (v.sign & 0x80 ? -1 : 1)))

void pushsv(int h, int sv) {
	dHOST(h);
	push(aTHX_ svs[sv]);
}

void pushnull(int h) {
	dHOST(h);
	push(aTHX_ sv_newmortal());
}

static int result(int h, int method, const char *sub, I32 flags, int *err) {
	dHOST(h);
	dSP;
	SV *r = NULL;
	I32 n = method ? call_method(sub, flags | G_EVAL) : call_pv(sub, flags | G_EVAL);
	SPAGAIN;
	SP -= n;
	if (!(*err = error(aTHX_ h)) && n)
		r = flags == G_LIST ? newRV_noinc((SV *) av_make(n, SP + 1)) : SvOK(SP[1]) ? newSVsv(SP[1]) : NULL;
	PUTBACK;
	FREETMPS;
	LEAVE;
	return r ? keep(r) : 0;
}

void callvoid(int h, int method, const char *sub, int *err) {
	result(h, method, sub, G_VOID, err);
}

int callobj(int h, int method, const char *sub, int *err) {
	return result(h, method, sub, G_SCALAR, err);
}

int callarray(int h, int method, const char *sub, int wantarray, int *err) {
	return result(h, method, sub, wantarray ? G_LIST : G_SCALAR, err);
}

void decref(int h, int sv) {
	dHOST(h);
	let_go(aTHX_ sv);
}

int sv_2bool_(int h, int sv) { dHOST(h); return SvTRUE(svs[sv]); }
int sv_2iv_(int h, int sv) { dHOST(h); return SvIV(svs[sv]); }
double sv_2nv_(int h, int sv) { dHOST(h); return SvNV(svs[sv]); }
long long sv_2i64_(int h, int sv) { dHOST(h); return SvIV(svs[sv]); }
uint16_t *sv_2pv_(int h, int sv) { dHOST(h); return to_bstr(aTHX_ svs[sv]); }

/* For SV and AV: 0 undef, 1 integer, 2 number, 3 string, 4 array, 5 unblessed array reference, 6 other. */
int sv_type_(int h, int sv) {
	dHOST(h);
	SV *s = svs[sv];
	if (SvTYPE(s) == SVt_PVAV) return 4;
	SvGETMAGIC(s);
	if (SvROK(s)) return !sv_isobject(s) && SvTYPE(SvRV(s)) == SVt_PVAV ? 5 : 6;
	if (SvPOK(s)) return 3;
	if (SvIOK(s)) return 1;
	if (SvNOK(s)) return 2;
	return SvOK(s) ? 6 : 0;
}

int sv_rv_(int h, int sv) {
	dHOST(h);
	return SvROK(svs[sv]) ? keep(SvREFCNT_inc(SvRV(svs[sv]))) : 0;
}

int sv_isa_(int h, int sv, const char *package) {
	dHOST(h);
	return sv_isobject(svs[sv]) && sv_derived_from(svs[sv], package);
}

void sv_dump_(int h, int sv) {
	dHOST(h);
	sv_dump(svs[sv]);
}

int av_count_(int h, int av) {
	dHOST(h);
	return av_top_index((AV *) svs[av]) + 1;
}

int av_fetch_(int h, int av, int i) {
	dHOST(h);
	SV **e = av_fetch((AV *) svs[av], i, 0);
	return keep(SvREFCNT_inc(e ? *e : &PL_sv_undef));
}
