/*
 * Declares the terrain manager's inspector-editable settings: rock and background colors, a
 * waterfall impact merge distance in pixels, ore and gold chunk scenes, debug toggles and mining
 * sound pools. It also declares two small private types for decorations. The fields only hold
 * defaults here, and the two partial hooks let other parts of the class supply background art and
 * ambient particles.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace MiningGame;

public partial class TerrainManager : Node2D
{
    /// <summary>
    /// Each color is built from a hex string, which Godot reads as RGB with full opacity because no
    /// alpha digits are given.
    /// </summary>
    [Export] public Color PrimaryRock = new Color("#5b5c5c");
    [Export] public Color PaleRockOutline = new Color("#9a9a9a");
    [Export] public Color SecondaryLight = new Color("#9c9c9c");
    [Export] public Color BackgroundColor = new Color("#121212");
    [Export] public Color BackgroundAccent = new Color("#30055c");
    [Export] public float WaterfallImpactClusterMergePx = 36f;

    /// <summary>
    /// These partial void hooks have no body. If no part of the class implements them, calls to
    /// them do nothing.
    /// </summary>
    partial void UpdateBackgroundArt(int startX, int startY);
    partial void EnsureAmbientParticles();

	[ExportGroup("Ore / Resources")]
    [Export] public PackedScene ResourceScene;
    [Export] public PackedScene GoldChunkScene;

    [ExportGroup("Debug / Diagnostics")]
    [Export] public bool DebugRevealCrystalCollidersPerTile = false;

    [ExportGroup("Debug / Diagnostics")]
    [Export] public bool DebugCrystalColliderPerMove = false;

    [ExportGroup("Debug / Diagnostics")]
    [Export] public bool DebugColliderRebuildPerf = false;

    [ExportGroup("Debug / Diagnostics")]
    [Export] public bool DebugTileGridChunkPipelinePerf = false;

    [ExportGroup("Debug / Diagnostics")]
    [Export] public bool DebugTileGridLoadPassTiming = false;

    // ============================================================
    // MINING HIT / BREAK SOUNDS
    // ============================================================
    [Export] public AudioStream[] MiningHitSfx = Array.Empty<AudioStream>();
    [Export] public AudioStream[] MiningMilestoneSfx = Array.Empty<AudioStream>();
    [Export] public AudioStream[] MiningBreakSfx = Array.Empty<AudioStream>();
    [Export] public float MiningHitPitchMin = 0.95f;
    [Export] public float MiningHitPitchMax = 1.05f;

    // ============================================================
    // HANGING DECORATION STRUCT
    // ============================================================
    private struct HangingDecoData
    {
        public int TypeIndex;
        public int ChainLength;
        public int PositionInChain;
    }

    // ============================================================
    // CRYSTAL DECORATION ORIENTATION ENUM
    // ============================================================
    private enum CrystalDecoOrientation
    {
        /// <summary>
        /// The explicit values keep each orientation's number fixed when it is stored or cast to an
        /// int.
        /// </summary>
        Floor = 0,
        Ceiling = 1,
        LeftWall = 2,
        RightWall = 3
    }
}
