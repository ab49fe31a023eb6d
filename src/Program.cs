/*
 * Starts the program by running a CubeFrame on a single-threaded apartment thread, which Windows
 * Forms needs.
 */
using System;
namespace Magic120Cell
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            new CubeFrame().Run();
        }
    }
}
