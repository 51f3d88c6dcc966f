/*
 * Builds a Host from the scenario file named by the only argument, with Console.Out as its writer,
 * runs and reports it, and exits 2 on a bad argument.
 */
using System;
using System.IO;

namespace Example;

public static class Program
{
    public static int Main(string[] args)
    {
        if (args.Length != 1 || !File.Exists(args[0]))
        {
            Console.Error.WriteLine("usage: dotnet run --project example -- <scenario file>");
            return 2;
        }
        Host host = Host.FromFile(args[0], Console.Out);
        host.RunScenario();
        host.Report();
        return 0;
    }
}
