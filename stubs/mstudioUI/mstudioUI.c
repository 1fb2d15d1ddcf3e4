/* Stand-in for the native licence library mstudioUI: the licence server cannot be had here,
   so both functions always refuse (-1) and read none of their arguments. */

int lcAdd(const char *mainFeature, const char *product, const char *app, const char *appMask,
          const char *ver, const char *verMask, unsigned short licenseFlag)
{
    return -1;
}

int lcCheck(void *wndMain)
{
    return -1;
}
