// Stand-in for the Godot engine's C# API (GodotSharp 4.4.1): tweens, stepped by the frame loop.
// Steps run in order, the tweeners of a step side by side; properties are set by Godot name
// ("volume_db", "modulate:a"), with linear or sine easing.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Godot;

public partial class Node
{
    public Tween CreateTween() => new(this);
}

public partial class Tween : RefCounted
{
    public enum TransitionType { Linear, Sine }
    public enum EaseType { In, Out, InOut, OutIn }

    private readonly Node _bound;
    private readonly List<List<Tweener>> _steps = new();
    private bool _parallel;
    private int _loops = 1;
    private int _loopsDone;
    private int _step;
    private double _stepTime;

    internal Tween(Node bound)
    {
        _bound = bound;
        SceneTree.Tweens.Add(this);
    }

    public Tween SetParallel(bool parallel = true)
    {
        _parallel = parallel;
        return this;
    }

    /// <summary>0 loops forever.</summary>
    public Tween SetLoops(int loops = 0)
    {
        _loops = loops;
        return this;
    }

    public PropertyTweener TweenProperty(GodotObject @object, NodePath property, Variant finalVal, double duration) =>
        Append(new PropertyTweener(@object, property.ToString(), finalVal, duration));

    public MethodTweener TweenMethod(Callable method, Variant from, Variant to, double duration) =>
        Append(new MethodTweener(method, from, to, duration));

    public CallbackTweener TweenCallback(Callable callback) => Append(new CallbackTweener(callback));

    private T Append<T>(T tweener) where T : Tweener
    {
        if (_parallel && _steps.Count > 0)
            _steps[^1].Add(tweener);
        else
            _steps.Add(new List<Tweener> { tweener });
        return tweener;
    }

    /// <summary>Advances the current step; a tween whose node is gone stops, as a bound tween does.</summary>
    internal void Step(double delta)
    {
        if (!GodotObject.IsInstanceValid(_bound) || _steps.Count == 0)
        {
            SceneTree.Tweens.Remove(this);
            return;
        }
        _stepTime += delta;
        bool stepDone = true;
        foreach (var tweener in _steps[_step])
            stepDone &= tweener.Advance(_stepTime);
        if (!stepDone)
            return;
        // Time past the end of a step is dropped, and at most one step finishes in a frame,
        // whereas Godot carries the leftover time into the following steps.
        _stepTime = 0;
        if (++_step < _steps.Count)
            return;
        _step = 0;
        if (_loops != 0 && ++_loopsDone >= _loops)
            SceneTree.Tweens.Remove(this);
        else
            _steps.SelectMany(s => s).ToList().ForEach(t => t.Started = false);
    }

    internal static float Ease(float t, TransitionType trans, EaseType ease)
    {
        Func<float, float> easeIn = trans == TransitionType.Sine ? x => 1f - MathF.Cos(x * MathF.PI / 2f) : x => x;
        return ease switch
        {
            EaseType.In => easeIn(t),
            EaseType.Out => 1f - easeIn(1f - t),
            EaseType.InOut => t < 0.5f ? easeIn(t * 2f) / 2f : 1f - easeIn(2f - t * 2f) / 2f,
            _ => t < 0.5f ? (1f - easeIn(1f - t * 2f)) / 2f : 0.5f + easeIn(t * 2f - 1f) / 2f,
        };
    }

    /// <summary>
    /// Only these types interpolate. Any other value, Vector3 for one, stays at its start and jumps
    /// to the end on the last frame, whereas Godot interpolates it.
    /// </summary>
    internal static Variant Lerp(Variant from, Variant to, float weight) => (from.Obj, to.Obj) switch
    {
        (double a, double b) => a + (b - a) * weight,
        (long a, long b) => a + (b - a) * weight,
        (Vector2 a, Vector2 b) => a.Lerp(b, weight),
        (Color a, Color b) => new Color(a.R + (b.R - a.R) * weight, a.G + (b.G - a.G) * weight, a.B + (b.B - a.B) * weight, a.A + (b.A - a.A) * weight),
        _ => weight < 1f ? from : to,
    };
}

public abstract partial class Tweener : RefCounted
{
    internal bool Started;

    /// <summary>Brings the tweener to the given time into its step; true once it has finished.</summary>
    internal abstract bool Advance(double elapsed);
}

public partial class PropertyTweener : Tweener
{
    private readonly GodotObject _object;
    private readonly string _property;
    private readonly string _component;
    private readonly Variant _final;
    private readonly double _duration;
    private double _delay;
    private Tween.TransitionType _trans;
    private Tween.EaseType _ease = Tween.EaseType.InOut;
    private Variant _initial;

    internal PropertyTweener(GodotObject @object, string property, Variant finalVal, double duration)
    {
        _object = @object;
        string[] parts = property.Split(':');
        _property = parts[0];
        _component = parts.Length > 1 ? parts[1] : null;
        _final = finalVal;
        _duration = duration;
    }

    public PropertyTweener SetDelay(double delay)
    {
        _delay = delay;
        return this;
    }

    public PropertyTweener SetTrans(Tween.TransitionType trans)
    {
        _trans = trans;
        return this;
    }

    public PropertyTweener SetEase(Tween.EaseType ease)
    {
        _ease = ease;
        return this;
    }

    internal override bool Advance(double elapsed)
    {
        if (!GodotObject.IsInstanceValid(_object))
            return true;
        if (elapsed < _delay)
            return false;
        if (!Started)
        {
            Started = true;
            _initial = Read();
        }
        float t = _duration <= 0 ? 1f : (float)Math.Min(1.0, (elapsed - _delay) / _duration);
        Write(Tween.Lerp(_initial, _final, Tween.Ease(t, _trans, _ease)));
        return t >= 1f;
    }

    private Variant Read()
    {
        var value = _object.Get(_property);
        // Only the components r, g, b, a, x and y are known here; any other name reads alpha for a
        // colour or y for a vector.
        return _component == null ? value : value.Obj switch
        {
            Color c => _component switch { "r" => c.R, "g" => c.G, "b" => c.B, _ => c.A },
            Vector2 v => _component == "x" ? v.X : v.Y,
            _ => value,
        };
    }

    private void Write(Variant value)
    {
        if (_component == null)
        {
            _object.Set(_property, value);
            return;
        }
        float f = (float)value;
        _object.Set(_property, _object.Get(_property).Obj switch
        {
            Color c => _component switch { "r" => c with { R = f }, "g" => c with { G = f }, "b" => c with { B = f }, _ => c with { A = f } },
            Vector2 v => _component == "x" ? v with { X = f } : v with { Y = f },
            _ => value,
        });
    }
}

public partial class MethodTweener : Tweener
{
    private readonly Callable _method;
    private readonly Variant _from;
    private readonly Variant _to;
    private readonly double _duration;
    private Tween.TransitionType _trans;
    private Tween.EaseType _ease = Tween.EaseType.InOut;

    internal MethodTweener(Callable method, Variant from, Variant to, double duration)
    {
        _method = method;
        _from = from;
        _to = to;
        _duration = duration;
    }

    public MethodTweener SetTrans(Tween.TransitionType trans)
    {
        _trans = trans;
        return this;
    }

    public MethodTweener SetEase(Tween.EaseType ease)
    {
        _ease = ease;
        return this;
    }

    internal override bool Advance(double elapsed)
    {
        float t = _duration <= 0 ? 1f : (float)Math.Min(1.0, elapsed / _duration);
        _method.Call(Tween.Lerp(_from, _to, Tween.Ease(t, _trans, _ease)));
        return t >= 1f;
    }
}

public partial class CallbackTweener : Tweener
{
    private readonly Callable _callback;

    internal CallbackTweener(Callable callback) { _callback = callback; }

    internal override bool Advance(double elapsed)
    {
        if (!Started)
        {
            Started = true;
            _callback.Call();
        }
        return true;
    }
}
