// A stand-in for Windows UI Automation: elements of the desktop file (see Desktop.cs). An element
// is its place in the file; Cached reads the file as it was when the element was fetched, Current
// and the other live calls read it as it is now.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace System.Windows.Automation
{
    /// <summary>
    /// UI Automation compares elements by runtime id, but this stub keeps reference equality, so
    /// two fetches of one place are not equal.
    /// </summary>
    public sealed class AutomationElement
    {
        public static readonly AutomationProperty ControlTypeProperty = new AutomationProperty("ControlType");
        public static readonly AutomationProperty NameProperty = new AutomationProperty("Name");
        public static readonly AutomationProperty HelpTextProperty = new AutomationProperty("HelpText");
        public static readonly AutomationProperty AutomationIdProperty = new AutomationProperty("AutomationId");
        public static readonly AutomationProperty ClassNameProperty = new AutomationProperty("ClassName");
        public static readonly AutomationProperty BoundingRectangleProperty = new AutomationProperty("BoundingRectangle");
        public static readonly AutomationProperty RuntimeIdProperty = new AutomationProperty("RuntimeId");
        public static readonly AutomationProperty IsTogglePatternAvailableProperty = new AutomationProperty("IsTogglePatternAvailable");
        public static readonly AutomationProperty ProcessIdProperty = new AutomationProperty("ProcessId");
        public static readonly AutomationProperty NativeWindowHandleProperty = new AutomationProperty("NativeWindowHandle");
        public static readonly AutomationProperty IsOffscreenProperty = new AutomationProperty("IsOffscreen");

        readonly int[] path;
        readonly XElement node;
        readonly CacheRequest request;
        readonly TreeScope scope;

        internal AutomationElement(int[] path, XElement node, CacheRequest request, TreeScope scope)
        {
            this.path = path;
            this.node = node;
            this.request = request;
            this.scope = scope;
        }

        internal static AutomationElement At(int[] path, XElement node, CacheRequest request)
        {
            return new AutomationElement(path, node, request, request.TreeScope);
        }

        public static AutomationElement RootElement
        {
            get { return At(new int[0], Desktop.Root(), CacheRequest.Current); }
        }

        public static AutomationElement FromHandle(IntPtr hwnd)
        {
            int window = Desktop.WindowOf(hwnd);
            if (window < 0) throw new ElementNotAvailableException();
            var path = new[] {window};
            return At(path, Desktop.Find(path), CacheRequest.Current);
        }

        public AutomationElementInformation Cached
        {
            get { return new AutomationElementInformation(this, true); }
        }

        public AutomationElementInformation Current
        {
            get { return new AutomationElementInformation(this, false); }
        }

        public int[] GetRuntimeId()
        {
            return (int[])Desktop.Read(node, path, RuntimeIdProperty);
        }

        public AutomationElement GetUpdatedCache(CacheRequest request)
        {
            return At(path, Desktop.Find(path), request);
        }

        // Only what the request asked for was cached, as in UI Automation.
        public object GetCachedPropertyValue(AutomationProperty property)
        {
            if (!request.Properties.Contains(property))
                throw new InvalidOperationException("property not in the cache request: " + property.Name);
            return Desktop.Read(node, path, property);
        }

        public object GetCurrentPropertyValue(AutomationProperty property)
        {
            return Desktop.Read(Desktop.Find(path), path, property);
        }

        public AutomationElementCollection CachedChildren
        {
            get
            {
                if ((scope & TreeScope.Children) == 0)
                    throw new InvalidOperationException("children were not cached");
                var below = (scope & TreeScope.Descendants) != 0 ? scope : TreeScope.Element;
                return new AutomationElementCollection(Children(path, node)
                    .Select(child => new AutomationElement(child.Key, child.Value, request, below)));
            }
        }

        public AutomationElementCollection FindAll(TreeScope scope, Condition condition)
        {
            XElement live = Desktop.Find(path);
            var found = new List<AutomationElement>();
            if ((scope & TreeScope.Element) != 0) found.Add(At(path, live, CacheRequest.Current));
            Collect(path, live, (scope & TreeScope.Descendants) != 0, found);
            return new AutomationElementCollection(found.Where(element => condition.Matches(element)));
        }

        public bool TryGetCurrentPattern(AutomationPattern pattern, out object patternObject)
        {
            // Only ValuePattern is ever returned here. Any other pattern, TogglePattern included,
            // gives false, whereas UI Automation returns each pattern the element supports.
            var value = pattern == ValuePattern.Pattern ? Desktop.Find(path).Attribute("Value") : null;
            patternObject = value == null ? null : new ValuePattern(value.Value);
            return value != null;
        }

        internal object Read(AutomationProperty property)
        {
            return Desktop.Read(node, path, property);
        }

        internal int[] Path
        {
            get { return path; }
        }

        static void Collect(int[] path, XElement node, bool deep, List<AutomationElement> found)
        {
            foreach (var child in Children(path, node))
            {
                found.Add(At(child.Key, child.Value, CacheRequest.Current));
                if (deep) Collect(child.Key, child.Value, true, found);
            }
        }

        internal static IEnumerable<KeyValuePair<int[], XElement>> Children(int[] path, XElement node)
        {
            return node.Elements().Select((child, index) =>
                new KeyValuePair<int[], XElement>(path.Concat(new[] {index}).ToArray(), child));
        }

        /// <summary>
        /// This exposes only seven properties; the UI Automation struct also has ProcessId,
        /// IsOffscreen, IsEnabled and others.
        /// </summary>
        public struct AutomationElementInformation
        {
            readonly AutomationElement element;
            readonly bool cached;

            internal AutomationElementInformation(AutomationElement element, bool cached)
            {
                this.element = element;
                this.cached = cached;
            }

            object Get(AutomationProperty property)
            {
                return cached ? element.GetCachedPropertyValue(property) : element.GetCurrentPropertyValue(property);
            }

            public ControlType ControlType { get { return (ControlType)Get(ControlTypeProperty); } }
            public string Name { get { return (string)Get(NameProperty); } }
            public string HelpText { get { return (string)Get(HelpTextProperty); } }
            public string AutomationId { get { return (string)Get(AutomationIdProperty); } }
            public string ClassName { get { return (string)Get(ClassNameProperty); } }
            public Rect BoundingRectangle { get { return (Rect)Get(BoundingRectangleProperty); } }
            public int NativeWindowHandle { get { return (int)Get(NativeWindowHandleProperty); } }
        }
    }

    /// <summary>
    /// This can only be enumerated, unlike the UI Automation collection, which also has Count, an
    /// indexer and CopyTo.
    /// </summary>
    public sealed class AutomationElementCollection : IEnumerable
    {
        readonly List<AutomationElement> elements;

        internal AutomationElementCollection(IEnumerable<AutomationElement> elements)
        {
            this.elements = elements.ToList();
        }

        public IEnumerator GetEnumerator()
        {
            return elements.GetEnumerator();
        }
    }
}
