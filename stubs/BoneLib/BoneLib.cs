// Stand-in for the BoneLib library: BoneLib.Player (the local player's rig) and BoneLib.BoneMenu
// (the in-game menu of pages and elements), written from how the mod calls them. With no game,
// a host assigns Player.RigManager (for example RigManager.Build(...)) and drives the menu
// through Page.Find/FindPage, FunctionElement.Press and the SetValue/step methods of the value
// elements, which call the mod's callbacks.
using System;
using System.Collections.Generic;
using Il2CppSLZ.Marrow;
using UnityEngine;

namespace BoneLib
{
    /// <summary>The local player. Everything hangs off RigManager, which a host may assign; it
    /// is a static property because the mod also finds it by reflection.</summary>
    public static class Player
    {
        public static RigManager RigManager { get; set; }

        public static PhysicsRig PhysicsRig { get { RigManager rm = RigManager; return rm != null ? rm.physicsRig : null; } }
        public static Transform Head { get { PhysicsRig pr = PhysicsRig; return pr != null ? pr.m_head : null; } }
        public static Hand LeftHand { get { PhysicsRig pr = PhysicsRig; return pr != null ? pr.leftHand : null; } }
        public static Hand RightHand { get { PhysicsRig pr = PhysicsRig; return pr != null ? pr.rightHand : null; } }
        public static BaseController LeftController { get { Hand h = LeftHand; return h != null ? h.Controller : null; } }
        public static BaseController RightController { get { Hand h = RightHand; return h != null ? h.Controller : null; } }
    }
}

namespace BoneLib.BoneMenu
{
    /// <summary>One entry on a page.</summary>
    public abstract class Element
    {
        protected Element(string name, Color color) { Name = name; Color = color; }
        public string Name { get; set; }
        public Color Color { get; set; }
        /// <summary>The page the element is on; null once removed.</summary>
        public Page Parent { get; internal set; }
    }

    /// <summary>A button. Press (host side) runs its action.</summary>
    public class FunctionElement : Element
    {
        public FunctionElement(string name, Color color, Action callback) : base(name, color) { Callback = callback; }
        public Action Callback { get; }
        public void Press() { if (Callback != null) Callback(); }
    }

    /// <summary>A link to a subpage. Press returns the linked page.</summary>
    public class PageLinkElement : Element
    {
        public PageLinkElement(Page page) : base(page.Name, page.Color) { LinkedPage = page; }
        public Page LinkedPage { get; }
        public Page Press() => LinkedPage;
    }

    /// <summary>An on/off toggle. Value only stores; SetValue and Toggle (host side) also call back.</summary>
    public class BoolElement : Element
    {
        public BoolElement(string name, Color color, bool value, Action<bool> callback) : base(name, color) { Value = value; Callback = callback; }
        public bool Value { get; set; }
        public Action<bool> Callback { get; }
        public void SetValue(bool value) { Value = value; if (Callback != null) Callback(value); }
        public void Toggle() => SetValue(!Value);
    }

    /// <summary>An integer slider. Value only stores (the mod moves sliders with it); SetValue,
    /// Increase and Decrease (host side) clamp to [MinValue, MaxValue] and call back.</summary>
    public class IntElement : Element
    {
        public IntElement(string name, Color color, int value, int increment, int min, int max, Action<int> callback) : base(name, color)
        { Value = value; Increment = increment; MinValue = min; MaxValue = max; Callback = callback; }
        public int Value { get; set; }
        public int Increment { get; set; }
        public int MinValue { get; set; }
        public int MaxValue { get; set; }
        public Action<int> Callback { get; }
        public void SetValue(int value) { Value = Math.Min(MaxValue, Math.Max(MinValue, value)); if (Callback != null) Callback(Value); }
        public void Increase() => SetValue(Value + Increment);
        public void Decrease() => SetValue(Value - Increment);
    }

    /// <summary>A float slider; same rules as IntElement.</summary>
    public class FloatElement : Element
    {
        public FloatElement(string name, Color color, float value, float increment, float min, float max, Action<float> callback) : base(name, color)
        { Value = value; Increment = increment; MinValue = min; MaxValue = max; Callback = callback; }
        public float Value { get; set; }
        public float Increment { get; set; }
        public float MinValue { get; set; }
        public float MaxValue { get; set; }
        public Action<float> Callback { get; }
        public void SetValue(float value) { Value = Math.Min(MaxValue, Math.Max(MinValue, value)); if (Callback != null) Callback(Value); }
        public void Increase() => SetValue(Value + Increment);
        public void Decrease() => SetValue(Value - Increment);
    }

    /// <summary>A choice among an enum's values. Value only stores; SetValue and Next (host side,
    /// cycling in declaration order) call back.</summary>
    public class EnumElement : Element
    {
        public EnumElement(string name, Color color, Enum value, Action<Enum> callback) : base(name, color) { Value = value; Callback = callback; }
        public Enum Value { get; set; }
        public Action<Enum> Callback { get; }
        public void SetValue(Enum value) { Value = value; if (Callback != null) Callback(value); }
        public void Next()
        {
            if (Value == null) return;
            Array all = Enum.GetValues(Value.GetType());
            int i = Array.IndexOf(all, Value);
            SetValue((Enum)all.GetValue((i + 1) % all.Length));
        }
    }

    /// <summary>A menu page: its elements and subpages in the order they were created.</summary>
    public class Page
    {
        private readonly List<Element> _elements = new List<Element>();
        private readonly List<Page> _subPages = new List<Page>();

        public static Page Root { get; private set; } = new Page("Root", Color.white, 0, null);
        /// <summary>Host side: starts over with an empty root page.</summary>
        public static void ResetRoot() => Root = new Page("Root", Color.white, 0, null);

        public Page(string name, Color color, int maxElements, Page parent)
        { Name = name; Color = color; MaxElements = maxElements; Parent = parent; }

        public string Name { get; }
        public Color Color { get; }
        /// <summary>Elements shown per screen (0 = no limit); kept only as a hint, nothing is cut.</summary>
        public int MaxElements { get; }
        public Page Parent { get; }
        public IReadOnlyList<Element> Elements => _elements;
        public IReadOnlyList<Page> SubPages => _subPages;

        /// <summary>Adds a subpage; with createLink a PageLinkElement to it also goes on this page.</summary>
        public Page CreatePage(string name, Color color, int maxElements = 0, bool createLink = true)
        {
            var page = new Page(name, color, maxElements, this);
            _subPages.Add(page);
            if (createLink) Add(new PageLinkElement(page));
            return page;
        }

        public FunctionElement CreateFunction(string name, Color color, Action callback) => Add(new FunctionElement(name, color, callback));
        public BoolElement CreateBool(string name, Color color, bool startValue, Action<bool> callback) => Add(new BoolElement(name, color, startValue, callback));
        public IntElement CreateInt(string name, Color color, int startValue, int increment, int minValue, int maxValue, Action<int> callback)
            => Add(new IntElement(name, color, startValue, increment, minValue, maxValue, callback));
        public FloatElement CreateFloat(string name, Color color, float startValue, float increment, float minValue, float maxValue, Action<float> callback)
            => Add(new FloatElement(name, color, startValue, increment, minValue, maxValue, callback));
        public EnumElement CreateEnum(string name, Color color, Enum startValue, Action<Enum> callback) => Add(new EnumElement(name, color, startValue, callback));

        /// <summary>Takes the element off this page; false if it was not on it.</summary>
        public bool Remove(Element element)
        {
            if (element == null || !_elements.Remove(element)) return false;
            element.Parent = null;
            return true;
        }

        /// <summary>Host side: the first element with this name on this page, else in its subpages
        /// (depth first, in creation order); null if none.</summary>
        public Element Find(string name)
        {
            foreach (Element e in _elements) if (e.Name == name) return e;
            foreach (Page p in _subPages) { Element e = p.Find(name); if (e != null) return e; }
            return null;
        }

        /// <summary>Host side: Find restricted to one element type.</summary>
        public T Find<T>(string name) where T : Element
        {
            foreach (Element e in _elements) if (e is T t && e.Name == name) return t;
            foreach (Page p in _subPages) { T e = p.Find<T>(name); if (e != null) return e; }
            return null;
        }

        /// <summary>Host side: the first subpage with this name, searched like Find; null if none.</summary>
        public Page FindPage(string name)
        {
            foreach (Page p in _subPages) if (p.Name == name) return p;
            foreach (Page p in _subPages) { Page f = p.FindPage(name); if (f != null) return f; }
            return null;
        }

        /// <summary>Host side: presses the button with this name (searched like Find); false if
        /// there is no such button.</summary>
        public bool Press(string name)
        {
            FunctionElement f = Find<FunctionElement>(name);
            if (f == null) return false;
            f.Press();
            return true;
        }

        private T Add<T>(T element) where T : Element
        {
            element.Parent = this;
            _elements.Add(element);
            return element;
        }
    }
}
