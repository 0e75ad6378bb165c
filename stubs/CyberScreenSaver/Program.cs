// Stand-in for the CyberScreenSaver screensaver that this setup installs. The real screensaver is a
// separate program, not in this repository and not rebuilt here; this one shows nothing and exits.
namespace CyberScreenSaver
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            return 0;
        }
    }
}
