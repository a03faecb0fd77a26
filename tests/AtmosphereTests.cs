using System;
using System.IO;
using System.Linq;
using BoneLib.BoneMenu;
using Tripod_invasion.Example;
using UnityEngine;
using Xunit;

namespace Tripod_invasion.Tests
{
    public class AtmosphereTests : HostTest
    {
        // "DAY / NIGHT" holds a slash, so its entries are looked up by page, not by path.
        static Element Entry(string page, string name) =>
            Page.Root.SubPages.Single(p => p.Name == "Tripod Invasion").SubPages.Single(p => p.Name == page).Elements.Single(e => e.Name == name);
        static void Press(string page, string name) => ((FunctionElement)Entry(page, name)).Press();
        static void Set(string page, string name, object v)
        {
            switch (Entry(page, name))
            {
                case BoolElement b: b.SetValue((bool)v); break;
                case IntElement n: n.SetValue((int)v); break;
                case FloatElement f: f.SetValue((float)v); break;
            }
        }
        static GameObject Live(string name) => Engine.LiveObjects.FirstOrDefault(g => g.name == name);
        static int Particles(string name) => Live(name)?.GetComponent<ParticleSystem>()?.particleCount ?? -1;

        [Fact]
        public void Day_night_buttons_tint_the_view_by_the_hour()
        {
            Press("DAY / NIGHT", "Night");
            Host.Run(2);
            Assert.Equal(23f, DayNight.Hour);
            Assert.True(DayNight.IsNight);
            GameObject shell = Live("TripodInvasion_DayNight");
            Assert.True(shell.activeSelf);
            Assert.Same(Camera.main.transform, shell.transform.parent);
            Color night = shell.GetComponent<MeshRenderer>().sharedMaterial.color;
            Assert.True(night.b > night.r);

            Set("DAY / NIGHT", "Night Darkness", 0.3f);
            Host.Run(1);
            Assert.True(shell.GetComponent<MeshRenderer>().sharedMaterial.color.a < night.a);

            Press("DAY / NIGHT", "Dusk");
            Host.Run(1);
            Color dusk = shell.GetComponent<MeshRenderer>().sharedMaterial.color;
            Assert.True(dusk.r > dusk.b);

            Press("DAY / NIGHT", "Morning");
            Host.Run(1);
            Assert.False(DayNight.IsNight);
            Press("DAY / NIGHT", "Midday (map as it is)");
            Host.Run(1);
            Assert.False(shell.activeSelf);
            Set("DAY / NIGHT", "Night Darkness", 0.82f);
        }

        [Fact]
        public void Day_night_cycle_runs_a_day_in_the_set_minutes()
        {
            Press("DAY / NIGHT", "Midday (map as it is)");
            Set("DAY / NIGHT", "Minutes Per Day", 5f);
            Set("DAY / NIGHT", "Day/Night Cycle Runs", true);
            Host.Run(600); // 10 s of a 300 s day: 0.8 h
            Assert.InRange(DayNight.Hour, 12.75f, 12.85f);
            Set("DAY / NIGHT", "Day/Night Cycle Runs", false);
            Host.Run(60);
            Assert.InRange(DayNight.Hour, 12.75f, 12.85f);
        }
    }
}
