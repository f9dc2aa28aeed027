// Stand-in for the Godot engine's C# API (GodotSharp 4.4.1): what only draws. These classes hold
// the properties set on them; nothing here is rendered.
using System.Collections.Generic;

namespace Godot;

public partial class Sprite2D : Node2D
{
    public Texture2D Texture { get; set; }
    public bool Centered { get; set; } = true;
    public bool FlipH { get; set; }
    public bool FlipV { get; set; }
    public int Hframes { get; set; } = 1;
    public int Frame { get; set; }
    public bool RegionEnabled { get; set; }
    public Rect2 RegionRect { get; set; }
}

public partial class Control : CanvasItem
{
    public enum MouseFilterEnum { Stop, Pass, Ignore }

    public Vector2 Size { get; set; }
    public MouseFilterEnum MouseFilter { get; set; }
}

public partial class ColorRect : Control { }

public partial class CanvasModulate : Node2D
{
    public Color Color { get; set; } = Colors.White;
}

public partial class Parallax2D : Node2D
{
    public Vector2 ScrollScale { get; set; } = Vector2.One;
    public Vector2 RepeatSize { get; set; }
    public int RepeatTimes { get; set; } = 1;
}

public partial class GpuParticles2D : Node2D
{
    public int Amount { get; set; } = 8;
    public double Lifetime { get; set; } = 1.0;
    public double Preprocess { get; set; }
    public double SpeedScale { get; set; } = 1.0;
    public float Explosiveness { get; set; }
    public float Randomness { get; set; }
    public int FixedFps { get; set; } = 30;
    public bool Emitting { get; set; } = true;
    public Material ProcessMaterial { get; set; }
    public Texture2D Texture { get; set; }
}

public partial class ParticleProcessMaterial : Material
{
    public enum EmissionShapeEnum { Point, Sphere, SphereSurface, Box }

    public EmissionShapeEnum EmissionShape { get; set; }
    public Vector3 EmissionBoxExtents { get; set; } = new(1, 1, 1);
    public Vector3 Direction { get; set; } = new(1, 0, 0);
    public float Spread { get; set; } = 45f;
    public float InitialVelocityMin { get; set; }
    public float InitialVelocityMax { get; set; }
    public float AngularVelocityMin { get; set; }
    public float AngularVelocityMax { get; set; }
    public Vector3 Gravity { get; set; } = new(0, -9.8f, 0);
    public float ScaleMin { get; set; } = 1f;
    public float ScaleMax { get; set; } = 1f;
    public Color Color { get; set; } = Colors.White;
    public Texture2D AlphaCurve { get; set; }
    public Texture2D ColorRamp { get; set; }
    public Texture2D ScaleCurve { get; set; }
}

public partial class ShaderMaterial : Material
{
    private readonly Dictionary<StringName, Variant> _parameters = new();

    public Shader Shader { get; set; }

    public void SetShaderParameter(StringName param, Variant value) => _parameters[param] = value;
}

public partial class CanvasItemMaterial : Material
{
    public enum BlendModeEnum { Mix, Add, Sub, Mul, PremultAlpha }

    public BlendModeEnum BlendMode { get; set; }
}

public partial class Shader : Resource
{
    public string Code { get; set; } = "";
}

/// <summary>A gradient starts with Godot's two points: black at 0 and white at 1.</summary>
public partial class Gradient : Resource
{
    private readonly List<(float Offset, Color Color)> _points = new() { (0f, Colors.Black), (1f, Colors.White) };

    public void SetColor(int point, Color color) => _points[point] = (_points[point].Offset, color);
    public void AddPoint(float offset, Color color) => _points.Add((offset, color));
}

public partial class GradientTexture1D : Texture2D
{
    public Gradient Gradient { get; set; }
    public int Width { get; set; } = 256;

    public override int GetWidth() => Width;
    public override int GetHeight() => 1;
}

public partial class GradientTexture2D : Texture2D
{
    public enum FillEnum { Linear, Radial, Square }

    public Gradient Gradient { get; set; }
    public int Width { get; set; } = 64;
    public int Height { get; set; } = 64;
    public FillEnum Fill { get; set; }
    public Vector2 FillFrom { get; set; }
    public Vector2 FillTo { get; set; } = new(1, 0);

    public override int GetWidth() => Width;
    public override int GetHeight() => Height;
}

public partial class NoiseTexture2D : Texture2D
{
    public Noise Noise { get; set; }
    public int Width { get; set; } = 512;
    public int Height { get; set; } = 512;
    public bool Seamless { get; set; }

    public override int GetWidth() => Width;
    public override int GetHeight() => Height;
}

public partial class Curve : Resource
{
    public enum TangentMode { Free, Linear }

    private readonly List<Vector2> _points = new();

    public int AddPoint(Vector2 position, float leftTangent = 0, float rightTangent = 0, TangentMode leftMode = TangentMode.Free, TangentMode rightMode = TangentMode.Free)
    {
        _points.Add(position);
        return _points.Count - 1;
    }
}

public partial class CurveTexture : Texture2D
{
    /// <summary>
    /// Width and height stay 0 here, from Texture2D, whereas Godot's CurveTexture is 256 wide and 1
    /// high by default.
    /// </summary>
    public Curve Curve { get; set; }
}

public partial class AtlasTexture : Texture2D
{
    public Texture2D Atlas { get; set; }
    public Rect2 Region { get; set; }

    /// <summary>
    /// A region of zero size gives 0 here, whereas Godot then gives the atlas's own size and
    /// otherwise adds the margin.
    /// </summary>
    public override int GetWidth() => (int)Region.Size.X;
    public override int GetHeight() => (int)Region.Size.Y;
}

/// <summary>Scenes are Godot editor files that are not written here, so none loads to instantiate.</summary>
public partial class PackedScene : Resource
{
    public enum GenEditState { Disabled, Instance, Main, MainInherited }

    public T Instantiate<T>(GenEditState editState = GenEditState.Disabled) where T : class => null;
    public Node Instantiate(GenEditState editState = GenEditState.Disabled) => null;
}
