// Stand-in for the Godot engine's C# API (GodotSharp 4.4.1): objects, names, variants, callables
// and the GD output and loading functions.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Godot;

[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
public sealed class ExportAttribute : Attribute { }

[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property, AllowMultiple = true)]
public sealed class ExportGroupAttribute : Attribute
{
    public ExportGroupAttribute(string name, string prefix = "") { }
}

[AttributeUsage(AttributeTargets.Delegate)]
public sealed class SignalAttribute : Attribute { }

public enum Error { Ok = 0, Failed = 1, FileNotFound = 7, FileCantWrite = 13 }

public class GodotObject : IDisposable
{
    private const BindingFlags Members = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;

    internal bool Freed;

    public static bool IsInstanceValid(GodotObject instance) => instance != null && !instance.Freed;

    /// <summary>Reads a member by its Godot name (snake_case) or its C# name; unknown names give Nil.</summary>
    public Variant Get(StringName property)
    {
        var member = FindMember(property);
        return Variant.From(member switch
        {
            PropertyInfo p => p.GetValue(this),
            FieldInfo f => f.GetValue(this),
            _ => null,
        });
    }

    public void Set(StringName property, Variant value)
    {
        switch (FindMember(property))
        {
            case PropertyInfo p when p.CanWrite: p.SetValue(this, value.ConvertTo(p.PropertyType)); break;
            case FieldInfo f: f.SetValue(this, value.ConvertTo(f.FieldType)); break;
        }
    }

    public bool HasMethod(StringName method) => FindMethods(method).Any();

    public Variant Call(StringName method, params Variant[] args)
    {
        var target = FindMethods(method).FirstOrDefault(m => m.GetParameters().Length == args.Length);
        if (target == null)
            return default;
        var parameters = target.GetParameters();
        var values = args.Select((a, i) => a.ConvertTo(parameters[i].ParameterType)).ToArray();
        return Variant.From(target.Invoke(this, values));
    }

    public Variant CallDeferred(StringName method, params Variant[] args)
    {
        SceneTree.Deferred.Add(() => { if (IsInstanceValid(this)) Call(method, args); });
        return default;
    }

    /// <summary>
    /// Raises the C# event of the signal: the field-like event's backing field has the signal's name.
    /// </summary>
    public Error EmitSignal(StringName signal, params Variant[] args)
    {
        // Only the delegate behind the C# event is invoked; in Godot, callables connected with
        // Connect are called too. A name with no backing field raises nothing and gives Failed.
        for (var type = GetType(); type != null; type = type.BaseType)
        {
            var field = type.GetField(signal.ToString(), Members | BindingFlags.DeclaredOnly);
            if (field == null)
                continue;
            if (field.GetValue(this) is Delegate handler)
            {
                var parameters = handler.Method.GetParameters();
                handler.DynamicInvoke(args.Select((a, i) => a.ConvertTo(parameters[i].ParameterType)).ToArray());
            }
            return Error.Ok;
        }
        return Error.Failed;
    }

    /// <summary>
    /// Does nothing in this stub; in Godot, Dispose releases the wrapper's handle to its native
    /// object.
    /// </summary>
    public void Dispose() { }

    private MemberInfo FindMember(string name)
    {
        foreach (var candidate in new[] { name, PascalCase(name) })
        {
            for (var type = GetType(); type != null; type = type.BaseType)
            {
                var member = (MemberInfo)type.GetProperty(candidate, Members | BindingFlags.DeclaredOnly)
                    ?? type.GetField(candidate, Members | BindingFlags.DeclaredOnly);
                if (member != null)
                    return member;
            }
        }
        return null;
    }

    private IEnumerable<MethodInfo> FindMethods(string name) =>
        GetType().GetMethods(Members).Where(m => m.Name == name || m.Name == PascalCase(name));

    internal static string PascalCase(string name) =>
        string.Concat(name.Split('_', StringSplitOptions.RemoveEmptyEntries).Select(p => char.ToUpperInvariant(p[0]) + p[1..]));
}

public class RefCounted : GodotObject { }

public sealed class StringName : IEquatable<StringName>
{
    private readonly string _value;

    public StringName(string name) { _value = name ?? ""; }

    public static implicit operator StringName(string name) => new(name);
    public static implicit operator string(StringName name) => name?._value;
    public static bool operator ==(StringName a, StringName b) => a?._value == b?._value;
    public static bool operator !=(StringName a, StringName b) => !(a == b);

    public bool Equals(StringName other) => other is not null && other._value == _value;
    public override bool Equals(object obj) => obj is StringName other && Equals(other);
    public override int GetHashCode() => _value.GetHashCode();
    public override string ToString() => _value;
}

public sealed class NodePath
{
    private readonly string _path;

    public NodePath(string path) { _path = path ?? ""; }

    public static implicit operator NodePath(string path) => new(path);

    public override string ToString() => _path;
}

public readonly struct Callable
{
    private readonly Delegate _delegate;

    private Callable(Delegate d) { _delegate = d; }

    public static Callable From(Action action) => new(action);
    public static Callable From<T0>(Action<T0> action) => new(action);

    public Variant Call(params Variant[] args)
    {
        var parameters = _delegate.Method.GetParameters();
        return Variant.From(_delegate.DynamicInvoke(args.Select((a, i) => a.ConvertTo(parameters[i].ParameterType)).ToArray()));
    }
}

/// <summary>A Godot value: ints are held as long and floats as double, as Godot stores them.</summary>
public readonly struct Variant : IEquatable<Variant>
{
    public enum Type { Nil, Bool, Int, Float, String, Vector2, Vector2I, Rect2, Rect2I, Vector3, Vector3I, Vector4 = 12, Color = 20, StringName, NodePath, Object = 24, Callable, Dictionary = 27, Array }

    internal readonly object Obj;

    private Variant(object obj) { Obj = obj; }

    internal static Variant From(object value) => new(value switch
    {
        int or byte or short or uint or long => Convert.ToInt64(value),
        float f => (double)f,
        _ => value,
    });

    /// <summary>
    /// Rect2, Rect2I, Vector3I and NodePath have no case here and report Object, unlike Godot,
    /// which gives each of them its own type.
    /// </summary>
    public Type VariantType => Obj switch
    {
        null => Type.Nil,
        bool => Type.Bool,
        long => Type.Int,
        double => Type.Float,
        string => Type.String,
        Vector2 => Type.Vector2,
        Vector2I => Type.Vector2I,
        Vector3 => Type.Vector3,
        Vector4 => Type.Vector4,
        Color => Type.Color,
        StringName => Type.StringName,
        Callable => Type.Callable,
        Collections.Dictionary => Type.Dictionary,
        System.Collections.IEnumerable => Type.Array,
        _ => Type.Object,
    };

    public int AsInt32() => (int)ConvertTo(typeof(int));
    public Collections.Dictionary AsGodotDictionary() => Obj as Collections.Dictionary;

    internal object ConvertTo(System.Type target)
    {
        if (target == typeof(Variant))
            return this;
        if (Obj == null)
            return target.IsValueType ? Activator.CreateInstance(target) : null;
        if (target.IsInstanceOfType(Obj))
            return Obj;
        if (target == typeof(string) || target == typeof(StringName))
            return target == typeof(string) ? Obj.ToString() : new StringName(Obj.ToString());
        // Numbers go through Convert.ChangeType, which rounds a double to the nearest integer with
        // ties to even: 2.7 gives 3 and 2.5 gives 2, where Godot's float-to-int conversion
        // truncates both to 2.
        return Convert.ChangeType(Obj, target);
    }

    public static implicit operator Variant(bool v) => From(v);
    public static implicit operator Variant(int v) => From(v);
    public static implicit operator Variant(long v) => From(v);
    public static implicit operator Variant(float v) => From(v);
    public static implicit operator Variant(double v) => From(v);
    public static implicit operator Variant(string v) => From(v);
    public static implicit operator Variant(StringName v) => From(v);
    public static implicit operator Variant(Vector2 v) => From(v);
    public static implicit operator Variant(Vector2I v) => From(v);
    public static implicit operator Variant(Vector3 v) => From(v);
    public static implicit operator Variant(Vector4 v) => From(v);
    public static implicit operator Variant(Color v) => From(v);
    public static implicit operator Variant(GodotObject v) => From(v);
    public static implicit operator Variant(Collections.Dictionary v) => From(v);
    public static explicit operator int(Variant v) => (int)v.ConvertTo(typeof(int));
    public static explicit operator bool(Variant v) => (bool)v.ConvertTo(typeof(bool));
    public static explicit operator float(Variant v) => (float)v.ConvertTo(typeof(float));

    public bool Equals(Variant other) => Equals(Obj, other.Obj);
    public override bool Equals(object obj) => obj is Variant other && Equals(other);
    public override int GetHashCode() => Obj?.GetHashCode() ?? 0;
    public override string ToString() => Obj?.ToString() ?? "<null>";
}

public static class GD
{
    private static readonly Random Rng = new();

    public static void Print(string what) => Console.WriteLine(what);
    public static void Print(params object[] what) => Console.WriteLine(string.Concat(what));
    /// <summary>
    /// Writes to standard output; Godot's PrintErr writes to standard error.
    /// </summary>
    public static void PrintErr(string what) => Console.WriteLine(what);
    public static void PushWarning(string message) => Console.WriteLine("WARNING: " + message);
    public static float Randf() => (float)Rng.NextDouble();

    /// <summary>Loads a res:// file from the project folder; a missing file gives null and an error, as in Godot.</summary>
    public static T Load<T>(string path) where T : class => ResFiles.Load(path) as T;
}
