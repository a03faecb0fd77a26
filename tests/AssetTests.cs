/*
 * Runs the mod in a test host against a temporary asset folder and checks what it builds from user
 * files. The checks cover a tripod hood mesh scaled to a target size and textured from PNG or
 * JPEG, a horn clip decoded from 16-bit PCM WAV, and per-material submeshes on the F-22. They also
 * cover the procedural fallback with logged reasons for broken files, and the status report.
 * AssetHostTest writes the files, resets the caches, captures console output and starts the host.
 * Each test then presses menu entries, advances frames and inspects the spawned objects and the
 * log.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using Tripod_invasion.Example;
using UnityEngine;
using Xunit;

namespace Tripod_invasion.Tests
{
    /// <summary>
    /// Like HostTest, but the asset folder is filled before the mod starts (the mod reads it on its
    /// first scene), and the once-per-process caches are emptied so each test sees its own files.
    /// </summary>
    public abstract class AssetHostTest : IDisposable
    {
        protected readonly Host Host = new Host();
        /// <summary>
        /// Each test instance gets a fresh folder, which Dispose deletes.
        /// </summary>
        protected readonly string UserData = Path.Combine(Path.GetTempPath(), "tripod-test-" + Guid.NewGuid().ToString("N"));
        protected string Assets => Path.Combine(UserData, AssetLoader.FolderName);
        protected StringWriter Log;

        protected void Start(params (string name, byte[] data)[] files)
        {
            Directory.CreateDirectory(Assets);
            foreach (var f in files) File.WriteAllBytes(Path.Combine(Assets, f.name), f.data);
            // The loader cache and Main's private static _prewarmed flag persist across tests in
            // one process, so both are reset to make the warm-up run again over this test's files.
            AssetLoader.ClearCache();
            typeof(Main).GetField("_prewarmed", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
            Log = new StringWriter();
            // Console output goes to a synchronized writer, so tests can search the log text
            // through Log.
            Console.SetOut(TextWriter.Synchronized(Log));
            Host.Start(UserData);
        }

        public void Dispose()
        {
            // Restores a real stdout before shutting the mod down. Folder deletion ignores
            // IOException, so a file that can't be deleted does not fail the test.
            Console.SetOut(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true });
            Host.Mod?.OnDeinitializeMelon();
            try { Directory.Delete(UserData, true); } catch (IOException) { }
        }

        protected static byte[] Text(string s) => System.Text.Encoding.ASCII.GetBytes(s);

        // An RGBA8 PNG, every pixel the given colour.
        protected static byte[] Png(int w, int h, byte r, byte g, byte b)
        {
            var raw = new MemoryStream();
            // Each row is filter byte 0 followed by w copies of the opaque colour. Only the low
            // byte of width and height is set below, so both must be under 256.
            for (int y = 0; y < h; y++) { raw.WriteByte(0); for (int x = 0; x < w; x++) raw.Write(new[] { r, g, b, (byte)255 }); }
            var z = new MemoryStream();
            using (var zs = new ZLibStream(z, CompressionLevel.Optimal, true)) raw.WriteTo(zs);
            var f = new MemoryStream();
            f.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            void Chunk(string type, byte[] d)
            {
                f.Write(new[] { (byte)(d.Length >> 24), (byte)(d.Length >> 16), (byte)(d.Length >> 8), (byte)d.Length });
                f.Write(Text(type)); f.Write(d); f.Write(new byte[4]);
            }
            var ihdr = new byte[13]; ihdr[3] = (byte)w; ihdr[7] = (byte)h; ihdr[8] = 8; ihdr[9] = 6;
            Chunk("IHDR", ihdr); Chunk("IDAT", z.ToArray()); Chunk("IEND", new byte[0]);
            return f.ToArray();
        }

        // A 16-bit mono PCM WAV holding the given samples.
        protected static byte[] Wav(int rate, params short[] samples)
        {
            var m = new MemoryStream(); var w = new BinaryWriter(m);
            // The RIFF size counts the 4-byte WAVE tag, the 24-byte fmt chunk and the 8-byte data
            // header (36), plus two bytes per sample.
            w.Write(Text("RIFF")); w.Write(36 + samples.Length * 2); w.Write(Text("WAVE"));
            // The fmt fields are format 1 (PCM), one channel, the rate, a byte rate of rate*2,
            // block align 2 and 16 bits per sample.
            w.Write(Text("fmt ")); w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(rate); w.Write(rate * 2); w.Write((short)2); w.Write((short)16);
            w.Write(Text("data")); w.Write(samples.Length * 2); foreach (short s in samples) w.Write(s);
            return m.ToArray();
        }
    }

    public class AssetTests : AssetHostTest
    {
        // A box 2 wide, 1 high and 4 deep with one material, its .mtl and a red PNG texture.
        private static readonly (string, byte[])[] Hood =
        {
            ("TripodHood.obj", Text("mtllib TripodHood.mtl\nv -1 0 -2\nv 1 0 -2\nv 1 1 -2\nv -1 1 -2\nv -1 0 2\nv 1 0 2\nv 1 1 2\nv -1 1 2\n" +
                "vt 0 0\nvt 1 0\nvt 1 1\nvt 0 1\nusemtl Hull\nf 1/1 2/2 3/3 4/4\nf 5/1 8/4 7/3 6/2\nf 1/1 5/2 6/3 2/4\nf 4/1 3/2 7/3 8/4\nf 1/1 4/2 8/3 5/4\nf 2/1 6/2 7/3 3/4\n")),
            ("TripodHood.mtl", Text("newmtl Hull\nKd 1 1 1\nmap_Kd TripodHood.png\n")),
            ("TripodHood.png", Png(4, 4, 200, 10, 10)),
        };

        [Fact]
        public void Hood_model_in_the_folder_is_used_by_the_next_tripod()
        {
            Start(Hood);
            Assert.True(Host.Press("Tripod Invasion/Spawn Tripod Now"));
            Host.Run(5);
            var t = Assert.Single(Main.ActiveTripods);
            Assert.True(t.Parts.UsesCustomHood);
            var mf = t.Parts.MainHood.GetComponent<MeshFilter>();
            Vector3 size = mf.sharedMesh.bounds.size;
            // The box is 4 deep and 2 wide. Depth is expected to equal HoodTargetSize and width
            // half of it, so the proportions survive the scaling.
            Assert.Equal(AssetLoader.HoodTargetSize, size.z, 1);
            Assert.Equal(AssetLoader.HoodTargetSize / 2f, size.x, 1);
            var tex = (Texture2D)t.Parts.MainHood.GetComponent<MeshRenderer>().sharedMaterial.mainTexture;
            Assert.Equal(4, tex.width);
            // The .mtl's map_Kd names the red PNG, so a first pixel of (200,10,10) shows the
            // texture came from the folder.
            Assert.Equal(new Color32(200, 10, 10, 255), tex.GetPixels32()[0]);
        }

        [Fact]
        public void Horn_wav_in_the_folder_is_what_the_tripod_sounds()
        {
            // The samples 16384, -16384 and 8192, divided by 32768, give the 0.5, -0.5 and 0.25
            // checked below.
            Start(("horn.wav", Wav(8000, 16384, -16384, 8192)));
            AudioSource.PlayLog.Clear();
            Host.Press("Tripod Invasion/Spawn Tripod Now");
            var t = Assert.Single(Main.ActiveTripods);
            AudioClip clip = t.Parts.HornAudio.clip;
            Assert.Equal(("horn", 3, 1, 8000), (clip.name, clip.samples, clip.channels, clip.frequency));
            var data = new float[3];
            clip.GetData(data, 0);
            Assert.Equal(new[] { 0.5f, -0.5f, 0.25f }, data);
            // Advances at most 3600 frames, stopping once the tripod has played its horn.
            for (int i = 0; i < 60 * 60 && !AudioSource.PlayLog.Contains("horn"); i++) Host.Frame();
            Assert.Contains("horn", AudioSource.PlayLog);
            // The other sounds the warm-up looks for are missing: skipped without a word.
            Assert.DoesNotContain("nuke.wav not found", Log.ToString());
        }

        [Fact]
        public void Broken_model_and_sound_fall_back_to_procedural_ones()
        {
            // Each file is broken in a different way: the OBJ has vertices but no faces, the WAV
            // has a RIFF tag but no valid format, and the JPEG bytes are not an image.
            Start(("TripodHood.obj", Text("v 0 0 0\nv 1 0 0\n# no faces\n")), ("horn.wav", Text("RIFF....not a wave")),
                ("TripodHood.jpg", Text("not a jpeg")));
            Assert.True(Host.Press("Tripod Invasion/Spawn Tripod Now"));
            Host.Run(5);
            var t = Assert.Single(Main.ActiveTripods);
            Assert.False(t.Parts.UsesCustomHood);
            Assert.NotNull(t.Parts.MainHood.GetComponent<MeshFilter>().sharedMesh);
            // The fallback clip carries the proc_ prefix, which tells it apart from a loaded horn.
            Assert.Equal("proc_horn", t.Parts.HornAudio.clip.name);
            Assert.Contains("Unsupported WAV format: horn.wav", Log.ToString());
            Assert.Contains("Could not decode TripodHood.jpg", Log.ToString());
        }

        [Fact]
        public void Log_status_lists_the_asset_folder_and_what_it_found()
        {
            Start(("TripodHood.obj", Hood[0].Item2));
            // Clears the start-up output so only the status report is matched.
            Log.GetStringBuilder().Clear();
            Assert.True(Host.Press("Tripod Invasion/Settings/Log Status"));
            string log = Log.ToString();
            Assert.Contains("asset status (" + Assets + ")", log);
            Assert.Matches(@"mesh\s+TripodHood\.obj\s+FOUND", log);
            // F22.obj was not written, so it is reported as a procedural fallback; no tripod was
            // spawned, hence 0 alive.
            Assert.Matches(@"mesh\s+F22\.obj\s+procedural fallback", log);
            Assert.Contains("Tripods: 0 alive", log);
            // The folder holds a README.txt by this point, although the test wrote none.
            Assert.True(File.Exists(Path.Combine(Assets, "README.txt")));
        }

        [Fact]
        public void Aircraft_model_gets_a_material_per_part_from_its_mtl()
        {
            // Two usemtl groups have one triangle each: Skin maps camo.png, while Glass has only a
            // blue diffuse colour.
            Start(("F22.obj", Text("mtllib jet.mtl\nv 0 0 0\nv 1 0 0\nv 1 0 6\nv 0 1 6\nvt 0 0\nvt 1 0\nvt 1 1\n" +
                    "usemtl Skin\nf 1/1 2/2 3/3\nusemtl Glass\nf 1/1 3/3 4/2\n")),
                ("jet.mtl", Text("newmtl Skin\nKd 1 1 1\nmap_Kd camo.png\nnewmtl Glass\nKd 0 0 1\n")),
                ("camo.png", Png(2, 2, 20, 120, 30)));
            // A tripod is spawned and given 30 frames before the airstrike is called, and the jet
            // then gets 120 frames before it is looked up as Mil_F22.
            Host.Press("Tripod Invasion/Spawn Tripod Now");
            Host.Run(30);
            Assert.True(Host.Press("Tripod Invasion/CALL AIRSTRIKE/F-22 Raptor (missiles)"));
            Host.Run(120);
            var jet = GameObject.Find("Mil_F22");
            Assert.Equal(2, jet.GetComponent<MeshFilter>().sharedMesh.subMeshCount);
            Material[] mats = jet.GetComponent<MeshRenderer>().sharedMaterials;
            var camo = (Texture2D)mats[0].mainTexture;
            Assert.Equal(new Color32(20, 120, 30, 255), camo.GetPixels32()[0]);
            // The untextured material has no main texture and takes its Kd colour of 0 0 1 as
            // Color.blue.
            Assert.Null(mats[1].mainTexture);
            Assert.Equal(Color.blue, mats[1].color);
        }

        [Fact]
        public void Jpg_hood_texture_goes_through_the_engine_loader()
        {
            // An 8x8 JPEG of RGB (30, 60, 200).
            byte[] jpg = Convert.FromBase64String("/9j/4AAQSkZJRgABAQAAAQABAAD/2wCEAAMCAgMCAgMDAwMEAwMEBQgFBQQEBQoHBwYIDAoMDAsKCwsNDhIQDQ4RDgsLEBYQERMUFRUVDA8XGBYUGBIUFRQBAwQEBQQFCQUFCRQNCw0UFBQUFBQUFBQUFBQUFBQUFBQUFBQUFBQUFBQUFBQUFBQUFBQUFBQUFBQUFBQUFBQUFP/AABEIAAgACAMBIgACEQEDEQH/xAGiAAABBQEBAQEBAQAAAAAAAAAAAQIDBAUGBwgJCgsQAAIBAwMCBAMFBQQEAAABfQECAwAEEQUSITFBBhNRYQcicRQygZGhCCNCscEVUtHwJDNicoIJChYXGBkaJSYnKCkqNDU2Nzg5OkNERUZHSElKU1RVVldYWVpjZGVmZ2hpanN0dXZ3eHl6g4SFhoeIiYqSk5SVlpeYmZqio6Slpqeoqaqys7S1tre4ubrCw8TFxsfIycrS09TV1tfY2drh4uPk5ebn6Onq8fLz9PX29/j5+gEAAwEBAQEBAQEBAQAAAAAAAAECAwQFBgcICQoLEQACAQIEBAMEBwUEBAABAncAAQIDEQQFITEGEkFRB2FxEyIygQgUQpGhscEJIzNS8BVictEKFiQ04SXxFxgZGiYnKCkqNTY3ODk6Q0RFRkdISUpTVFVWV1hZWmNkZWZnaGlqc3R1dnd4eXqCg4SFhoeIiYqSk5SVlpeYmZqio6Slpqeoqaqys7S1tre4ubrCw8TFxsfIycrS09TV1tfY2dri4+Tl5ufo6ery8/T19vf4+fr/2gAMAwEAAhEDEQA/APlyiiiv7IPzk//Z");
            // Only the OBJ from Hood is written, without its .mtl or PNG. The texture checked
            // below is the JPEG placed beside it.
            Start(Hood[0], ("TripodHood.jpg", jpg));
            Host.Press("Tripod Invasion/Spawn Tripod Now");
            var t = Assert.Single(Main.ActiveTripods);
            var tex = (Texture2D)t.Parts.MainHood.GetComponent<MeshRenderer>().sharedMaterial.mainTexture;
            Assert.Equal((8, 8), (tex.width, tex.height));
            Color32 c = tex.GetPixels32()[0];
            // JPEG is lossy, so the check allows 150 to 190 around the nominal blue-minus-red
            // difference of 170.
            Assert.InRange(c.b - c.r, 150, 190);
        }
    }
}
