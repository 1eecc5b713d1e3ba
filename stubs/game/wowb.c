/* Stand-in for the game client (the T12 WowB.exe): a native program that does nothing and stays
 * open until it is closed (killed), so the launcher can start it and see it running. */
#include <unistd.h>

int main(void)
{
    for (;;)
        pause();
    return 0;
}
