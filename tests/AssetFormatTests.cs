/*
 * Builds minimal PNG and OBJ inputs in memory or in temp files and checks the decoders against
 * them. PngDecoder is tested for size and pixels, undoing the Sub filter, rejecting bad or
 * truncated input and building bottom-up mip chains. FastObj is tested for fan triangulation,
 * per-material index lists, the handedness flip and empty or missing files.
 */
using System;
using System.IO;
using System.IO.Compression;
using Tripod_invasion;
using Xunit;

public class AssetFormatTests
{
    private static void Chunk(Stream s, string type, byte[] data)
    {
        // Writes v as four big-endian bytes, the layout PNG uses for chunk lengths; it also writes
        // the zero CRC.
        void BE(int v) { s.WriteByte((byte)(v >> 24)); s.WriteByte((byte)(v >> 16)); s.WriteByte((byte)(v >> 8)); s.WriteByte((byte)v); }
        BE(data.Length);
        foreach (char c in type) s.WriteByte((byte)c);
        s.Write(data, 0, data.Length);
        BE(0); // CRC is not checked by the decoder
    }

    // An RGBA8 PNG of w x h whose rows use the given filter type on unfiltered bytes (filter 0) or Sub (1).
    private static byte[] Png(int w, int h, byte[] rgba, byte filter)
    {
        var raw = new MemoryStream();
        for (int y = 0; y < h; y++)
        {
            raw.WriteByte(filter);
            for (int x = 0; x < w * 4; x++)
            {
                int i = y * w * 4 + x;
                byte v = rgba[i];
                // Sub stores each byte minus the same channel one pixel (4 bytes) earlier,
                // wrapping mod 256, and the first pixel of a row is stored unchanged. For example,
                // a second pixel of (0,255,0,128) after (255,0,0,255) is stored as 1,255,0,129.
                if (filter == 1 && x >= 4) v = (byte)(v - rgba[i - 4]);
                raw.WriteByte(v);
            }
        }
        var z = new MemoryStream();
        using (var zs = new ZLibStream(z, CompressionLevel.Optimal, true)) raw.WriteTo(zs);
        var f = new MemoryStream();
        f.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
        var ihdr = new byte[13];
        // Only the low byte of the big-endian width and height is set, so w and h must be under
        // 256; bit depth 8 and colour type 6 declare RGBA8.
        ihdr[3] = (byte)w; ihdr[7] = (byte)h; ihdr[8] = 8; ihdr[9] = 6;
        Chunk(f, "IHDR", ihdr);
        Chunk(f, "IDAT", z.ToArray());
        Chunk(f, "IEND", new byte[0]);
        return f.ToArray();
    }

    [Fact]
    public void PngDecoderReadsSizeAndPixels()
    {
        byte[] px = { 255, 0, 0, 255, 0, 255, 0, 128, 0, 0, 255, 255, 10, 20, 30, 40 };
        byte[] rgba = PngDecoder.DecodeRgba(Png(2, 2, px, 1), out int w, out int h);
        Assert.Equal(2, w);
        Assert.Equal(2, h);
        Assert.Equal(px, rgba);
    }

    [Fact]
    public void PngDecoderRejectsTruncatedStreamAndBadSignature()
    {
        byte[] good = Png(2, 2, new byte[16], 0);
        byte[] bad = (byte[])good.Clone(); bad[0] = 0;
        Assert.Null(PngDecoder.DecodeRgba(bad, out _, out _));
        // The first 40 bytes keep the signature (8) and the whole IHDR chunk (25), then cut the
        // IDAT chunk after its length and three of its four type bytes.
        Assert.Null(PngDecoder.DecodeRgba(good.AsSpan(0, 40).ToArray(), out _, out _));
    }

    [Fact]
    public void PngMipChainIsBottomUpAndBoxFiltered()
    {
        // Top row white, bottom row black: level 0 starts with the black row, level 1 is mid-grey.
        byte[] px = { 255, 255, 255, 255, 255, 255, 255, 255, 0, 0, 0, 255, 0, 0, 0, 255 };
        byte[] chain = PngDecoder.DecodeWithMips(Png(2, 2, px, 0), 2, 2);
        Assert.Equal(PngDecoder.ChainBytes(2, 2), chain.Length);
        Assert.Equal(0, chain[0]);
        // Level 1 starts after the 16 bytes of the 2x2 level 0. Its value averages 255, 255, 0 and
        // 0, which is 127.5 and comes back as 128.
        Assert.Equal(128, chain[16]);
        // Asking for a 4x4 chain from a 2x2 image gives null.
        Assert.Null(PngDecoder.DecodeWithMips(Png(2, 2, px, 0), 4, 4));
    }

    private static string Obj(string text)
    {
        // Each call writes a uniquely named temp file, which the tests leave in place.
        string p = Path.Combine(Path.GetTempPath(), "t" + Guid.NewGuid().ToString("N") + ".obj");
        File.WriteAllText(p, text);
        return p;
    }

    [Fact]
    public void FastObjParsesVerticesTrianglesAndMaterials()
    {
        string p = Obj("mtllib m.mtl\nv 0 0 0\nv 1 0 0\nv 1 1 0\nv 0 1 0\nvt 0 0.25\nusemtl Red\nf 1/1 2/1 3/1 4/1\nusemtl Blue\nf 1/1 3/1 4/1\n");
        RawObj r = FastObj.Parse(p, false, true);
        Assert.Null(r.Error);
        Assert.False(r.Empty);
        Assert.Equal(4, r.VertexCount);
        Assert.Equal(9, r.Tris.Length); // quad fans into 2 triangles, plus one
        Assert.Equal(new[] { "Red", "Blue" }, r.MatNames);
        Assert.Equal(6, r.SubTris[0].Length);
        Assert.Equal(3, r.SubTris[1].Length);
        Assert.Equal("m.mtl", r.MtlLib);
        // The vt value 0.25 is read back as 0.75, so V is stored as 1 - v.
        Assert.Equal(0.75f, r.UV[1], 3);
    }

    [Fact]
    public void FastObjFlipsHandednessAndWinding()
    {
        string p = Obj("v 1 0 0\nv 2 0 0\nv 2 1 0\nf 1 2 3\n");
        RawObj plain = FastObj.Parse(p, false, false), flip = FastObj.Parse(p, true, false);
        // Flipping negates X (1 becomes -1) and swaps the second and third index of the triangle,
        // which reverses its winding.
        Assert.Equal(-1f, flip.V[0]);
        Assert.Equal(plain.Tris[1], flip.Tris[2]);
        Assert.Equal(plain.Tris[2], flip.Tris[1]);
    }

    [Fact]
    public void FastObjMarksFileWithoutFacesEmpty()
    {
        RawObj r = FastObj.Parse(Obj("v 0 0 0\n# nothing\n"), false, false);
        Assert.True(r.Empty);
        Assert.Null(r.Tris);
        // A missing file yields an Error string rather than an exception.
        Assert.NotNull(FastObj.Parse("/nonexistent/x.obj", false, false).Error);
    }
}
