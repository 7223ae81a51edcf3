// Stand-in for CleanCache.exe, the program's cache cleaner that this repo does not hold: clears the
// browser profile folders and exits with 0, or 1 when something could not be deleted.
using SelmeNex.Domain.Services.Application;

namespace CleanCache
{
    public static class Program
    {
        public static int Main()
        {
            return ProfileManager.Create().Clear() ? 0 : 1;
        }
    }
}
