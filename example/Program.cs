using System;
using System.IO;

namespace Opsive.UltimateCharacterController.AddOns.VR.Example
{
    /// <summary>
    /// Runs a VR session file: `dotnet run --project example -- SESSION_FILE`.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 1 || !File.Exists(args[0])) {
                Console.Error.WriteLine("usage: dotnet run --project example -- SESSION_FILE");
                return 2;
            }
            Session.Run(File.ReadAllLines(args[0]), Console.Out);
            return 0;
        }
    }
}
