// Stand-in for BoneLib's BoneMenu: a tree of pages and elements that mods add to. The game
// stand-in lists it and operates elements by path, as a player would in the game's menu.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BoneLib.BoneMenu
{
    public abstract class Element
    {
        public string ElementName { get; }
        public Color ElementColor { get; }
        protected Element(string name, Color color) { ElementName = name; ElementColor = color; }
        public abstract string Show();
    }

    public class FunctionElement : Element
    {
        readonly Action _action;
        public FunctionElement(string name, Color color, Action action) : base(name, color) { _action = action; }
        public void Invoke() => _action?.Invoke();
        public override string Show() => ElementName + " ()";
    }

    public class BoolElement : Element
    {
        readonly Action<bool> _changed;
        public bool Value { get; private set; }
        public BoolElement(string name, Color color, bool value, Action<bool> changed) : base(name, color) { Value = value; _changed = changed; }
        public void Set(bool v) { Value = v; _changed?.Invoke(v); }
        public override string Show() => $"{ElementName} = {Value}";
    }

    public class FloatElement : Element
    {
        readonly Action<float> _changed;
        public float Value { get; private set; }
        public float Increment { get; }
        public float MinValue { get; }
        public float MaxValue { get; }
        public FloatElement(string name, Color color, float value, float inc, float min, float max, Action<float> changed) : base(name, color)
        { Value = value; Increment = inc; MinValue = min; MaxValue = max; _changed = changed; }
        /// <summary>The menu keeps the value inside its range.</summary>
        public void Set(float v) { Value = Mathf.Clamp(v, MinValue, MaxValue); _changed?.Invoke(Value); }
        public override string Show() => $"{ElementName} = {Value} [{MinValue}..{MaxValue} step {Increment}]";
    }

    public class Page : Element
    {
        public static Page Root { get; } = new("Root", Color.white);
        public List<Element> Elements { get; } = new();
        public Page(string name, Color color) : base(name, color) { }

        public Page CreatePage(string name, Color color) => Add(new Page(name, color));
        public FunctionElement CreateFunction(string name, Color color, Action action) => Add(new FunctionElement(name, color, action));
        public BoolElement CreateBool(string name, Color color, bool value, Action<bool> changed) => Add(new BoolElement(name, color, value, changed));
        public FloatElement CreateFloat(string name, Color color, float value, float increment, float min, float max, Action<float> changed) =>
            Add(new FloatElement(name, color, value, increment, min, max, changed));
        T Add<T>(T e) where T : Element { Elements.Add(e); return e; }

        /// <summary>
        /// The element at a path of names separated by '/', below this page. A name may hold '/'
        /// itself, so each element's whole name is matched against the start of the path.
        /// </summary>
        public Element Find(string path)
        {
            path = path.Trim('/');
            if (path.Length == 0) return this;
            foreach (var e in Elements)
            {
                if (path == e.ElementName) return e;
                if (e is Page p && path.StartsWith(p.ElementName + "/") && p.Find(path.Substring(p.ElementName.Length + 1)) is Element found) return found;
            }
            return null;
        }

        public override string Show() => ElementName + "/";
        public IEnumerable<string> Tree(string indent = "")
        {
            foreach (var e in Elements)
            {
                yield return indent + e.Show();
                if (e is Page p) foreach (var l in p.Tree(indent + "  ")) yield return l;
            }
        }
    }
}
