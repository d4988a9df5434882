// Stand-in for Microsoft.UI.Reactor (not served by any registry here): written from the project's callers only.
// The host renders components and runs their hooks; it creates no window or control and draws nothing.
using Microsoft.UI.Reactor.Core;

namespace Microsoft.UI.Reactor.Hosting;

/// <summary>Mounts a root element: renders it and the components nested in its tree, runs effects, re-renders on state changes.</summary>
public sealed class ReactorHost
{
    private sealed class Node(RenderContext context, Component? component)
    {
        public readonly RenderContext Context = context;
        public readonly Component? Component = component;
    }

    private readonly object _gate = new();
    private readonly Element _root;
    private Dictionary<string, Node> _nodes = new();
    private List<Element> _elements = new();
    private bool _rendering, _dirty, _unmounted;

    public ReactorHost(Element root)
    {
        _root = root;
        Render();
    }

    /// <summary>The window that shows the host; none in this stand-in.</summary>
    public ReactorWindow? OwningWindow => null;

    /// <summary>Every element of the last render, in tree order, nested components expanded.</summary>
    public IReadOnlyList<Element> Elements { get { lock (_gate) return _elements; } }

    /// <summary>Renders again; called by state setters and store subscriptions (from any thread).</summary>
    private void Render()
    {
        lock (_gate)
        {
            if (_unmounted) return;
            if (_rendering) { _dirty = true; return; }
            _rendering = true;
            try
            {
                for (var pass = 0; pass < 100; pass++)
                {
                    _dirty = false;
                    var seen = new Dictionary<string, Node>();
                    var elements = new List<Element>();
                    Walk(_root, "r", seen, elements);
                    foreach (var (key, node) in _nodes)
                        if (!seen.ContainsKey(key)) node.Context.Unmount();
                    _nodes = seen;
                    _elements = elements;
                    foreach (var node in seen.Values) node.Context.RunEffects();
                    if (!_dirty) break;
                }
            }
            finally { _rendering = false; }
        }
    }

    private void Walk(Element element, string path, Dictionary<string, Node> seen, List<Element> elements)
    {
        elements.Add(element);
        Element? rendered = null;
        if (element is ComponentElement c)
        {
            var key = path + ":" + c.Type.FullName;
            if (!_nodes.TryGetValue(key, out var node))
            {
                var component = c.Create();
                component.Context = new RenderContext(Render);
                node = new Node(component.Context, component);
            }
            seen[key] = node;
            node.Component!.SetProps(c.Props);
            node.Context.BeginRender();
            rendered = node.Component.Render();
            path = key;
        }
        else if (element is MemoElement m)
        {
            var key = path + ":memo";
            if (!_nodes.TryGetValue(key, out var node)) node = new Node(new RenderContext(Render), null);
            seen[key] = node;
            node.Context.BeginRender();
            rendered = m.Render(node.Context);
            path = key;
        }
        if (rendered is not null)
        {
            Walk(rendered, path + "/0", seen, elements);
            return;
        }
        var i = 0;
        foreach (var child in element.ChildElements) Walk(child, path + "/" + i++, seen, elements);
    }

    /// <summary>Unmounts every component: runs the effects' cleanups and drops store subscriptions.</summary>
    public void Unmount()
    {
        lock (_gate)
        {
            _unmounted = true;
            foreach (var node in _nodes.Values) node.Context.Unmount();
            _nodes.Clear();
        }
    }
}
