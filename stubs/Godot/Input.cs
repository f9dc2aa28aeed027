// Stand-in for the Godot engine's C# API (GodotSharp 4.4.1): input state and events. The host
// feeds them through Input.ActionPress/ActionRelease/ParseInputEvent, as Godot's own API allows.
using System.Collections.Generic;
using System.Linq;

namespace Godot;

public enum Key : long { None = 0, P = 80, R = 82, Shift = 4194325 }

public enum MouseButton : long { None = 0, Left = 1, Right = 2, Middle = 3 }

public partial class InputEvent : Resource { }

public partial class InputEventKey : InputEvent
{
    public Key Keycode { get; set; }
    public bool Pressed { get; set; }
    public bool Echo { get; set; }
}

public partial class InputEventMouseButton : InputEvent
{
    public MouseButton ButtonIndex { get; set; }
    public bool Pressed { get; set; }
    public Vector2 Position { get; set; }
}

public static class Input
{
    private static readonly HashSet<Key> Keys = new();
    private static readonly HashSet<StringName> Actions = new();
    private static readonly HashSet<StringName> JustPressed = new();
    private static readonly List<InputEvent> Queued = new();

    public static bool IsKeyPressed(Key keycode) => Keys.Contains(keycode);
    /// <summary>
    /// exactMatch is ignored here; in Godot it makes extra modifier keys count against the action.
    /// </summary>
    public static bool IsActionPressed(StringName action, bool exactMatch = false) => Actions.Contains(action);
    public static bool IsActionJustPressed(StringName action, bool exactMatch = false) => JustPressed.Contains(action);

    public static void ActionPress(StringName action, float strength = 1f)
    {
        if (Actions.Add(action))
            JustPressed.Add(action);
    }

    public static void ActionRelease(StringName action) => Actions.Remove(action);

    /// <summary>Updates the key state now; the event reaches _Input on the next frame.</summary>
    public static void ParseInputEvent(InputEvent @event)
    {
        // Key events change only key state here; in Godot a parsed event matching an InputMap
        // action also presses or releases that action.
        if (@event is InputEventKey key)
        {
            if (key.Pressed)
                Keys.Add(key.Keycode);
            else
                Keys.Remove(key.Keycode);
        }
        Queued.Add(@event);
    }

    internal static List<InputEvent> TakeEvents()
    {
        var events = Queued.ToList();
        Queued.Clear();
        return events;
    }

    internal static void EndFrame() => JustPressed.Clear();

    internal static void Reset()
    {
        Keys.Clear();
        Actions.Clear();
        JustPressed.Clear();
        Queued.Clear();
    }
}
