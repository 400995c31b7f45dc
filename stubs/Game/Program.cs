// Stand-in for the game's executable: starts the game stand-in and reads commands, one a line.
using System;
using System.Linq;

static class Program
{
    static void Main(string[] args)
    {
        var host = new Host(textMeshPro: !args.Contains("--no-tmp"));
        Console.WriteLine("Game stand-in ready. Commands: " + Host.Help);
        string line;
        while ((line = Console.ReadLine()) != null && host.Run(line)) { }
    }
}
