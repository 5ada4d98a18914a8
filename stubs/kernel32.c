/* Stand-in for Windows' kernel32: the one function Program.Main calls. There is no console window
   here, so it returns none. Built with gcc as kernel32.dll beside the program. */
void *GetConsoleWindow(void)
{
    return 0;
}
