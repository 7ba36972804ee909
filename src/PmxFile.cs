using System;
using System.IO;

namespace PetCompanion
{
// A PMX 2.0/2.1 model: the vertices, the bones they are fastened to, the textures, the materials,
// the shape keys and the physics bodies.
internal sealed class PmxFile
{
    // A PMX file is made of variable length fields, so they have to be read in order, and every
    // count is checked against a limit before anything is allocated for it.

    internal string Name;
    internal string NameEn;
    internal string Comment;
    internal int VertexCount;
    internal float[] Pos;       // Three each
    internal float[] Nor;
    internal float[] Uv;        // Two each
    internal float[] Weight;    // Four each, already reduced to the influences that count
    internal int[] Bone;        // The bone of each of those
    internal int[] Tris;        // Three vertices each

    internal string[] Textures = new string[0];
    internal PmxMaterial[] Materials = new PmxMaterial[0];
    internal PmxBone[] Bones = new PmxBone[0];
    internal PmxMorph[] Morphs = new PmxMorph[0];
    internal PmxBody[] Bodies = new PmxBody[0];

    // How big each index is, as the header said
    int _tex, _mat, _bone, _morph, _body, _vtx, _uvs;

    /// <summary>
    /// Sections are read in file order, since each starts where the one before ended. A failure
    /// before the morphs reaches the caller. A failure in the last three sections keeps what was
    /// read, and Morphs or Bodies may then end in null entries.
    /// </summary>
    internal static PmxFile Parse(byte[] data)
    {
        var r = new PmxReader(data);
        var f = new PmxFile();
        f.Header(r);
        f.Vertices(r);
        f.Faces(r);
        f.ReadTextures(r);
        f.ReadMaterials(r);
        f.ReadBones(r);
        try
        {
            f.ReadMorphs(r);
            f.SkipFrames(r);
            f.ReadBodies(r);
        }
        catch (Exception e)
        {
            // The morphs, the display frames and the physics come last, so a file that has been cut
            // off there is still shown, just without those
            Plugin.Log?.LogInfo("PMX: the end of the file was not read (" + e.Message + ")");
        }
        return f;
    }

    // Only the header, to learn the name of the model without reading what is inside it
    internal static PmxFile ParseInfo(byte[] data)
    {
        var f = new PmxFile();
        f.Header(new PmxReader(data));
        return f;
    }

    void Header(PmxReader r)
    {
        // "PMX " followed by the version as a number
        if (r.Left < 12 || r.Byte() != 0x50 || r.Byte() != 0x4D || r.Byte() != 0x58 || r.Byte() != 0x20)
            throw new InvalidDataException("not a PMX file (the older PMD format is not supported)");

        // Only versions below 2.0 are refused, so 2.0 and 2.1 both pass.
        if (r.Float() < 2f)
            throw new InvalidDataException("PMX version below 2.0");

        // Count of the global settings that follow. Eight are used, and any beyond them are read
        // past so the texts start in the right place.
        int n = r.Byte();
        if (n < 8)
            throw new InvalidDataException("bad PMX header");
        var h = new int[n];
        for (int i = 0; i < n; i++) h[i] = r.Byte();

        // The byte 1 means UTF-8; any other value is taken as UTF-16.
        r.Utf8     = h[0] == 1;
        // Number of extra UV sets per vertex, each of four floats.
        _uvs       = h[1];
        // Each index width is in bytes and applies to every index of its kind read afterwards.
        _vtx       = h[2];
        _tex       = h[3];
        _mat       = h[4];
        _bone      = h[5];
        _morph     = h[6];
        _body      = h[7];

        Name    = r.Text();
        NameEn  = r.Text();
        Comment = r.Text();
        // The English comment, read only to move past it.
        r.Text();
    }

    void Vertices(PmxReader r)
    {
        int n = r.Int();
        // The cap bounds the allocations below: 4,000,000 vertices need 16,000,000 entries each in
        // Bone and Weight.
        if (n <= 0 || n > 4000000)
            throw new InvalidDataException("bad vertex count " + n);

        VertexCount = n;
        Pos    = new float[n * 3];
        Nor    = new float[n * 3];
        Uv     = new float[n * 2];
        Bone   = new int[n * 4];
        Weight = new float[n * 4];

        for (int i = 0; i < n; i++)
        {
            r.Floats(Pos, i * 3, 3);
            r.Floats(Nor, i * 3, 3);
            r.Floats(Uv,  i * 2, 2);
            // For example, two extra UV sets skip 32 bytes.
            r.Skip(16 * _uvs);
            // The skinning type byte comes right before the data it describes.
            Skin(r, i * 4, r.Byte());
            r.Skip(4); // The edge scale
        }
    }

    void Skin(PmxReader r, int v, int type)
    {
        switch (type)
        {
            // One bone at full weight; the other three slots keep the zero they were allocated
            // with.
            case 0:
                Bone[v] = r.Index(_bone, false);
                Weight[v] = 1f;
                break;
            // Two bones, the second getting what is left of the first weight, so 0.7 gives 0.3.
            // Type 3 carries three extra vectors of 12 bytes each, which are skipped.
            case 1: case 3:
                Bone[v]     = r.Index(_bone, false);
                Bone[v + 1] = r.Index(_bone, false);
                Weight[v]     = r.Float();
                Weight[v + 1] = 1f - Weight[v];
                r.Skip(type == 3 ? 36 : 0);
                break;
            // Four weights as stored, not made to sum to 1 here; the mesh builder divides by their
            // total.
            case 2: case 4:
                for (int k = 0; k < 4; k++) Bone[v + k] = r.Index(_bone, false);
                r.Floats(Weight, v, 4);
                break;
            default: throw new InvalidDataException("bad skin type " + type);
        }

        // The influences that count for nothing, and a weight that is not a number
        for (int k = 0; k < 4; k++)
        {
            float w = Weight[v + k];
            // A negative bone index, or a zero, negative, NaN or infinite weight, clears the slot
            // to bone 0 with weight 0. For example, a two-bone weight of 1.2 leaves -0.2 for the
            // second bone, which is cleared here.
            if (Bone[v + k] < 0 || !(w > 0f) || float.IsInfinity(w)) { Bone[v + k] = 0; Weight[v + k] = 0f; }
        }
    }

    void Faces(PmxReader r)
    {
        int n = r.Int();
        // The count is of indices, not triangles, so it must be a whole multiple of three. Each
        // index takes at least one byte, so a count above the bytes left cannot be real and is
        // refused before Tris is allocated.
        if (n < 3 || n % 3 != 0 || n > r.Left) throw new InvalidDataException("bad face count " + n);

        Tris = new int[n];

        for (int i = 0; i < n; i++)
        {
            int t = r.Index(_vtx, true);
            // An index past the vertices would break the whole model, so it is taken as the first one
            Tris[i] = t >= 0 && t < VertexCount ? t : 0;
        }
    }

    // A count of a list, so it is checked before anything is allocated for it
    static int Count(PmxReader r, int max)
    {
        int n = r.Int();
        // A negative count or one above the cap is refused before any array of that size is made.
        if (n < 0 || n > max) throw new InvalidDataException("bad count " + n + " in the PMX file");

        return n;
    }

    void ReadTextures(PmxReader r)
    {
        int n = Count(r, 100000);
        Textures = new string[n];
        for (int i = 0; i < n; i++) Textures[i] = r.Text();
    }

    void ReadMaterials(PmxReader r)
    {
        int n = Count(r, 100000);
        Materials = new PmxMaterial[n];
        var c = new float[4];
        for (int i = 0; i < n; i++)
        {
            var m = new PmxMaterial { Name = r.Text(), NameEn = r.Text() };
            r.Floats(c, 0, 4);
            m.R = c[0]; m.G = c[1]; m.B = c[2]; m.A = c[3];
            r.Skip(28);                 // Specular, its strength and ambient
            m.Flags = r.Byte();
            r.Skip(20);                 // The edge colour and size
            m.Texture = r.Index(_tex, false);
            r.Index(_tex, false);       // The sphere texture
            r.Byte();                   // What the sphere is for
            // A flag byte chooses between a shared toon named by one byte and a texture index.
            if (r.Byte() == 0) r.Index(_tex, false); else r.Byte();   // The toon
            r.Text();                   // The note
            m.Count = r.Int();          // The FACE COUNT, which is not an index into the triangles
            Materials[i] = m;
        }
    }

    void ReadBones(PmxReader r)
    {
        int n = Count(r, 100000);
        Bones = new PmxBone[n];
        var p = new float[3];
        for (int i = 0; i < n; i++)
        {
            var b = new PmxBone { Name = r.Text(), NameEn = r.Text() };
            r.Floats(p, 0, 3);
            b.X = p[0]; b.Y = p[1]; b.Z = p[2];
            b.Parent = r.Index(_bone, false);
            b.Layer  = r.Int();
            b.Flags  = r.UShort();
            Tail(r, b);
            Bones[i] = b;
        }
    }

    void Tail(PmxReader r, PmxBone b)
    {
        int f = b.Flags;
        r.Skip((f & 0x0001) != 0 ? _bone : 12); // The end is another bone, or an offset from the bone

        // A movement taken over from another bone is read either way, but kept only for the rotation
        if ((f & 0x300) != 0)
        {
            int from = r.Index(_bone, false);
            float rate = r.Float();
            // Bit 0x100 is the rotation, 0x200 the movement.
            if ((f & 0x100) != 0) { b.From = from; b.Rate = rate; }
        }

        r.Skip((f & 0x400) != 0 ? 12 : 0); // A fixed axis
        r.Skip((f & 0x800) != 0 ? 24 : 0); // A local one
        // An external parent key, skipped.
        r.Skip((f & 0x2000) != 0 ? 4 : 0);

        // Bit 0x20 marks an IK bone, whose target, loop count, angle limit and links follow.
        if ((f & 0x20) != 0)
        {
            b.IkTarget = r.Index(_bone, false);
            b.IkLoop   = r.Int();
            b.IkLimit  = r.Float();
            int links = Count(r, 1000);
            b.IkLinks = new int[links];
            for (int i = 0; i < links; i++)
            {
                b.IkLinks[i] = r.Index(_bone, false);
                // A link with its limit flag set carries a lower and an upper angle of three
                // floats each, 24 bytes in all.
                r.Skip(r.Byte() != 0 ? 24 : 0);
            }
        }
    }

    void ReadMorphs(PmxReader r)
    {
        int n = Count(r, 100000);
        Morphs = new PmxMorph[n];
        for (int i = 0; i < n; i++)
        {
            var m = new PmxMorph { Name = r.Text(), NameEn = r.Text() };
            r.Byte();                   // In what panel it is drawn
            m.Kind = r.Byte();
            // Each entry is at least one byte, so the bytes left bound the count.
            int count = Count(r, r.Left);

            Morphs[i] = m;

            // Only the group and vertex morphs keep their entries, the others are skipped
            if (m.Kind == 0 || m.Kind == 1)
            {
                // A group entry holds one rate, a vertex entry an offset of three floats.
                int f = m.Kind == 0 ? 1 : 3;
                m.Index = new int[count];
                m.Data  = new float[count * f];
                for (int j = 0; j < count; j++)
                {
                    // Group entries name other morphs and vertex entries name vertices, each with
                    // its own index width.
                    m.Index[j] = m.Kind == 0 ? r.Index(_morph, false) : r.Index(_vtx, true);
                    r.Floats(m.Data, j * f, f);
                }
            }
            else
            {
                r.Skip(SkipSize(m.Kind, count));
            }
        }
    }

    // The size of the entries of a morph that is not kept, for skipping them
    int SkipSize(int kind, int n)
    {
        long each;
        // Entry sizes: a bone morph has an index, a move of 12 and a rotation of 16. A UV morph
        // has an index and four floats. A material morph has an index, an operation byte and 112
        // bytes of colours and sizes. A flip has an index and a rate. An impulse has an index, a
        // local flag and two vectors. For example, 10 UV entries with 4-byte indices skip 200
        // bytes.
        switch (kind)
        {
            case 2: each = _bone + 28; break;
            case 3: case 4: case 5: case 6: case 7: each = _vtx + 16; break;
            case 8: each = _mat + 1 + 112; break;
            case 9: each = _morph + 4; break;
            case 10: each = _body + 1 + 24; break;
            default: throw new InvalidDataException("bad morph kind " + kind);
        }
        // The product is taken as a long and capped, so a huge count cannot wrap to a small or
        // negative skip.
        return (int)Math.Min(each * n, int.MaxValue);
    }

    // The display frames are skipped, since nothing uses them
    void SkipFrames(PmxReader r)
    {
        int n = Count(r, 100000);
        for (int i = 0; i < n; i++)
        {
            // The name, the English name and the special-frame flag.
            r.Text(); r.Text(); r.Byte();
            int k = Count(r, r.Left);
            // Each element is a type byte, 0 for a bone and otherwise a morph, then an index of
            // that width.
            for (int j = 0; j < k; j++) r.Skip(r.Byte() == 0 ? _bone : _morph);
        }
    }

    void ReadBodies(PmxReader r)
    {
        int n = Count(r, 100000);
        Bodies = new PmxBody[n];
        var p = new float[3];
        for (int i = 0; i < n; i++)
        {
            var b = new PmxBody { Name = r.Text() };
            r.Text();
            b.Bone = r.Index(_bone, false);
            r.Byte();                   // Which layer it collides with
            r.UShort();                 // Which mask over the layers
            b.Shape = r.Byte();
            r.Floats(p, 0, 3);
            // Only the first of the three size values is kept.
            b.Size = p[0];
            r.Floats(p, 0, 3);
            b.X = p[0]; b.Y = p[1]; b.Z = p[2];
            r.Skip(3 * 4);              // Rotation
            r.Skip(4);                  // Mass
            b.Damping = r.Float();
            r.Skip(3 * 4);              // Rotation damping, bounce and friction
            b.Mode = r.Byte();          // Whether it follows its bone or the physics
            Bodies[i] = b;
        }
    }
}

// One material, drawn over its run of the triangles
internal sealed class PmxMaterial
{
    internal string Name;
    internal string NameEn;
    internal int Flags;             // The double-sided bit is 1, drawing the edge is 16
    internal int Count;             // How many of the triangle indices belong to it
    internal float R = 1f, G = 1f, B = 1f, A = 1f;
    internal int Texture = -1;
}

internal sealed class PmxBone
{
    internal string Name;           // What it is called, in Japanese usually
    internal string NameEn;
    internal float X, Y, Z;
    internal int Parent  = -1;
    internal int Layer;             // In what order it is transformed
    internal int Flags;
    internal int From    = -1;      // Which bone's rotation it copies
    internal float Rate;
    internal int IkTarget = -1;      // The bone an IK drives, at the end of its chain
    internal int IkLoop;
    internal float IkLimit;
    internal int[] IkLinks;         // From the end inwards, with the angle of each possibly limited
}

internal sealed class PmxBody
{
    internal string Name;
    internal int Bone = -1;         // What it is fastened to, -1 if nothing
    internal int Shape;             // Sphere, box or capsule
    internal float Size;
    internal float X, Y, Z;
    internal int Mode;              // 0 fastened, 1 and 2 free
    internal float Damping;
}

}
