/*
 * Given exactly one argument, an XML script path, it parses the script with MassParser and then
 * writes "massware.c" in the current directory; otherwise it prints usage and exits with code 1.
 */
using System;
using System.IO;
using System.Diagnostics;

namespace MassGen
{
    class Program
    {
        static void Main(string[] args)
        {
            if (args.Length != 1)
            {
                string exename = Path.GetFileName(Process.GetCurrentProcess().MainModule.FileName);
                Console.WriteLine("Usage: " + exename + " InputXMLScript");
                Environment.Exit(1);
            }

            MassParser massParser = new MassParser();
            massParser.Parse(args[0]);
            massParser.Generate("massware.c");
        }
    }
}
