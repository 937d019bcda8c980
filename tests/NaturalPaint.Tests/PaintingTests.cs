/*
 * Painting is checked at two levels. Game-level tests start a fresh TestGame, play scripted input
 * and then read the piece's ZDO values under the NaturalPaintPlugin hashes. They also compare each
 * renderer's drawn colour with TestGame.Tinted. Rule-level tests call PaintCommit, MaterialRules,
 * SurfaceRules, CrystalOpacity and PcmWave directly, with inputs built by the Store fake and the
 * Wave byte builder.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using NaturalPaintLogic;
using UnityEngine;
using Xunit;

namespace NaturalPaint.Tests;

public class PaintingTests
{

    [Fact]
    public void AttackPaintsTheAimedPieceWithTheSelectedFinish()
    {
        using var game = new TestGame();
        // Hotbar2 selects the brush. Finish 2 is the default selection (StartupTests finds
        // "SelectedFinish = 2" in the config), so the attack commits finish 2.
        game.Play("give Paintbrush 1", "build wood_wall wall1 2 0 2", "button Hotbar2", "aim wall1", "button Attack");
        GameObject wall = TestGame.PieceAt(new(2, 0, 2));
        // The finish id is saved as an int in the piece's ZDO under PaintHash.
        Assert.Equal(2, wall.GetComponent<ZNetView>().GetZDO().GetInt(NaturalPaintPlugin.PaintHash));
        // Single() also asserts that the wall has exactly one renderer, so this throws if the
        // prefab gains a second renderer.
        Renderer renderer = wall.GetComponentsInChildren<Renderer>().Single();
        // Slot 0 must draw its shared colour multiplied channel by channel by finish 2's RGB, with
        // alpha kept, within the summed difference of 0.01 that Near allows.
        TestGame.Near(TestGame.Tinted(renderer.sharedMaterial.color, 2), renderer.DrawnColor(0));
        Assert.Contains(game.Log, line => line.Contains("[paint.ok] piece=wood_wall(Clone)"));
        // One stroke starts exactly one sound.
        Assert.Single(EngineLoop.SoundsStarted);
        // The second attack, half a second later with the same finish, only prints the
        // already-uses message; Play returns the captured console text.
        Assert.Contains("This piece already uses " + Palette.Get(2).Name, game.Play("wait 0.5", "button Attack"));
    }

    [Fact]
    public void AimingPreviewsTheFinishAndTheHudFollowsWardAndReach()
    {
        using var game = new TestGame();
        game.Play("give Paintbrush 1", "build wood_wall wall1 2 0 2", "button Hotbar2", "aim wall1");
        Hud hud = Hud.instance;
        Assert.Equal("Paint · " + Palette.Get(2).Name, hud.m_buildSelection.text);
        Assert.Contains("Preview: " + Palette.Get(2).Name, hud.m_hoverName.text);
        Assert.Contains(UnityEngine.Object.FindObjectsByType<HotkeyBar>(FindObjectsSortMode.None).Single().Slots, slot => slot.Label == "Paintbrush" && slot.Equipped);
        Renderer renderer = TestGame.PieceAt(new(2, 0, 2)).GetComponentsInChildren<Renderer>().Single();
        // Aiming alone already draws finish 2, though nothing has been committed to the ZDO.
        TestGame.Near(TestGame.Tinted(renderer.sharedMaterial.color, 2), renderer.DrawnColor(0));

        // Once a ward covers the wall's position, the HUD reports protection and the preview is
        // removed, so slot 0 draws its plain shared colour again.
        game.Play("ward 2 0 2 3", "frames 1");
        Assert.Equal("Protected by a ward", hud.m_pieceDescription.text);
        TestGame.Near(renderer.sharedMaterial.color, renderer.DrawnColor(0));

        // From (0,0,-20) the wall at (2,0,2) is about sqrt(2²+22²) ≈ 22.1 m away, beyond the 5 m
        // the message names.
        game.Play("goto 0 0 -20", "aim wall1");
        Assert.StartsWith("Aim at a building piece or furniture within 5 metres", hud.m_pieceDescription.text);
    }

    [Fact]
    public void CrystalFinishSavesTheConfiguredOpacityAndDrawsItOnTheTransparentSlot()
    {
        // The config is written before the plugin starts, so it starts with finish 91 and crystal
        // opacity 0.5 instead of the defaults.
        using var game = new TestGame("[Palette]\nSelectedFinish = 91\nCrystalOpacity = 0.5\n");
        // At (-2,0,-1) the player is about 2.8 m from the glass at (-4,0,-3), which is within
        // reach.
        game.Play("give Paintbrush 1", "build piece_crystal_wall glass1 -4 0 -3", "button Hotbar2", "goto -2 0 -1", "aim glass1", "button Attack");
        GameObject glass = TestGame.PieceAt(new(-4, 0, -3));
        // The opacity is stored as a float under CrystalOpacityHash; the -1 default makes a
        // missing key fail the assertion.
        Assert.Equal(.5f, glass.GetComponent<ZNetView>().GetZDO().GetFloat(NaturalPaintPlugin.CrystalOpacityHash, -1f));
        Renderer renderer = glass.GetComponentsInChildren<Renderer>().Single();
        // Slot 1 draws alpha 0.5, compared to three decimal places, while slot 0 keeps its shared
        // colour.
        Assert.Equal(.5f, renderer.DrawnColor(1).a, 3);
        TestGame.Near(renderer.sharedMaterials[0].color, renderer.DrawnColor(0));
    }

    /// <summary>
    /// This in-memory IPaintStore lets PaintCommit run without a ZDO.
    /// </summary>
    private sealed class Store : IPaintStore
    {
        /// <summary>
        /// Owner drives CanWrite. DropsWrites makes the setter ignore values, so a read-back after
        /// writing still sees the old id.
        /// </summary>
        internal int Saved; internal bool Owner = true, DropsWrites;
        public bool CanWrite => Owner;
        public int FinishId { get => Saved; set { if (!DropsWrites) Saved = value; } }
    }

    [Fact]
    public void CommitChecksTheFinishThenTheMaterialThenOwnership()
    {
        // The order of these calls is the order of the checks. An id equal to the palette length
        // is reported as invalid even with a stone piece and no ownership; finish 2 on stone fails
        // the material check before ownership is looked at; on wood only ownership is left to
        // fail.
        Assert.Equal(PaintResult.InvalidFinish, PaintCommit.Apply(new Store { Owner = false }, Palette.All.Length, PaintMaterial.Stone));
        Assert.Equal(PaintResult.WrongMaterial, PaintCommit.Apply(new Store { Owner = false }, 2, PaintMaterial.Stone));
        Assert.Equal(PaintResult.NotOwner, PaintCommit.Apply(new Store { Owner = false }, 2, PaintMaterial.Wood));
        // When the requested finish is already saved the result is Unchanged. Owner defaults to
        // true, so the result is not a permission failure.
        Assert.Equal(PaintResult.Unchanged, PaintCommit.Apply(new Store { Saved = 2 }, 2, PaintMaterial.Wood));
        var store = new Store();
        Assert.Equal(PaintResult.Success, PaintCommit.Apply(store, 2, PaintMaterial.Wood));
        Assert.Equal(2, store.Saved);
        // When the store ignores the write, Apply throws InvalidOperationException instead of
        // reporting Success.
        Assert.Throws<InvalidOperationException>(() => PaintCommit.Apply(new Store { DropsWrites = true }, 2, PaintMaterial.Wood));
    }

    [Fact]
    public void MaterialRulesClassifyLabelsAndAcceptFinishes()
    {
        // The prefab name can override the label: a "Wood" label on a roof prefab classifies as
        // Thatch.
        Assert.Equal(PaintMaterial.Thatch, MaterialRules.Classify("Wood", "wood_roof(Clone)", false, false));
        Assert.Equal(PaintMaterial.Stone, MaterialRules.Classify("Stone", "fire_pit", false, false));
        Assert.Equal(PaintMaterial.Grausten, MaterialRules.Classify("Ashstone", "piece_wall", false, false));
        // With the third argument true, a bone_throne with a "Wood" label is Unsupported. An empty
        // label on "thing" gives Wood, unless the fourth argument is also true.
        Assert.Equal(PaintMaterial.Unsupported, MaterialRules.Classify("Wood", "bone_throne", true, false));
        Assert.Equal(PaintMaterial.Wood, MaterialRules.Classify("", "thing", true, false));
        Assert.Equal(PaintMaterial.Unsupported, MaterialRules.Classify("", "thing", true, true));
        // In a label with several material words, ashstone wins over stone and iron wins over
        // wood; a label with no known word is Unsupported.
        Assert.Equal(PaintMaterial.Grausten, MaterialRules.LabelKind("ashstone_stone_wall"));
        Assert.Equal(PaintMaterial.Metal, MaterialRules.LabelKind("wood_iron_beam"));
        Assert.Equal(PaintMaterial.Unsupported, MaterialRules.LabelKind("piece_office"));

        // The first id of each group is looked up rather than hard-coded, so these checks do not
        // depend on palette numbering.
        int wood = Palette.All.First(f => f.Group == "Wood").Id, fine = Palette.All.First(f => f.Group == "FineWood").Id, dark = Palette.All.First(f => f.Group == "Darkwood").Id;
        Assert.True(MaterialRules.Accepts(PaintMaterial.Stone, 0));
        // Darkwood accepts the plain Wood group and Ashwood accepts FineWood, but Ashwood rejects
        // Darkwood, Thatch rejects Wood, and None rejects even finish 0.
        Assert.True(MaterialRules.Accepts(PaintMaterial.Darkwood, wood));
        Assert.True(MaterialRules.Accepts(PaintMaterial.Ashwood, fine));
        Assert.False(MaterialRules.Accepts(PaintMaterial.Ashwood, dark));
        Assert.False(MaterialRules.Accepts(PaintMaterial.Thatch, wood));
        Assert.False(MaterialRules.Accepts(PaintMaterial.None, 0));

        // Wet wood, campfire materials and a renderer named stone_part on a wood piece are left
        // unpainted. A flametal beam and a plain stone model stay paintable.
        Assert.False(MaterialRules.PaintableSlot(PaintMaterial.Wood, "wet_wood", "model"));
        Assert.True(MaterialRules.PaintableSlot(PaintMaterial.Flametal, "flametal_beam", "model"));
        Assert.False(MaterialRules.PaintableSlot(PaintMaterial.Wood, "campfire", "model"));
        Assert.False(MaterialRules.PaintableSlot(PaintMaterial.Wood, "plain", "stone_part"));
        Assert.True(MaterialRules.PaintableSlot(PaintMaterial.Stone, "plain", "model"));
    }

    [Fact]
    public void SurfaceRulesKeepEffectsFuelAndTransparentSlotsAndRefineFixtures()
    {
        // The first three cases reject a vfx_ path, an additive particle shader and render queue
        // 3000 on wood. The same queue 3000 is accepted for crystal, whose transparent slot is the
        // one that takes opacity.
        Assert.False(SurfaceRules(PaintMaterial.Wood, "woodwall", "vfx_sparks/", "Custom/Piece", 2000, "wood_wall"));
        Assert.False(SurfaceRules(PaintMaterial.Wood, "woodwall", "model/", "Particles/Additive", 2000, "wood_wall"));
        Assert.False(SurfaceRules(PaintMaterial.Wood, "woodwall", "model/", "Custom/Piece", 3000, "wood_wall"));
        Assert.True(SurfaceRules(PaintMaterial.Crystal, "crystal_glass", "model/", "Custom/Crystal", 3000, "piece_crystal_wall"));
        // The fire path and the logs of the fire pit stay unpainted, but an iron grate material is
        // paintable as Metal.
        Assert.False(SurfaceRules(PaintMaterial.Stone, "plain", "fire/", "Custom/Piece", 2000, "fire_pit"));
        Assert.False(SurfaceRules(PaintMaterial.Stone, "fire_logs", "model/", "Custom/Piece", 2000, "fire_pit"));
        Assert.True(SurfaceRules(PaintMaterial.Metal, "fire_iron_grate", "model/", "Custom/Piece", 2000, "grate"));

        using var game = new TestGame();
        game.Play("build fire_pit pit1 2 0 2", "frames 1");
        // In the game, the whole fire pit classifies as Stone.
        Assert.Equal(PaintMaterial.Stone, NaturalPaintPlugin.ClassifyPiece(TestGame.PieceAt(new(2, 0, 2)).GetComponent<global::Piece>()));
    }
    /// <summary>
    /// This helper casts the enum to int because PaintFixtureSupport takes the material kind as an
    /// int.
    /// </summary>
    private static bool SurfaceRules(PaintMaterial kind, string material, string path, string shader, int queue, string piece)
        => PaintFixtureSupport.SurfaceRules.Paintable((int)kind, material, path, shader, queue, piece);

    [Fact]
    public void CrystalOpacityNormalisesAndConvertsTransparency()
    {
        // NaN and negative values normalise to Original, and values above 1 clamp to 1.
        Assert.Equal(CrystalOpacity.Original, CrystalOpacity.Normalize(float.NaN));
        Assert.Equal(CrystalOpacity.Original, CrystalOpacity.Normalize(-.2f));
        Assert.Equal(1f, CrystalOpacity.Normalize(3f));
        Assert.Equal(.4f, CrystalOpacity.Alpha(.4f, float.PositiveInfinity));
        Assert.Equal(.25f, CrystalOpacity.Alpha(.4f, .25f));
        // The values fit 1 - transparency/100, clamped at 0: 25 gives 0.75, and 150 gives -0.5,
        // clamped to 0.
        Assert.Equal(.75f, CrystalOpacity.FromTransparency(25f));
        Assert.Equal(0f, CrystalOpacity.FromTransparency(150f));
    }

    /// <summary>
    /// The body is written first so that the RIFF size can default to its real length. Each
    /// parameter breaks one field of an otherwise valid PCM16 file.
    /// </summary>
    private static byte[] Wave(string riff = "RIFF", int? riffSize = null, string wave = "WAVE", int fmtSize = 16, int format = 1, int channels = 1, int rate = 22050, int bits = 16, byte[] data = null, bool oddChunk = false, int? dataSize = null)
    {
        var body = new MemoryStream(); var w = new BinaryWriter(body);
        w.Write(Encoding.ASCII.GetBytes(wave));
        // The LIST chunk declares an odd size of 3 and is followed by 4 bytes, which is 3 bytes
        // plus the pad byte RIFF adds after odd-sized chunks, so the reader must skip that
        // padding.
        if (oddChunk) { w.Write(Encoding.ASCII.GetBytes("LIST")); w.Write(3); w.Write(new byte[4]); }
        w.Write(Encoding.ASCII.GetBytes("fmt ")); w.Write(fmtSize);
        // For the defaults, the byte rate is 22050·1·16/8 = 44100 and the block align is 2.
        w.Write((ushort)format); w.Write((ushort)channels); w.Write(rate); w.Write(rate * channels * bits / 8); w.Write((ushort)(channels * bits / 8)); w.Write((ushort)bits);
        // A declared fmt size above 16 gets zero bytes appended. A size of 14 still writes the
        // full 16-byte body and only claims fewer.
        w.Write(new byte[Math.Max(0, fmtSize - 16)]);
        // The default data is two little-endian 16-bit samples, 0x8000 and 0x7FFF.
        data ??= new byte[] { 0, 0x80, 0xFF, 0x7F };
        w.Write(Encoding.ASCII.GetBytes("data")); w.Write(dataSize ?? data.Length); w.Write(data);
        var file = new MemoryStream(); var f = new BinaryWriter(file);
        f.Write(Encoding.ASCII.GetBytes(riff)); f.Write(riffSize ?? (int)body.Length); f.Write(body.ToArray());
        return file.ToArray();
    }
    private static string Rejected(byte[] bytes) => Assert.Throws<InvalidDataException>(() => PcmWave.Read(new MemoryStream(bytes))).Message;

    [Fact]
    public void PcmWaveReadsPcm16AndRejectsEveryBrokenHeaderAndChunk()
    {
        PcmWave wave = PcmWave.Read(new MemoryStream(Wave(oddChunk: true, channels: 2)));
        Assert.Equal((2, 22050), (wave.Channels, wave.SampleRate));
        // The samples are scaled by 1/32768: -32768 becomes -1 and 32767 becomes 32767/32768. Four
        // bytes of stereo data make one frame.
        Assert.Equal(new[] { -1f, 32767f / 32768f }, wave.Samples);

        Assert.Equal("Missing embedded brush WAV", Assert.Throws<InvalidDataException>(() => PcmWave.Read(null)).Message);
        Assert.Equal("Not RIFF audio", Rejected(Wave(riff: "RIFX")));
        // The declared RIFF size of 4000 exceeds the bytes present, and the data size of 400
        // exceeds the 4 bytes written.
        Assert.Equal("Invalid WAV header", Rejected(Wave(riffSize: 4000)));
        Assert.Equal("Invalid WAV header", Rejected(Wave(wave: "AVI ")));
        Assert.Equal("Truncated WAV chunk", Rejected(Wave(dataSize: 400)));
        Assert.Equal("Truncated WAV format", Rejected(Wave(fmtSize: 14)));
        string incomplete = "Brush WAV must be complete PCM16 mono/stereo audio";
        Assert.Equal(incomplete, Rejected(Wave(bits: 8)));
        Assert.Equal(incomplete, Rejected(Wave(rate: 4000)));
        Assert.Equal(incomplete, Rejected(Wave(data: Array.Empty<byte>())));
        // Six bytes of stereo PCM16 are 1.5 frames of 4 bytes each, so the data is not whole.
        Assert.Equal(incomplete, Rejected(Wave(channels: 2, data: new byte[] { 1, 2, 3, 4, 5, 6 })));
    }
}
