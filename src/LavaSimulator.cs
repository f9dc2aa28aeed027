/*
 * Simulates lava as per-cell float volumes, stored sparsely in dictionaries keyed by packed cell
 * coordinates, flowing around the solid cells of a byte tile grid. Callers add, remove or unsettle
 * liquid, then call Simulate once per tick. Simulate reads volumes as they stood at the start of
 * the tick, accumulates every transfer into a separate delta map and applies it afterwards, so
 * cell processing order only affects a cell's own remaining budget. A cell that goes untouched, or
 * whose net change stays tiny, counts up toward a settle threshold and is then skipped; once no
 * unsettled cell remains, Simulate becomes a no-op until something wakes it.
 */
using Godot;
using System;
using System.Collections.Generic;

public class LavaSimulator {
    private byte[,] _tiles;
    private int _worldWidth;
    private int _worldHeight;
    /// <summary>
    /// Added to a world x to get the tile array column; world y is used as the row directly.
    /// </summary>
    private int _worldOffsetX;
    
    private const float MaxLiquid = 1f;
    private const float MinLiquid = 0.005f;
    /// <summary>
    /// Extra volume a lower cell may hold per unit of liquid stacked above it, which is what lets
    /// pressure push liquid upward.
    /// </summary>
    private const float MaxCompression = 0.25f;
    private const float MinFlow = 0.005f;
    private const float MaxFlow = 4f;
    private const float FlowSpeed = 1f;
    /// <summary>
    /// Number of quiet ticks after which a cell is skipped by Simulate.
    /// </summary>
    private const int SettleThreshold = 10;

    private Dictionary<long, float> _liquid = new();
    private Dictionary<long, int> _settleCount = new();
    /// <summary>
    /// Net change per cell for the current tick, cleared at the start of each Simulate.
    /// </summary>
    private Dictionary<long, float> _mods = new();
    private bool _active;

    public LavaSimulator(byte[,] tiles, int worldWidth, int worldHeight, int worldOffsetX) {
        _tiles = tiles;
        _worldWidth = worldWidth;
        _worldHeight = worldHeight;
        _worldOffsetX = worldOffsetX;
    }

    /// <summary>
    /// x fills the high 32 bits and y is cast to uint so a negative y cannot sign-extend over x;
    /// e.g. Key(1, -1) keeps 1 on top, and KeyY's int cast turns the low bits back into -1.
    /// </summary>
    private static long Key(int x, int y) => ((long)x << 32) | (uint)y;
    private static int KeyX(long key) => (int)(key >> 32);
    private static int KeyY(long key) => (int)(key & 0xFFFFFFFF);

    private bool IsSolid(int wx, int wy) {
        int cx = wx + _worldOffsetX;
        int cy = wy;
        // Anything outside the grid counts as solid, so liquid cannot flow off its edges.
        if (cx < 0 || cx >= _worldWidth || cy < 0 || cy >= _worldHeight) return true;
        byte tile = _tiles[cx, cy];
        return tile != 0 && tile != 3; 
    }

    /// <summary>
    /// Amounts accumulate onto existing volume, but the settle count is overwritten; startSettled
    /// parks the cell at the threshold and does not wake the simulator.
    /// </summary>
    public void AddLiquid(int wx, int wy, float amount, bool startSettled = false) {
        if (IsSolid(wx, wy) || amount <= 0) return;
        long key = Key(wx, wy);
        _liquid[key] = _liquid.GetValueOrDefault(key, 0f) + amount;
        _settleCount[key] = startSettled ? SettleThreshold : 0;
        if (!startSettled) _active = true;
    }

    public void RemoveLiquid(int wx, int wy) {
        long key = Key(wx, wy);
        _liquid.Remove(key);
        _settleCount.Remove(key);
    }

    public float GetLiquid(int wx, int wy) => _liquid.GetValueOrDefault(Key(wx, wy), 0f);

    public bool IsSurface(int wx, int wy) {
        // Row y - 1 is the cell above, matching the "Up" flow in Simulate.
        return GetLiquid(wx, wy) > MinLiquid && GetLiquid(wx, wy - 1) <= MinLiquid;
    }

    public bool IsActive => _active;
    public int CellCount => _liquid.Count;

    /// <summary>
    /// Resets counters in a (2r+1) square, 7x7 by default, only for cells already holding liquid.
    /// </summary>
    public void UnsettleArea(int wx, int wy, int radius = 3) {
        for (int dx = -radius; dx <= radius; dx++) {
            for (int dy = -radius; dy <= radius; dy++) {
                long key = Key(wx + dx, wy + dy);
                if (_liquid.ContainsKey(key)) {
                    _settleCount[key] = 0;
                }
            }
        }
        _active = true;
    }

    public void Simulate() {
        if (!_active) return;

        _mods.Clear();
        bool anyActive = false;

        // Copied because this key list is reused after the apply step, when _liquid has gained and
        // lost entries.
        var keys = new List<long>(_liquid.Keys);
        foreach (long key in keys) {
            float left = _liquid[key];
            if (left < MinLiquid) continue;

            int settle = _settleCount.GetValueOrDefault(key, 0);
            if (settle >= SettleThreshold) continue;

            anyActive = true;
            int x = KeyX(key);
            int y = KeyY(key);

            // Downward flow is computed from the full starting volume; sideways and upward flows
            // use what remains.
            float startLeft = left;

            // 1. Down
            if (!IsSolid(x, y + 1)) {
                long belowKey = Key(x, y + 1);
                float below = _liquid.GetValueOrDefault(belowKey, 0f);
                // Example: 0.6 over 0.3 sums to 0.9, so below may hold 1.0 and flow is 0.7,
                // clamped to 0.6; 1.0 over 1.0 gives a desired 1.2, so 0.2 moves down as
                // compression.
                float desiredVert = CalculateVerticalFlow(startLeft, below);
                float vertFlow = desiredVert - below;
                if (below > 0 && vertFlow > MinFlow) vertFlow *= FlowSpeed;
                vertFlow = Math.Clamp(vertFlow, 0, Math.Min(MaxFlow, startLeft));

                if (vertFlow > 0) {
                    left -= vertFlow;
                    _mods[key] = _mods.GetValueOrDefault(key, 0f) - vertFlow;
                    _mods[belowKey] = _mods.GetValueOrDefault(belowKey, 0f) + vertFlow;
                }
            }

            // Optimization: If the cell is now empty, skip checking it for lateral flow!
            if (left < MinLiquid) continue;

            // 2. Left
            if (!IsSolid(x - 1, y)) {
                long leftKey = Key(x - 1, y);
                float leftVol = _liquid.GetValueOrDefault(leftKey, 0f);
                // Left takes a quarter of the difference and right a third of what remains; from
                // 1.0 beside two empty cells, each side gets 0.25.
                float latFlow = (left - leftVol) / 4f;
                if (latFlow > MinFlow) latFlow *= FlowSpeed;
                latFlow = Math.Clamp(latFlow, 0, Math.Min(MaxFlow, left));

                if (latFlow > 0) {
                    left -= latFlow;
                    _mods[key] = _mods.GetValueOrDefault(key, 0f) - latFlow;
                    _mods[leftKey] = _mods.GetValueOrDefault(leftKey, 0f) + latFlow;
                }
            }

            if (left < MinLiquid) continue;

            // 3. Right
            if (!IsSolid(x + 1, y)) {
                long rightKey = Key(x + 1, y);
                float rightVol = _liquid.GetValueOrDefault(rightKey, 0f);
                float latFlow = (left - rightVol) / 3f;
                if (latFlow > MinFlow) latFlow *= FlowSpeed;
                latFlow = Math.Clamp(latFlow, 0, Math.Min(MaxFlow, left));

                if (latFlow > 0) {
                    left -= latFlow;
                    _mods[key] = _mods.GetValueOrDefault(key, 0f) - latFlow;
                    _mods[rightKey] = _mods.GetValueOrDefault(rightKey, 0f) + latFlow;
                }
            }

            if (left < MinLiquid) continue;

            // 4. Up
            if (!IsSolid(x, y - 1)) {
                long upKey = Key(x, y - 1);
                float upVol = _liquid.GetValueOrDefault(upKey, 0f);
                float desiredUp = CalculateVerticalFlow(left, upVol);
                // Positive only when this cell holds more than it would as the lower cell under
                // upVol; e.g. 1.2 under empty gives desired 1.04, so 0.16 rises.
                float upFlow = left - desiredUp;
                if (upFlow > MinFlow) upFlow *= FlowSpeed;
                upFlow = Math.Clamp(upFlow, 0, Math.Min(MaxFlow, left));

                if (upFlow > 0) {
                    left -= upFlow;
                    _mods[key] = _mods.GetValueOrDefault(key, 0f) - upFlow;
                    _mods[upKey] = _mods.GetValueOrDefault(upKey, 0f) + upFlow;
                }
            }
        }

        foreach (var mod in _mods) {
            float newVal = _liquid.GetValueOrDefault(mod.Key, 0f) + mod.Value;
            // Cells falling below MinLiquid are deleted together with their counters.
            if (newVal < MinLiquid) {
                _liquid.Remove(mod.Key);
                _settleCount.Remove(mod.Key);
            } else {
                _liquid[mod.Key] = newVal;
                // Near-zero net change counts as a quiet tick even if the cell traded liquid both
                // ways.
                if (Math.Abs(mod.Value) < 0.0001f) {
                    _settleCount[mod.Key] = _settleCount.GetValueOrDefault(mod.Key, 0) + 1;
                } else {
                    _settleCount[mod.Key] = 0;
                }
            }
        }

        // Cells with no transfer this tick, including already settled ones, also count a quiet
        // tick.
        foreach (long key in keys) {
            if (_liquid.ContainsKey(key) && !_mods.ContainsKey(key)) {
                _settleCount[key] = _settleCount.GetValueOrDefault(key, 0) + 1;
            }
        }

        // Goes idle only when every cell was below MinLiquid or settled at the start of the tick.
        if (!anyActive) _active = false;
    }

    /// <summary>
    /// Returns how much the lower of two stacked cells should hold: all of it up to MaxLiquid, then
    /// an interpolated compression, and above 2.25 total half the sum plus 0.125, keeping the lower
    /// cell 0.25 above the upper.
    /// </summary>
    private float CalculateVerticalFlow(float srcLiquid, float dstLiquid) {
        float sum = srcLiquid + dstLiquid;
        
        if (sum <= MaxLiquid) return MaxLiquid;
        
        if (sum < (MaxLiquid * 2 + MaxCompression)) {
            return (MaxLiquid * MaxLiquid + sum * MaxCompression) / (MaxLiquid + MaxCompression);
        }
        
        return (sum + MaxCompression) / 2f;
    }

    /// <summary>
    /// Bounds are inclusive; every stored cell is scanned regardless of area size.
    /// </summary>
    public Godot.Collections.Array<Vector2I> GetVisibleLavaPositions(int minX, int minY, int maxX, int maxY) {
        var result = new Godot.Collections.Array<Vector2I>();
        foreach (var kvp in _liquid) {
            if (kvp.Value < MinLiquid) continue;
            int x = KeyX(kvp.Key);
            int y = KeyY(kvp.Key);
            if (x >= minX && x <= maxX && y >= minY && y <= maxY) {
                result.Add(new Vector2I(x, y));
            }
        }
        return result;
    }
}
