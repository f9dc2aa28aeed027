// Stand-in for the Godot engine's C# API (GodotSharp 4.4.1): the scene tree, its frame loop and
// the node types whose positions the scripts read.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Godot;

public partial class Node : GodotObject
{
    public enum InternalMode { Disabled, Front, Back }

    private readonly List<Node> _children = new();
    private readonly HashSet<StringName> _groups = new();
    private Node _parent;
    private SceneTree _tree;
    private bool _ready;

    public StringName Name { get; set; } = "";

    public virtual void _Ready() { }
    public virtual void _Process(double delta) { }
    public virtual void _Input(InputEvent @event) { }

    public Node GetParent() => _parent;
    public Collections.Array<Node> GetChildren(bool includeInternal = false) => new(_children);
    public SceneTree GetTree() => _tree;

    public Viewport GetViewport()
    {
        for (var node = this; node != null; node = node._parent)
        {
            if (node is Viewport viewport)
                return viewport;
        }
        return null;
    }

    /// <summary>A child added to a node in the tree enters it at once; _Ready runs children first.</summary>
    public void AddChild(Node node, bool forceReadableName = false, InternalMode @internal = InternalMode.Disabled)
    {
        node._parent = this;
        _children.Add(node);
        if (_tree != null)
        {
            node.Enter(_tree);
            node.Ready();
        }
    }

    public void MoveChild(Node childNode, int toIndex)
    {
        _children.Remove(childNode);
        _children.Insert(toIndex, childNode);
    }

    public void AddToGroup(StringName group, bool persistent = false) => _groups.Add(group);

    /// <summary>
    /// A node of another type gives null here, whereas GodotSharp's GetNode&lt;T&gt; casts and
    /// throws InvalidCastException.
    /// </summary>
    public T GetNode<T>(NodePath path) where T : class
    {
        var node = GetNodeOrNull(path);
        if (node == null)
            GD.PrintErr($"ERROR: Node not found: \"{path}\" (relative to \"{Name}\").");
        return node as T;
    }

    public T GetNodeOrNull<T>(NodePath path) where T : class => GetNodeOrNull(path) as T;

    /// <summary>Follows a relative path, or an absolute one from /root.</summary>
    public Node GetNodeOrNull(NodePath path)
    {
        string text = path.ToString();
        Node node = this;
        if (text.StartsWith("/"))
        {
            node = _tree?.Root;
            text = text.StartsWith("/root") ? text["/root".Length..] : text;
        }
        foreach (string part in text.Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            node = part switch
            {
                "." => node,
                ".." => node?._parent,
                _ => node?._children.FirstOrDefault(c => c.Name == part),
            };
        }
        return node;
    }

    /// <summary>The first descendant, depth first, whose name matches the pattern (* and ? wildcards).</summary>
    public Node FindChild(string pattern, bool recursive = true, bool owned = true)
    {
        var regex = new Regex("^" + Regex.Escape(pattern).Replace("\\*", ".*").Replace("\\?", ".") + "$");
        foreach (var child in _children)
        {
            if (regex.IsMatch(child.Name))
                return child;
            var found = recursive ? child.FindChild(pattern, true, owned) : null;
            if (found != null)
                return found;
        }
        return null;
    }

    public void QueueFree() => SceneTree.PendingFree.Add(this);

    internal IEnumerable<Node> SelfAndDescendants() =>
        new[] { this }.Concat(_children.ToList().SelectMany(c => c.SelfAndDescendants()));

    internal bool IsInGroup(StringName group) => _groups.Contains(group);

    internal virtual void Enter(SceneTree tree)
    {
        _tree = tree;
        foreach (var child in _children)
            child.Enter(tree);
    }

    private void Ready()
    {
        foreach (var child in _children.ToList())
            child.Ready();
        if (_ready)
            return;
        _ready = true;
        _Ready();
    }

    /// <summary>Frees the node and its children, as QueueFree does at the end of the frame.</summary>
    internal void Free()
    {
        _parent?._children.Remove(this);
        _parent = null;
        foreach (var node in SelfAndDescendants())
        {
            node.Freed = true;
            node._tree = null;
        }
    }
}

public partial class CanvasItem : Node
{
    public enum TextureFilterEnum { ParentNode, Nearest, Linear }
    public enum TextureRepeatEnum { ParentNode, Disabled, Enabled, Mirror }

    public bool Visible { get; set; } = true;
    public Color Modulate { get; set; } = Colors.White;
    public Color SelfModulate { get; set; } = Colors.White;
    public int ZIndex { get; set; }
    public bool ZAsRelative { get; set; } = true;
    public bool ShowBehindParent { get; set; }
    public bool TopLevel { get; set; }
    public int LightMask { get; set; } = 1;
    public Material Material { get; set; }
    public TextureFilterEnum TextureFilter { get; set; }
    public TextureRepeatEnum TextureRepeat { get; set; }

    /// <summary>The viewport's camera centre plus the mouse's offset from the screen centre, over the zoom.</summary>
    public Vector2 GetGlobalMousePosition()
    {
        var viewport = GetViewport();
        var camera = viewport.GetCamera2D();
        var offset = viewport.MousePosition - viewport.GetVisibleRect().Size / 2f;
        return camera == null ? viewport.MousePosition : camera.GetScreenCenterPosition() + offset / camera.Zoom;
    }
}

public partial class Node2D : CanvasItem
{
    public Vector2 Position { get; set; }
    public float Rotation { get; set; }
    public Vector2 Scale { get; set; } = Vector2.One;

    /// <summary>The position plus the parents' positions, up to a top-level node.</summary>
    public Vector2 GlobalPosition
    {
        // Only positions add up here. Godot's global position also goes through each parent's
        // rotation and scale, so a rotated or scaled parent gives a different result.
        get => TopLevel || GetParent() is not Node2D parent ? Position : parent.GlobalPosition + Position;
        set => Position = TopLevel || GetParent() is not Node2D parent ? value : value - parent.GlobalPosition;
    }
}

public partial class Camera2D : Node2D
{
    public Vector2 Zoom { get; set; } = Vector2.One;

    /// <summary>
    /// Godot's screen centre also keeps to the camera's limits and smoothing; here it is just the
    /// global position.
    /// </summary>
    public Vector2 GetScreenCenterPosition() => GlobalPosition;

    internal override void Enter(SceneTree tree)
    {
        base.Enter(tree);
        var viewport = GetViewport();
        if (viewport != null)
            viewport.Camera ??= this;
    }
}

public partial class Viewport : Node
{
    internal Camera2D Camera;
    internal Vector2 MousePosition;

    public bool GuiDisableInput { get; set; }

    public Camera2D GetCamera2D() => IsInstanceValid(Camera) ? Camera : null;

    /// <summary>Godot's default window size.</summary>
    public Rect2 GetVisibleRect() => new(Vector2.Zero, DisplayServer.WindowGetSize());
}

public partial class Window : Viewport { }

/// <summary>
/// The scene tree and its frame loop. Iterate is the host's part: what the engine does each
/// frame.
/// </summary>
public partial class SceneTree : GodotObject
{
    internal static readonly List<Action> Deferred = new();
    internal static readonly List<Node> PendingFree = new();
    internal static readonly List<Tween> Tweens = new();

    public Window Root { get; } = new() { Name = "root" };
    public Node CurrentScene { get; set; }

    public SceneTree()
    {
        Deferred.Clear();
        PendingFree.Clear();
        Tweens.Clear();
        Input.Reset();
        Root.Enter(this);
    }

    public Node GetFirstNodeInGroup(StringName group) =>
        Root.SelfAndDescendants().FirstOrDefault(n => n.IsInGroup(group));

    /// <summary>
    /// One frame: queued input events go to _Input (a mouse event also moves the viewport's mouse),
    /// then every node's _Process runs, and deferred calls and queued frees happen at the end.
    /// </summary>
    public void Iterate(double delta)
    {
        foreach (var @event in Input.TakeEvents())
        {
            if (@event is InputEventMouseButton mouse)
                Root.MousePosition = mouse.Position;
            foreach (var node in Root.SelfAndDescendants().Reverse())
            {
                if (Node.IsInstanceValid(node) && node.GetTree() == this)
                    node._Input(@event);
            }
        }
        foreach (var node in Root.SelfAndDescendants())
        {
            if (Node.IsInstanceValid(node) && node.GetTree() == this)
                node._Process(delta);
        }
        foreach (var tween in Tweens.ToList())
            tween.Step(delta);
        Input.EndFrame();
        while (Deferred.Count > 0)
        {
            var calls = Deferred.ToList();
            Deferred.Clear();
            calls.ForEach(call => call());
        }
        foreach (var node in PendingFree.ToList())
            node.Free();
        PendingFree.Clear();
    }
}

public static class DisplayServer
{
    /// <summary>
    /// This is always 1152 by 648, whatever the window, whereas Godot gives the real window's size.
    /// </summary>
    public static Vector2I WindowGetSize(int windowId = 0) => new(1152, 648);
    public static void ProcessEvents() { }
}

public static class Time
{
    private static readonly System.Diagnostics.Stopwatch Clock = System.Diagnostics.Stopwatch.StartNew();

    public static ulong GetTicksMsec() => (ulong)Clock.ElapsedMilliseconds;
}
