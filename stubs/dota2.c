/* Stand-in for the Dota 2 game process (dota2), used so unMuteDota sees Dota running and loads
   steam_api64.dll from this binary's folder; it only sleeps until killed. */
#include <unistd.h>

int main(void)
{
    for (;;) pause();
}
