# Stand-in: the Perl side of the native host in Perl58NH90.c, which loads it with -MPerlNET. The
# host defines the XS subs (PerlNET::typeof, ctor, call, ...); this file keeps the namespaces that
# packages declare, makes typed nulls, and gives .NET objects their Perl behaviour.
package PerlNET;
use strict;
use warnings;

my %namespaces;

# use PerlNET qw(System System.Text) declares namespaces for short type names in the caller.
sub import {
	shift;
	push @{$namespaces{caller()}}, @_;
}

sub _namespaces {
	return join '|', @{$namespaces{$_[0]} || []};
}

# A typed null: undef for .NET, whose System.Type picks an overload. The type is a System.Type
# or a full type name.
sub null {
	my $type = ref $_[0] ? $_[0] : PerlNET::typeof($_[0]);
	return bless \$type, 'PerlNET::null';
}

# A .NET object: a reference to its GCHandle, which it frees when Perl lets it go.
package PerlNET::Object;
use overload
	'bool' => \&PerlNET::boolify,
	'""' => \&PerlNET::stringify,
	'0+' => \&PerlNET::numify,
	fallback => 1;

sub DESTROY {
	PerlNET::gch_free($_[0]);
}

1;
