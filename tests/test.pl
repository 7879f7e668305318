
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

# The value of some Perl code, for the tests.
sub value {
	my $value = eval $_[0];
	die $@ if $@;
	return $value;
}

__END__
