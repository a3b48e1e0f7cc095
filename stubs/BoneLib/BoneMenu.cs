/*
 * Stand-in for BoneLib's BoneMenu: a tree of pages under Page.Root holding bool, float, int and
 * function elements. Each element keeps its value; a float or int element steps by its increment
 * within min..max and calls its callback, a bool element flips and calls its callback, a function
 * element calls its action. Nothing is drawn: the host presses elements by name.
 */
using UnityEngine;

namespace BoneLib.BoneMenu
{
    public abstract class Element
    {
        protected Element(string name, Color color)
        {
            ElementName = name;
            ElementColor = color;
        }

        public string ElementName { get; }
        public Color ElementColor { get; }
    }

    public sealed class Page : Element
    {
        private Page(string name, Color color) : base(name, color) { }

        public static Page Root { get; } = new("BoneMenu", Color.white);

        public List<Element> Elements { get; } = new();

        /// <summary>
        /// In this stub maxEntries and randomColor are ignored, so every element goes into the one
        /// flat Elements list, whereas BoneLib's own pages split their elements into sub-pages once
        /// maxEntries is exceeded.
        /// </summary>
        public Page CreatePage(string name, Color color, int maxEntries = 0, bool randomColor = false) => Add(new Page(name, color));

        public BoolElement CreateBool(string name, Color color, bool startValue, Action<bool> callback) =>
            Add(new BoolElement(name, color, startValue, callback));

        public FloatElement CreateFloat(string name, Color color, float startingValue, float increment, float minValue,
            float maxValue, Action<float> callback) =>
            Add(new FloatElement(name, color, startingValue, increment, minValue, maxValue, callback));

        public IntElement CreateInt(string name, Color color, int startingValue, int increment, int minValue, int maxValue,
            Action<int> callback) =>
            Add(new IntElement(name, color, startingValue, increment, minValue, maxValue, callback));

        public FunctionElement CreateFunction(string name, Color color, Action callback) =>
            Add(new FunctionElement(name, color, callback));

        private T Add<T>(T e) where T : Element
        {
            Elements.Add(e);
            return e;
        }
    }

    public sealed class BoolElement : Element
    {
        private readonly Action<bool> _callback;

        internal BoolElement(string name, Color color, bool value, Action<bool> callback) : base(name, color)
        {
            Value = value;
            _callback = callback;
        }

        public bool Value { get; private set; }

        public void SetValue(bool value)
        {
            Value = value;
            _callback?.Invoke(value);
        }
    }

    public sealed class FloatElement : Element
    {
        private readonly float _increment, _min, _max;
        private readonly Action<float> _callback;

        internal FloatElement(string name, Color color, float value, float increment, float min, float max, Action<float> callback)
            : base(name, color)
        {
            Value = value;
            (_increment, _min, _max, _callback) = (increment, min, max, callback);
        }

        public float Value { get; private set; }

        public void Increment() => Step(_increment);
        public void Decrement() => Step(-_increment);

        private void Step(float by)
        {
            Value = Math.Clamp(Value + by, _min, _max);
            _callback?.Invoke(Value);
        }
    }

    public sealed class IntElement : Element
    {
        private readonly int _increment, _min, _max;
        private readonly Action<int> _callback;

        internal IntElement(string name, Color color, int value, int increment, int min, int max, Action<int> callback)
            : base(name, color)
        {
            Value = value;
            (_increment, _min, _max, _callback) = (increment, min, max, callback);
        }

        public int Value { get; private set; }

        public void Increment() => Step(_increment);
        public void Decrement() => Step(-_increment);

        private void Step(int by)
        {
            Value = Math.Clamp(Value + by, _min, _max);
            _callback?.Invoke(Value);
        }
    }

    public sealed class FunctionElement : Element
    {
        private readonly Action _callback;

        internal FunctionElement(string name, Color color, Action callback) : base(name, color) => _callback = callback;

        public void Invoke() => _callback?.Invoke();
    }
}
