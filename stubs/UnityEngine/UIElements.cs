// Stand-in for Unity's UI Toolkit (UnityEngine.UIElements): the elements, events and painter that the
// launcher's scripts call. Nothing is drawn: Painter2D counts the paths it fills and strokes. Input
// reaches the elements through Click, value, and SendEvent, as the engine's input would give it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace UnityEngine.UIElements
{
    public enum DisplayStyle { Flex, None }
    public enum TrickleDown { NoTrickleDown, TrickleDown }

    public sealed class Style { public DisplayStyle display; }

    public sealed class ResolvedStyle
    {
        /// <summary>
        /// Gives the screen size for every element, unlike Unity, which resolves each element's own
        /// laid-out width and height.
        /// </summary>
        public float width => Screen.width;
        public float height => Screen.height;
    }

    public class EventBase
    {
        internal bool stopped;
        public void StopPropagation() => stopped = true;
    }

    public sealed class KeyDownEvent : EventBase { public KeyCode keyCode; }

    /// <summary>
    /// Carries only newValue, unlike Unity's ChangeEvent, which also has previousValue.
    /// </summary>
    public sealed class ChangeEvent<T> : EventBase { public T newValue; }

    public class VisualElement
    {
        readonly List<VisualElement> children = new List<VisualElement>();
        readonly HashSet<string> classes = new HashSet<string>();
        readonly List<Action<EventBase>> callbacks = new List<Action<EventBase>>();
        public string name;
        public VisualElement parent { get; private set; }
        public readonly Style style = new Style();
        public readonly ResolvedStyle resolvedStyle = new ResolvedStyle();
        public bool enabledSelf { get; private set; } = true;
        public bool enabledInHierarchy => enabledSelf && (parent == null || parent.enabledInHierarchy);
        /// <summary>Shown when neither it nor a parent has display None.</summary>
        public bool visible => style.display != DisplayStyle.None && (parent == null || parent.visible);
        public event Action<MeshGenerationContext> generateVisualContent;

        public void Add(VisualElement child) { child.parent = this; children.Add(child); }
        public void Clear() { foreach (var child in children) child.parent = null; children.Clear(); }
        public void SetEnabled(bool value) => enabledSelf = value;
        public void EnableInClassList(string className, bool enable) { if (enable) classes.Add(className); else classes.Remove(className); }

        /// <summary>This element and every one below it, in document order.</summary>
        public IEnumerable<VisualElement> Descendants() => new[] { this }.Concat(children.SelectMany(c => c.Descendants()));
        public UQueryBuilder<T> Query<T>(string name = null) where T : VisualElement => new UQueryBuilder<T>(Descendants().OfType<T>().Where(e => name == null || e.name == name));
        public T Q<T>(string name = null) where T : VisualElement => Query<T>(name).ToList().FirstOrDefault();
        public VisualElement Q(string name = null) => Q<VisualElement>(name);

        /// <summary>
        /// The trickle-down argument is ignored here, unlike Unity: a callback runs only as the
        /// event climbs from its target through the parents in SendEvent, with no phase from the
        /// root down.
        /// </summary>
        public void RegisterCallback<T>(Action<T> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown) where T : EventBase =>
            callbacks.Add(e => { if (e is T typed) callback(typed); });

        /// <summary>Gives the event to this element, then to each parent in turn until one stops it.</summary>
        public void SendEvent(EventBase e)
        {
            for (var element = this; element != null && !e.stopped; element = element.parent)
                foreach (var callback in element.callbacks.ToList()) callback(e);
        }

        internal void Paint()
        {
            if (generateVisualContent == null) return;
            var context = new MeshGenerationContext();
            generateVisualContent(context);
            painter2D = context.painter2D;
        }

        /// <summary>The painter of the last paint, or null when the element paints nothing.</summary>
        public Painter2D painter2D { get; private set; }
    }

    public sealed class UQueryBuilder<T> where T : VisualElement
    {
        readonly IEnumerable<T> elements;
        internal UQueryBuilder(IEnumerable<T> elements) { this.elements = elements; }
        public List<T> ToList() => elements.ToList();
    }

    public abstract class TextElement : VisualElement { public string text = ""; }

    public class Label : TextElement { }

    public class Button : TextElement
    {
        public event Action clicked;
        /// <summary>A click, which a disabled or hidden button does not receive.</summary>
        public void Click() { if (enabledInHierarchy && visible) clicked?.Invoke(); }
    }

    public class TextField : VisualElement
    {
        /// <summary>
        /// Setting value sends no ChangeEvent in this stub, unlike Unity's TextField, which
        /// notifies its callbacks when the value changes.
        /// </summary>
        public string value = "";
        public bool isPasswordField;
    }

    public class Toggle : VisualElement
    {
        bool state;
        public bool value
        {
            get => state;
            set { if (state == value) return; var e = new ChangeEvent<bool> { newValue = value }; state = value; SendEvent(e); }
        }
        public void SetValueWithoutNotify(bool newValue) => state = newValue;
        public void RegisterValueChangedCallback(Action<ChangeEvent<bool>> callback) => RegisterCallback(callback);
    }

    public class ProgressBar : VisualElement { public float value; }

    public class UIDocument : MonoBehaviour
    {
        public VisualElement rootVisualElement { get; } = new VisualElement { name = "root" };
    }

    /// <summary>A .uxml file: CloneTree adds one element per UXML element, of the type its tag names.</summary>
    public sealed class VisualTreeAsset : Object
    {
        readonly XElement document;
        internal VisualTreeAsset(string path) { document = XElement.Load(path); }

        public void CloneTree(VisualElement target) { foreach (var child in document.Elements()) target.Add(Create(child)); }

        static VisualElement Create(XElement source)
        {
            var type = typeof(VisualElement).Assembly.GetType("UnityEngine.UIElements." + source.Name.LocalName, true);
            var element = (VisualElement)Activator.CreateInstance(type);
            element.name = (string)source.Attribute("name");
            if (element is TextElement textElement) textElement.text = (string)source.Attribute("text") ?? "";
            if (element is TextField field) field.isPasswordField = (bool?)source.Attribute("password") ?? false;
            foreach (var child in source.Elements()) element.Add(Create(child));
            return element;
        }
    }

    public sealed class MeshGenerationContext
    {
        public Painter2D painter2D { get; } = new Painter2D();
    }

    /// <summary>Renders nothing: counts the paths filled and stroked.</summary>
    public sealed class Painter2D
    {
        public Color fillColor, strokeColor;
        public float lineWidth;
        public int filled { get; private set; }
        public int stroked { get; private set; }
        public void BeginPath() { }
        public void MoveTo(Vector2 point) { }
        public void LineTo(Vector2 point) { }
        public void Arc(Vector2 center, float radius, Angle startAngle, Angle endAngle) { }
        public void Fill() => filled++;
        public void Stroke() => stroked++;
    }

    public struct Angle
    {
        public float value;
        public static Angle Turns(float value) => new Angle { value = value };
    }
}
