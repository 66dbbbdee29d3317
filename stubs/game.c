/* Stand-in for the game's program, "Raging Blast 2.exe", which Play (launcher and mod manager)
 * starts. Not the game: it prints how it was started, then stays running RB2_GAME_SECONDS seconds
 * (default 60) so that the "game running" checks see its process. Build it into a game folder:
 *   gcc -O2 -o "GAMEFOLDER/Raging Blast 2.exe" stubs/game.c */
#include <stdio.h>
#include <stdlib.h>
#include <unistd.h>

int main(int argc, char **argv)
{
    char cwd[4096];
    const char *seconds = getenv("RB2_GAME_SECONDS");
    printf("game stand-in started in %s", getcwd(cwd, sizeof cwd) ? cwd : "?");
    for (int i = 1; i < argc; i++) printf(" [%s]", argv[i]);
    printf("\n");
    fflush(stdout);
    sleep(seconds ? (unsigned)atoi(seconds) : 60);
    return 0;
}
