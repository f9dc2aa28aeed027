using Godot;

namespace MiningGame;

/// <summary>
/// Selects which noise approach builds the terrain.
/// </summary>
public enum GenerationType
{
    Standard,       // Perlin Noise Standard
    FloatingIslands,// Cellular Noise / Voronoi edges
    LowCeiling,     // Modified geometric slice
    Cellular,       // Distance propagation
    WarpedRidged    // Domain Warped Ridged cave noise
}
