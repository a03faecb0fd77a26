// Example host's command line: --frames N, --press "Path[@frame]", --set "Path=value[@frame]", --menu,
// --fusion (LabFusion stand-in loaded, this machine hosting a session).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Tripod_invasion.Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int frames = 0; bool menu = false, fusion = false;
            var actions = new List<(int frame, string kind, string arg)>();
            for (int i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--frames": frames = int.Parse(args[++i]); break;
                    case "--menu": menu = true; break;
                    case "--fusion": fusion = true; break;
                    case "--press": case "--set":
                        string kind = args[i], arg = args[++i]; int at = 0, cut = arg.LastIndexOf('@');
                        if (cut > 0 && int.TryParse(arg.Substring(cut + 1), out at)) arg = arg.Substring(0, cut);
                        actions.Add((at, kind, arg)); break;
                    default: Console.Error.WriteLine("Unknown argument: " + args[i]); return 2;
                }
            }
            var host = new Host();
            host.Start(fusion: fusion);
            if (fusion) LabFusion.Network.NetworkInfo.StartSession(isHost: true);
            if (menu) Host.PrintMenu(BoneLib.BoneMenu.Page.Root);
            for (int f = 0; f <= frames; f++)
            {
                foreach (var a in actions.Where(a => a.frame == f))
                {
                    bool ok = a.kind == "--press" ? Host.Press(a.arg) : Host.Set(a.arg.Split('=')[0], a.arg.Substring(a.arg.IndexOf('=') + 1));
                    Console.WriteLine((ok ? "[host] " : "[host] not found: ") + a.kind.Substring(2) + " " + a.arg);
                }
                if (f < frames) host.Frame();
            }
            Console.WriteLine("[host] " + frames + " frames, " + Time.time.ToString("0.0") + " s. Live GameObjects:");
            foreach (var g in Engine.LiveObjects.GroupBy(g => g.name).OrderByDescending(g => g.Count()).ThenBy(g => g.Key))
                Console.WriteLine("  " + g.Count() + " x " + g.Key);
            host.Mod.OnDeinitializeMelon();
            return 0;
        }
    }
}
