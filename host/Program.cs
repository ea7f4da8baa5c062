using System;
using System.IO;

// The start: stands where the engine and its scene files would be (see README).
// Boots the game, then runs one command a line from the file named by args[0], else standard input
// (see Commands). Screens go to standard output, the game's log to standard error.
public static class Program
{
    public static int Main(string[] args)
    {
        TextReader input = args.Length > 0 ? new StreamReader(args[0]) : Console.In;
        HostRunner runner = new HostRunner();
        string line;
        while (!runner.Quit && (line = input.ReadLine()) != null)
        {
            string output = runner.Run(line);
            if (output.Length > 0)
            {
                Console.WriteLine(output);
            }
        }
        return 0;
    }
}
