// Stand-in for the ClassicUO game client. It takes the arguments that Launcher.Play passes
// (-settings FILE -profilespath DIR), prints the server and game folder named in the settings
// file, and keeps running until it is closed, as the client does.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Web.Script.Serialization;

internal static class ClassicUO {
    private static int Main(string[] args) {
        int index = Array.IndexOf(args, "-settings");
        if (index < 0 || index + 1 >= args.Length) {
            Console.Error.WriteLine("-settings FILE gerekli.");
            return 1;
        }
        var settings = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(args[index + 1]));
        Console.WriteLine("ip: " + settings["ip"]);
        Console.WriteLine("port: " + settings["port"]);
        Console.WriteLine("ultimaonlinedirectory: " + settings["ultimaonlinedirectory"]);
        Thread.Sleep(Timeout.Infinite);
        return 0;
    }
}
