// Stand-in for the game client swwmhy.exe: records the arguments the launcher started it with in args.txt
// beside itself.
using System;
using System.IO;

File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "args.txt"), string.Join(" ", args));
