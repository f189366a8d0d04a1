// The host's part: starts the plug-in beside this program as BepInEx would, loads a scene,
// starts a round and runs one command a line from standard input.
using System;
using System.IO;

namespace Example
{
    public static class Program
    {
        public static void Main()
        {
            Host host = new Host();
            host.Start(Path.Combine(AppContext.BaseDirectory, "StrangeModel.dll"));
            string line;
            while ((line = Console.ReadLine()) != null) host.Run(line);
        }
    }
}
