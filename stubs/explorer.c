/* Stand-in for the Windows shell (explorer.exe), which is not on these machines: a native
   program that only stays running until it is ended. Built with cc into stubs/explorer.exe. */
#include <unistd.h>

int main(void)
{
  for (;;) pause();
}
