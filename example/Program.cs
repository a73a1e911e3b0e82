// Does the host's part for the plug-in: loads it as BepInEx would, holds a level as the game would, and runs
// frames while it reads commands from standard input, one a line.
var host = new Host(args.Contains("client"));
Console.WriteLine("Ready. Commands: " + Host.Help);
for (string line; (line = Console.ReadLine()) != null && line.Trim() != "quit";)
    if (line.Trim().Length > 0) { Console.WriteLine("> " + line); host.Run(line.Trim()); }
host.Dispose();
