// Stand-in for Unity's UI Toolkit (UnityEngine.UIElements), which is not to be had here: only the
// members that SPCWizard and host/ call.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace UnityEngine.UIElements
{
    public delegate void EventCallback<in T>(T evt);

    public class EventBase { }

    public class ClickEvent : EventBase { }

    public class ChangeEvent<T> : EventBase { }

    public class Style
    {
        public float fontSize;
        public Color color;
    }

    public class VisualElement
    {
        public string name;
        public bool visible = true;
        public Style style = new Style();
        public VisualElement parent;
        public List<VisualElement> children = new List<VisualElement>();
        List<Action<EventBase>> callbacks = new List<Action<EventBase>>();

        public void Add(VisualElement child)
        {
            child.parent = this;
            children.Add(child);
        }

        // The first element below this one, in tree order, with that name and type.
        public T Q<T>(string name) where T : VisualElement
        {
            foreach (var child in children)
            {
                var found = child.name == name && child is T ? (T)child : child.Q<T>(name);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        public void RegisterCallback<T>(EventCallback<T> callback) where T : EventBase
        {
            callbacks.Add(e => { if (e is T t) callback(t); });
        }

        // Reaches every callback of the event's type, in the order they were registered.
        public void SendEvent(EventBase e)
        {
            foreach (var callback in callbacks.ToList())
            {
                callback(e);
            }
        }
    }

    public class TextElement : VisualElement
    {
        public string text = "";
    }

    public class Label : TextElement { }

    public class Button : TextElement { }

    public class TextField : VisualElement
    {
        string current = "";

        // As in Unity, a new value is told to the ChangeEvent callbacks.
        public string value
        {
            get { return current; }
            set
            {
                if (value == current)
                {
                    return;
                }
                current = value;
                SendEvent(new ChangeEvent<string>());
            }
        }
    }

    public class ListView : VisualElement
    {
        public IList itemsSource;
        public Func<VisualElement> makeItem;
        public Action<VisualElement, int> bindItem;
        public event Action<List<object>> onSelectionChanged;
        List<int> selection = new List<int>();

        public int selectedIndex => selection.Count > 0 ? selection[0] : -1;

        public IEnumerable<int> selectedIndices => selection;

        // The item elements are the list's children: one made and bound for each source item.
        public void Refresh()
        {
            children.Clear();
            for (int i = 0; i < itemsSource.Count; i++)
            {
                var item = makeItem();
                bindItem(item, i);
                Add(item);
            }
        }

        public void SetSelection(int index)
        {
            SetSelection(new[] { index });
        }

        public void ClearSelection()
        {
            SetSelection(new int[0]);
        }

        public void SetSelection(IEnumerable<int> indices)
        {
            var chosen = indices.ToList();
            if (chosen.SequenceEqual(selection))
            {
                return;
            }
            var items = chosen.Select(i => itemsSource[i]).ToList();
            selection = chosen;
            onSelectionChanged?.Invoke(items);
        }
    }

    public class UIDocument : MonoBehaviour
    {
        // The path of the view file (UXML) that the root is built from.
        public string visualTreeAsset;
        VisualElement root;

        public VisualElement rootVisualElement => root ?? (root = Build(XElement.Load(visualTreeAsset)));

        // One element for each XML element, of the type its tag names (the UXML root is a plain
        // VisualElement), with its name and text; children nest as in the file.
        static VisualElement Build(XElement xml)
        {
            var type = typeof(VisualElement).Assembly.GetType("UnityEngine.UIElements." + xml.Name.LocalName) ?? typeof(VisualElement);
            var element = (VisualElement)Activator.CreateInstance(type);
            element.name = (string)xml.Attribute("name");
            if (element is TextElement textElement)
            {
                textElement.text = (string)xml.Attribute("text") ?? "";
            }
            foreach (var child in xml.Elements())
            {
                element.Add(Build(child));
            }
            return element;
        }
    }
}
