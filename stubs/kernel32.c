/* Stand-in for kernel32's OutputDebugString, which Interpreter.debug calls: it writes the message
   to standard error. */
#include <stdio.h>

void OutputDebugString(const char *message) {
	fprintf(stderr, "%s\n", message);
}
