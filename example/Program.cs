// Example host's command line: --frames N, --press "Path[@frame]", --set "Path=value[@frame]", --menu,
// --fire "Zone[@frame]", --move "x,y,z[@frame]", --scene "Name[@frame]", --water "cx,cy,cz,sx,sy,sz",
// --fusion (LabFusion stand-in loaded, this machine hosting a session) with --rig "x,y,z" (another
// player's rig) and --client (after the frames, the mod plays client 1 of that session).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace Tripod_invasion.Example
{
    public static class Program
    {
        /// <summary>
        /// Parses every argument first, then starts the host, does the one-off setup (water,
        /// session, second rig, menu dump), steps the frames while running each scheduled action on
        /// its frame, and prints a summary. Returns 2 on an unknown argument before anything
        /// starts, otherwise 0; a missing value after a flag or an unparsable number throws.
        /// </summary>
        public static int Main(string[] args)
        {
            int frames = 0; bool menu = false, fusion = false, client = false;
            string water = null, rig = null;
            var actions = new List<(int frame, string kind, string arg)>();
            for (int i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--frames": frames = int.Parse(args[++i]); break;
                    case "--menu": menu = true; break;
                    case "--fusion": fusion = true; break;
                    case "--client": client = true; break;
                    case "--water": water = args[++i]; break;
                    case "--rig": rig = args[++i]; break;
                    case "--press": case "--set": case "--fire": case "--move": case "--scene":
                        // Splits off an optional @frame at the last '@': "Tripod
                        // Invasion/Settings/Tripod Health=300@30" runs at frame 30. With no
                        // suffix, a leading '@' or a non-number after it, the text stays whole and
                        // runs at frame 0.
                        string kind = args[i], arg = args[++i]; int at = 0, cut = arg.LastIndexOf('@');
                        if (cut > 0 && int.TryParse(arg.Substring(cut + 1), out at)) arg = arg.Substring(0, cut);
                        actions.Add((at, kind, arg)); break;
                    default: Console.Error.WriteLine("Unknown argument: " + args[i]); return 2;
                }
            }
            var host = new Host();
            host.Start(fusion: fusion);
            if (water != null) { float[] w = Floats(water); Host.AddWater(new Vector3(w[0], w[1], w[2]), new Vector3(w[3], w[4], w[5])); }
            // The session starts after the water is placed and before the second rig is built;
            // --rig without --fusion is ignored.
            if (fusion) LabFusion.Network.NetworkInfo.StartSession(isHost: true);
            if (fusion && rig != null) Il2CppSLZ.Marrow.RigManager.Build(Point(rig), withCamera: false);
            if (menu) Host.PrintMenu(BoneLib.BoneMenu.Page.Root);
            // Makes frames + 1 passes, so frame-0 actions come before the first step and frame-N
            // actions after the last: with --frames 60, an action @60 sees all 60 frames and one
            // @61 never runs.
            for (int f = 0; f <= frames; f++)
            {
                foreach (var a in actions.Where(a => a.frame == f))
                {
                    int eq = a.arg.LastIndexOf('=');
                    bool ok = true; string note = "";
                    switch (a.kind)
                    {
                        case "--press": ok = Host.Press(a.arg); break;
                        // Splits at the last '=', so the path keeps any earlier '='; "=5" or a
                        // missing '=' fails because eq must be above 0.
                        case "--set": ok = eq > 0 && Host.Set(a.arg.Substring(0, eq), a.arg.Substring(eq + 1)); break;
                        case "--fire": ok = Host.Fire(a.arg, out float hb, out float ha); note = ": tripod health " + hb + " -> " + ha; break;
                        case "--move": Host.Move(Point(a.arg)); break;
                        // The new scene takes the next build index after the active one, so
                        // repeated --scene actions count up.
                        case "--scene": host.LoadScene(a.arg, UnityEngine.SceneManagement.SceneManager.GetActiveScene().buildIndex + 1); break;
                    }
                    // --move and --scene always report success; the health note for --fire is
                    // printed only when the shot happened.
                    Console.WriteLine((ok ? "[host] " : "[host] not found: ") + a.kind.Substring(2) + " " + a.arg + (ok ? note : ""));
                }
                if (f < frames) host.Frame();
            }
            var health = BoneLib.Player.RigManager.health;
            Console.WriteLine("[host] " + frames + " frames, " + Time.time.ToString("0.0") + " s; player health " + health.curr_Health + "/" + health.max_Health + ". Active GameObjects:");
            foreach (var g in Engine.LiveObjects.Where(g => g.activeInHierarchy).GroupBy(g => g.name).OrderByDescending(g => g.Count()).ThenBy(g => g.Key))
                Console.WriteLine("  " + g.Count() + " x " + g.Key);
            if (fusion && client)
            {
                // The host's tripods are listed before StartClient restarts the mod, so this list
                // can be compared with the client's.
                PrintTripods("[host] tripod ");
                host.StartClient();
                PrintTripods("[host] client tripod ");
            }
            host.Mod.OnDeinitializeMelon();
            return 0;
        }

        private static void PrintTripods(string line)
        {
            foreach (TripodController t in Tripod_invasion.Main.ActiveTripods)
                Console.WriteLine(line + t.NetId + " at " + t.GroundPosition + ", health " + t.Health.ToString("0") + ", " + (t.IsDead ? "dead" : "alive"));
        }

        /// <summary>
        /// Parses comma-separated numbers in the invariant culture, so "1.5,0,-2" gives 1.5, 0 and
        /// -2 whatever the machine's locale; an empty part throws.
        /// </summary>
        private static float[] Floats(string s) => s.Split(',').Select(x => float.Parse(x, CultureInfo.InvariantCulture)).ToArray();

        /// <summary>
        /// Uses the first three numbers only; any extra numbers are ignored and fewer than three
        /// throw.
        /// </summary>
        private static Vector3 Point(string s) { float[] p = Floats(s); return new Vector3(p[0], p[1], p[2]); }
    }
}
