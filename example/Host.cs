// Example host: does MelonLoader's part and no more. It registers the mod, gives it a scene with
// a ground and the player's rig, runs frames (the mod's hooks and the live components'), and
// presses or sets BoneMenu entries by path ("Tripod Invasion/Settings/Tripod Health"); it does the
// player's, the map's and another machine's part: fires the gun, moves the rig, places water, and
// plays a session's client.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BoneLib.BoneMenu;
using Il2CppSLZ.Marrow;
using UnityEngine;
using UnityEngine.SceneManagement;
using LabFusion.Network;
using LabFusion.SDK.Modules;
using MelonLoader;

namespace Tripod_invasion.Example
{
    public class Host
    {
        public Main Mod { get; private set; }

        // How many messages the session had sent after each frame, so a client gets them frame by frame.
        private readonly List<int> sentByFrame = new List<int>();

        /// <summary>Loads the mod and its first scene; UserData is the folder given, else ./UserData.
        /// With fusion, a stand-in melon "LabFusion" by "Lakatrazz" is loaded first, as the game
        /// would load that mod; without it no LabFusion is loaded and no session runs.</summary>
        public void Start(string userData = null, bool fusion = false)
        {
            Environment.SetEnvironmentVariable("TRIPOD_USERDATA", userData ?? Path.Combine(Directory.GetCurrentDirectory(), "UserData"));
            Engine.Reset();
            sentByFrame.Clear();
            Page.ResetRoot();
            MelonBase.FindMelon("LabFusion", "Lakatrazz")?.Unregister();
            ModuleManager.UnregisterModule<TripodFusionModule>();
            NetworkInfo.EndSession();
            if (fusion) new LabFusionMelon().Register("LabFusion", "Lakatrazz");
            Mod = new Main();
            Mod.Register("Tripod Invasion", "Tripod Invasion");
            Mod.OnInitializeMelon();
            LoadScene("Ground", 1);
        }

        /// <summary>A new scene: a flat 4 km ground at y = 0 and the player's rig at the origin.</summary>
        public void LoadScene(string name, int buildIndex)
        {
            SceneManager.SetActiveForHost(name, buildIndex);
            var ground = new GameObject("Ground");
            var box = ground.AddComponent<BoxCollider>();
            box.size = new Vector3(4000f, 1f, 4000f);
            box.center = new Vector3(0f, -0.5f, 0f);
            BoneLib.Player.RigManager = RigManager.Build(Vector3.zero);
            Mod.OnSceneWasInitialized(buildIndex, name);
            Mod.OnSceneWasLoaded(buildIndex, name);
        }

        /// <summary>One frame at 60 fps, in the engine's order.</summary>
        public void Frame()
        {
            Engine.Update(1f / 60f);
            Mod.OnUpdate();
            Engine.FixedUpdate();
            Mod.OnFixedUpdate();
            Engine.LateUpdate();
            Mod.OnLateUpdate();
            Engine.EndFrame();
            sentByFrame.Add(MessageRelay.Sent.Count);
        }

        public void Run(int frames) { for (int i = 0; i < frames; i++) Frame(); }

        /// <summary>The element at "Page/Sub/Entry" under the root page (names may hold "/"); null if there is none.</summary>
        public static Element Find(string path)
        {
            Page page = Page.Root;
            while (page != null)
            {
                var e = page.Elements.FirstOrDefault(x => x.Name == path);
                if (e != null) return e;
                page = page.SubPages.FirstOrDefault(p => path.StartsWith(p.Name + "/"));
                if (page != null) path = path.Substring(page.Name.Length + 1);
            }
            return null;
        }

        /// <summary>Presses a button (or opens a page link); false if the path names no button.</summary>
        public static bool Press(string path)
        {
            if (Find(path) is FunctionElement f) { f.Press(); return true; }
            return false;
        }

        /// <summary>Sets a value entry from text: on/off, a number or an enum value's name.</summary>
        public static bool Set(string path, string value)
        {
            switch (Find(path))
            {
                case BoolElement b: b.SetValue(value == "on" || value == "true" || value == "1"); return true;
                case IntElement n: n.SetValue(int.Parse(value)); return true;
                case FloatElement f: f.SetValue(float.Parse(value, System.Globalization.CultureInfo.InvariantCulture)); return true;
                case EnumElement e: e.SetValue((Enum)Enum.Parse(e.Value.GetType(), value, true)); return true;
                default: return false;
            }
        }

        /// <summary>The player's gun, in the right hand, aimed at that zone ("Hood", "Eye", "Leg",
        /// "Foot") of the first living tripod, fires once; false if there is no such tripod or zone.
        /// The tripod's health before and after the shot comes back.</summary>
        public static bool Fire(string zone, out float before, out float after)
        {
            before = after = 0f;
            TripodController t = Main.ActiveTripods.FirstOrDefault(x => x != null && !x.IsDead);
            TripodHitbox box = t == null || !Enum.TryParse(zone, true, out HitZone z) ? null
                : TripodHitbox.All.FirstOrDefault(h => h != null && h.Controller == t && h.Zone == z);
            if (box == null) return false;
            Transform hand = BoneLib.Player.RigManager.physicsRig.rightHand.transform;
            Gun gun = hand.GetComponentInChildren<Gun>();
            if (gun == null)
            {
                gun = new GameObject("Gun").AddComponent<Gun>();
                gun.transform.SetParent(hand, false);
                gun.firePointTransform = gun.transform;
            }
            gun.transform.LookAt(box.Col.bounds.center);
            before = t.Health;
            gun.Fire();
            after = t.Health;
            return true;
        }

        /// <summary>The player's rig stands at the point, as if they walked or swam there.</summary>
        public static void Move(Vector3 feet) => BoneLib.Player.RigManager.Teleport(feet, true);

        /// <summary>Loads the FluidLab stand-in, as the game would load that mod, and places one
        /// water volume with that centre and size in the scene.</summary>
        public static void AddWater(Vector3 center, Vector3 size) =>
            FluidLab.LiquidCreator.CreateLiquid(center, size, FluidLab.CommonDensities.Water, null);

        /// <summary>The mod starts again as client 1 of the session and its handler receives the
        /// messages the host sent, in order: each host frame's messages, then one client frame.</summary>
        public void StartClient()
        {
            var sent = MessageRelay.Sent.ToList();
            var ends = sentByFrame.Append(sent.Count).ToList();
            Mod.OnDeinitializeMelon();
            Start(Environment.GetEnvironmentVariable("TRIPOD_USERDATA"), fusion: true);
            NetworkInfo.StartSession(isHost: false, localPlayerId: 1);
            var handler = ModuleMessageManager.GetHandler<TripodNetMessage>();
            int next = 0;
            foreach (int end in ends)
            {
                for (; next < end; next++) handler.Handle(sent[next]);
                Frame();
            }
        }

        public static void PrintMenu(Page page, string indent = "")
        {
            foreach (Element e in page.Elements)
            {
                string value = e switch { BoolElement b => " = " + b.Value, IntElement n => " = " + n.Value, FloatElement f => " = " + f.Value, EnumElement en => " = " + en.Value, _ => "" };
                Console.WriteLine(indent + e.Name + value);
                if (e is PageLinkElement link) PrintMenu(link.LinkedPage, indent + "  ");
            }
        }
    }

    /// <summary>The stand-in LabFusion mod: only there to be found by name and author.</summary>
    public sealed class LabFusionMelon : MelonBase { }
}
