// Stand-in for BoneLib (a helper mod of the game, not here): Player holds what the host sets, and BoneMenu
// keeps its page tree so the host can find an element by its path of labels and press or set it.
using System;
using System.Collections.Generic;
using Il2CppSLZ.Marrow;
using UnityEngine;

namespace BoneLib
{
    public static class Player
    {
        public static RigManager RigManager { get; set; }
        public static PhysicsRig PhysicsRig { get; set; }
        public static Transform Head { get; set; }
        public static Transform Chest { get; set; }
        public static Hand LeftHand { get; set; }
        public static Hand RightHand { get; set; }
        public static BaseController LeftController { get; set; }
        public static BaseController RightController { get; set; }
    }
}

namespace BoneLib.BoneMenu
{
    public abstract class Element
    {
        protected Element(string name) { ElementName = name; }
        public string ElementName { get; set; }
    }

    public class FunctionElement : Element
    {
        private readonly Action callback;
        /// <summary>
        /// The color argument is never kept, here or in any Create method on Page, so nothing in
        /// this stub shows a color; BoneMenu stores an element's color and draws the element in it.
        /// </summary>
        public FunctionElement(string name, Color color, Action callback) : base(name) { this.callback = callback; }
        public void Invoke() => callback?.Invoke();
    }

    public class FloatElement : Element
    {
        private readonly Action<float> callback;

        public FloatElement(string name, Color color, float startValue, float increment, float min, float max, Action<float> callback)
            : base(name)
        {
            Value = startValue;
            Increment = increment;
            MinValue = min;
            MaxValue = max;
            this.callback = callback;
        }

        public float Value { get; private set; }
        public float Increment { get; }
        public float MinValue { get; }
        public float MaxValue { get; }

        // What the player's stepping arrives at: a value kept inside the element's range.
        public void SetValue(float value)
        {
            Value = Mathf.Clamp(value, MinValue, MaxValue);
            callback?.Invoke(Value);
        }
    }

    public class BoolElement : Element
    {
        private readonly Action<bool> callback;
        public BoolElement(string name, Color color, bool startValue, Action<bool> callback) : base(name) { Value = startValue; this.callback = callback; }
        public bool Value { get; private set; }
        public void SetValue(bool value) { Value = value; callback?.Invoke(value); }
    }

    public class EnumElement : Element
    {
        private readonly Action<Enum> callback;
        public EnumElement(string name, Color color, Enum startValue, Action<Enum> callback) : base(name) { Value = startValue; this.callback = callback; }
        public Enum Value { get; private set; }
        public void SetValue(Enum value) { Value = value; callback?.Invoke(value); }
    }

    public class PageLinkElement : Element
    {
        public PageLinkElement(Page page) : base(page.Name) { LinkedPage = page; }
        public Page LinkedPage { get; }
    }

    public class Page
    {
        public static Page Root { get; } = new Page("Root");

        private readonly List<Element> elements = new List<Element>();

        public Page(string name) { Name = name; }

        public string Name { get; }
        public IReadOnlyList<Element> Elements => elements;

        private T Add<T>(T element) where T : Element { elements.Add(element); return element; }

        public Page CreatePage(string name, Color color) => Add(new PageLinkElement(new Page(name))).LinkedPage;
        public FunctionElement CreateFunction(string name, Color color, Action callback) => Add(new FunctionElement(name, color, callback));
        public FloatElement CreateFloat(string name, Color color, float startingValue, float increment, float minValue, float maxValue, Action<float> callback) =>
            Add(new FloatElement(name, color, startingValue, increment, minValue, maxValue, callback));
        public BoolElement CreateBool(string name, Color color, bool startingValue, Action<bool> callback) => Add(new BoolElement(name, color, startingValue, callback));
        public EnumElement CreateEnum(string name, Color color, Enum startingValue, Action<Enum> callback) => Add(new EnumElement(name, color, startingValue, callback));

        // The element at a path of labels joined with '/' (labels may hold '/' themselves, and a label
        // "Name: value" also answers to "Name"), searched from this page; null when there is none.
        public Element Find(string path)
        {
            Element best = null;
            int bestLength = -1;
            foreach (Element element in elements)
            {
                int colon = element.ElementName.IndexOf(": ", StringComparison.Ordinal);
                foreach (string label in new[] { element.ElementName, colon > 0 ? element.ElementName.Substring(0, colon) : null })
                {
                    if (label != null && label.Length > bestLength && (path == label || path.StartsWith(label + "/", StringComparison.Ordinal)))
                    {
                        best = element;
                        bestLength = label.Length;
                    }
                }
            }
            if (best == null || bestLength == path.Length) return best;
            return best is PageLinkElement link ? link.LinkedPage.Find(path.Substring(bestLength + 1)) : null;
        }
    }
}
