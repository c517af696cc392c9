// Stand-in for Zalvinor.China.iCUBE.exe and NeoiCube.exe, the programs that the upgrader starts: it says that it started.
using System;

namespace Zalvinor.China.iCUBE
{
    class Program
    {
        static void Main(string[] args)
        {
            Console.WriteLine(Environment.GetCommandLineArgs()[0] + " started");
        }
    }
}
