// Stand-in for the SGUI library (the ETGMod console's UI): elements as a plain tree. Nothing is drawn;
// Update runs each element's modifiers and its group's layout, once a frame.
using System;
using System.Collections.ObjectModel;
using UnityEngine;

namespace SGUI
{
    public class SElementList : Collection<SElement>
    {
        readonly SElement _owner;
        internal SElementList(SElement owner) { _owner = owner; }
        protected override void InsertItem(int index, SElement item)
        {
            base.InsertItem(index, item);
            if (item == null) return;
            item.Parent = _owner;
            _owner.OnChildAdded(item);
        }
    }

    public class SElement
    {
        public SElement() { Children = new SElementList(this); }
        public SElementList Children { get; }
        public SElement Parent { get; internal set; }
        public Vector2 Position { get; set; }
        public Vector2 Size { get; set; }
        public Color Foreground { get; set; } = Color.white;
        public Color Background { get; set; } = new Color(0f, 0f, 0f, 0.5f);
        public readonly System.Collections.Generic.List<SModifier> With = new System.Collections.Generic.List<SModifier>();
        public bool IsFocused { get; private set; }
        public SElement this[int index] => Children[index];

        public void Focus() => IsFocused = true;

        public Action<SElement> ChildAdded;
        internal virtual void OnChildAdded(SElement child) => ChildAdded?.Invoke(child);

        /// <summary>Runs one frame of this element and its children.</summary>
        public virtual void Update()
        {
            foreach (var m in With)
            {
                if (m.Elem != this) { m.Elem = this; m.Init(); }
                m.Update();
            }
            foreach (var c in Children) c?.Update();
        }

        /// <summary>The text the element shows, children included.</summary>
        public virtual string GetText()
        {
            var sb = new System.Text.StringBuilder();
            foreach (var c in Children) if (c != null) sb.Append(c.GetText());
            return sb.ToString();
        }
    }

    public class SGroup : SElement
    {
        public float AutoLayoutPadding = 2f;
        public Func<SGroup, Action<int, SElement>> AutoLayout;

        public override void Update()
        {
            var layout = AutoLayout?.Invoke(this);
            if (layout != null) for (int i = 0; i < Children.Count; i++) layout(i, Children[i]);
            base.Update();
        }

        public void AutoLayoutHorizontal(int index, SElement elem)
        {
            float x = AutoLayoutPadding;
            if (index > 0) { var prev = Children[index - 1]; x = prev.Position.x + prev.Size.x + AutoLayoutPadding; }
            elem.Position = new Vector2(x, AutoLayoutPadding);
        }

        public void AutoLayoutVertical(int index, SElement elem)
        {
            float y = AutoLayoutPadding;
            if (index > 0) { var prev = Children[index - 1]; y = prev.Position.y + prev.Size.y + AutoLayoutPadding; }
            elem.Position = new Vector2(AutoLayoutPadding, y);
        }
    }

    public class SLabel : SElement
    {
        /// <summary>
        /// The size here is a fixed 8 units per character by 16 high, rather than measured from the
        /// font the way SGUI sizes a label.
        /// </summary>
        public SLabel(string text = "") { Text = text; Size = new Vector2(text.Length * 8f, 16f); }
        public string Text;
        public override string GetText() => Text;
    }

    public class SRect : SElement
    {
        public SRect(Color color) { Background = color; }
        public override string GetText() => Size.x <= 20f ? " " : "";
    }

    public class STextField : SElement
    {
        public string Text = "";
        public override string GetText() => Text;
    }

    public abstract class SModifier
    {
        public SElement Elem;
        public virtual void Init() { }
        public virtual void Update() { }
    }
}
