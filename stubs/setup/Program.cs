// Stand-in for the real GoSign Desktop setup, which cannot be had here. It is embedded into the
// updater as the resource app; it installs nothing, prints one line and exits 0.
using System;

namespace GoSignSetupStandIn
{
    class Program
    {
        static int Main()
        {
            Console.WriteLine("GoSign Desktop setup stand-in: nothing installed");
            return 0;
        }
    }
}
