// Stand-in for the game client (eqgame.exe), which cannot be had here: it says that it started,
// with its arguments and the login server it read from eqhost.txt in its working folder.
using System;
using System.IO;
using System.Linq;

public static class Program {
    public static void Main(string[] args) {
        var login = File.Exists("eqhost.txt") ? File.ReadAllLines("eqhost.txt").FirstOrDefault(line => line.StartsWith("\"")) : null;
        Console.WriteLine("eqgame stand-in started in " + Environment.CurrentDirectory + " with arguments [" + string.Join(" ", args) + "], login server " + (login ?? "(none)"));
    }
}
