
#!perl
# The example's script: Example.exe runs it when it starts, and then calls greet.
use strict;
use warnings;
use PerlNET qw(System.Text);

print "Perl got: @ARGV\n";
my $text = PerlNET::ctor('StringBuilder', 'Hello');
PerlNET::call($text, 'Append', ' from .NET');
print "StringBuilder: $text (length ", PerlNET::prop_fetch($text, 'Length'), ")\n";
warn "a warning\n";

sub greet {
	my ($name, $times) = @_;
	return join ', ', ("hello $name") x $times;
}
__END__
