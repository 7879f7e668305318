
#!perl
# The tests' script. The tests run it in one shared interpreter with no arguments; Host.Main runs
# it in a process of its own with the arguments of a start test.
use strict;
use warnings;

if (@ARGV) {
	print "ARGV: @ARGV\n";
	warn "to standard error\n";
	print "debugger\n" if $^P;
	exit $1 if "@ARGV" =~ /\bexit (\d+)/;
}

# The value of some Perl code, in the caller's context.
sub value {
	my $code = "no strict 'vars'; $_[0]";
	my @value = wantarray ? eval $code : scalar eval $code;
	die $@ if $@;
	return wantarray ? @value : $value[0];
}

# The arguments as Perl sees them.
sub describe {
	return join '|', map { !defined $_ ? 'undef' : ref $_ ? ref($_) . " $_" : $_ } @_;
}

# The items of a .NET collection, through enumeration.
sub items {
	my $items = PerlNET::enumeration($_[0]);
	return join ',', map { PerlNET::array_fetch($items, $_) } 0 .. PerlNET::array_fetchsize($items) - 1;
}

package Thing;

sub new {
	return bless {}, $_[0];
}

sub name {
	return "thing $_[1]";
}

__END__
