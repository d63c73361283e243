// A stand-in for the Godot engine API: the node tree and its lifecycle (Node, Node3D, CanvasLayer).
// Callbacks run in Godot's order: _Ready children first, _Process in tree order, input from the
// last node back to the first.
namespace Godot;

public partial class Node : GodotObject
{
    private readonly List<Node> _children = new();
    private bool _ready;
    private bool _queuedFree;
    internal SceneTree _tree;

    private Node Parent { get; set; }

    public virtual void _ExitTree()
    {
    }

    public virtual void _Ready()
    {
    }

    public virtual void _Process(double delta)
    {
    }

    public virtual void _UnhandledInput(InputEvent @event)
    {
    }

    public void AddChild(Node node)
    {
        if (node.GetParent() is not null) throw new InvalidOperationException("the node already has a parent");
        node.Parent = this;
        _children.Add(node);
        if (_tree is not null) node.Enter(_tree);
    }

    private void RemoveChild(Node node)
    {
        if (!_children.Remove(node)) return;
        if (node._tree is not null) node.Exit();
        node.Parent = null;
    }

    internal Node GetParent() => Parent;

    internal IReadOnlyList<Node> Children => _children;

    internal bool IsInsideTree() => _tree is not null;

    public SceneTree GetTree() => _tree;

    /// <summary>The viewport this node draws into: the nearest Viewport up the tree.</summary>
    public Viewport GetViewport()
    {
        for (Node n = this; n is not null; n = n.Parent)
            if (n is Viewport v) return v;
        return _tree?.Root;
    }

    public double GetProcessDeltaTime() => _tree?.ProcessDelta ?? 0;

    /// <summary>Frees the node (and its children) at the end of the frame.</summary>
    public void QueueFree()
    {
        if (_queuedFree) return;
        _queuedFree = true;
        if (_tree is not null) _tree.QueueDelete(this);
        else SceneTree.Defer(Free);
    }

    internal void Free()
    {
        Parent?.RemoveChild(this);
        foreach (Node child in _children.ToArray()) child.Free();
        Dispose();
    }

    internal void Enter(SceneTree tree)
    {
        _tree = tree;
        OnEnterTree();
        foreach (Node child in _children.ToArray())
            if (child.Parent == this && child._tree is null) child.Enter(tree);
        if (!_ready && _tree is not null)
        {
            _ready = true;
            _Ready();
        }
    }

    internal void Exit()
    {
        foreach (Node child in _children.ToArray()) child.Exit();
        _ExitTree();
        _tree = null;
    }

    internal virtual void OnEnterTree()
    {
    }

    /// <summary>This node and all below it, parents before children.</summary>
    internal void CollectTree(List<Node> into)
    {
        into.Add(this);
        foreach (Node child in _children) child.CollectTree(into);
    }
}

public partial class Node3D : Node
{
    private Transform3D _transform = Transform3D.Identity;

    public bool Visible { get; set; } = true;

    public Vector3 Position
    {
        get => _transform.Origin;
        set => _transform.Origin = value;
    }

    public Basis Basis
    {
        get => _transform.Basis;
        set => _transform.Basis = value;
    }

    /// <summary>Sets the rotation, keeping the scale.</summary>
    public Quaternion Quaternion
    {
        set => Basis = Scaled(new Basis(value), Scale);
    }

    public Vector3 Scale
    {
        get => Basis.Scale;
        set => Basis = Scaled(Basis.Orthonormalized(), value);
    }

    /// <summary>A rotation with a local scale along its own axes.</summary>
    private static Basis Scaled(Basis rotation, Vector3 scale) =>
        new(rotation.X * scale.X, rotation.Y * scale.Y, rotation.Z * scale.Z);

    public Transform3D GlobalTransform
    {
        get => GetParent() is Node3D p ? p.GlobalTransform * _transform : _transform;
        set => _transform = GetParent() is Node3D p ? p.GlobalTransform.AffineInverse() * value : value;
    }

    public void RotateY(float angle) => Basis = new Basis(Vector3.Up, angle) * Basis;

    public void LookAtFromPosition(Vector3 position, Vector3 target, Vector3? up = null, bool useModelFront = false) =>
        GlobalTransform = new Transform3D(Scaled(Basis.LookingAt(target - position, up, useModelFront), Scale), position);
}

/// <summary>A layer that its 2D children draw on; hiding it hides them.</summary>
public partial class CanvasLayer : Node
{
    public bool Visible { get; set; } = true;
}
