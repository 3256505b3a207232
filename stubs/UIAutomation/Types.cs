// A stand-in for Windows UI Automation: cache requests, conditions, the tree walker, control
// types and the patterns and properties the reader uses, over the desktop file (see Desktop.cs).
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace System.Windows.Automation
{
    public sealed class AutomationProperty
    {
        internal readonly string Name;

        internal AutomationProperty(string name)
        {
            Name = name;
        }
    }

    /// <summary>
    /// Empty here, unlike UI Automation, where a pattern also carries an Id and a ProgrammaticName.
    /// </summary>
    public sealed class AutomationPattern
    {
    }

    public enum AutomationElementMode
    {
        None,
        Full
    }

    [Flags]
    public enum TreeScope
    {
        /// <summary>
        /// The stub defines only these three scopes; the real enum also has Parent, Ancestors and
        /// Subtree.
        /// </summary>
        Element = 1,
        Children = 2,
        Descendants = 4
    }

    public enum ToggleState
    {
        Off,
        On,
        Indeterminate
    }

    public enum WindowVisualState
    {
        Normal,
        Maximized,
        Minimized
    }

    public class ElementNotAvailableException : SystemException
    {
        public ElementNotAvailableException() : base("The element is no longer on the desktop.")
        {
        }
    }

    // Active requests are kept per thread: each reader thread caches with its own.
    public sealed class CacheRequest
    {
        [ThreadStatic] static Stack<CacheRequest> active;

        internal readonly HashSet<AutomationProperty> Properties = new HashSet<AutomationProperty> {AutomationElement.RuntimeIdProperty};

        public AutomationElementMode AutomationElementMode { get; set; } = AutomationElementMode.Full;
        /// <summary>
        /// The filter defaults to the raw view here, unlike UI Automation, where a new cache
        /// request filters by the control view.
        /// </summary>
        public Condition TreeFilter { get; set; } = Automation.RawViewCondition;
        public TreeScope TreeScope { get; set; } = TreeScope.Element;

        public void Add(AutomationProperty property)
        {
            Properties.Add(property);
        }

        public IDisposable Activate()
        {
            if (active == null) active = new Stack<CacheRequest>();
            active.Push(this);
            return new Activation();
        }

        internal static CacheRequest Current
        {
            get { return active != null && active.Count > 0 ? active.Peek() : new CacheRequest(); }
        }

        sealed class Activation : IDisposable
        {
            public void Dispose()
            {
                active.Pop();
            }
        }
    }

    public abstract class Condition
    {
        internal abstract bool Matches(AutomationElement element);
    }

    public sealed class PropertyCondition : Condition
    {
        readonly AutomationProperty property;
        readonly object value;

        public PropertyCondition(AutomationProperty property, object value)
        {
            this.property = property;
            this.value = value;
        }

        internal override bool Matches(AutomationElement element)
        {
            return Equals(element.Read(property), value);
        }
    }

    public sealed class OrCondition : Condition
    {
        readonly Condition[] conditions;

        public OrCondition(params Condition[] conditions)
        {
            if (conditions.Length < 2) throw new ArgumentException("OrCondition takes two conditions or more");
            this.conditions = conditions;
        }

        internal override bool Matches(AutomationElement element)
        {
            return conditions.Any(condition => condition.Matches(element));
        }
    }

    public static class Automation
    {
        /// <summary>
        /// Only the raw-view condition is defined here; UI Automation also offers control-view and
        /// content-view conditions, and its Condition class has TrueCondition and FalseCondition,
        /// which this stub lacks.
        /// </summary>
        public static readonly Condition RawViewCondition = new Every();

        sealed class Every : Condition
        {
            internal override bool Matches(AutomationElement element)
            {
                return true;
            }
        }
    }

    // Only the raw view exists on this desktop.
    public sealed class TreeWalker
    {
        public static readonly TreeWalker RawViewWalker = new TreeWalker();

        /// <summary>
        /// The constructor is private here, so no walker over another condition can be made, unlike
        /// UI Automation, whose TreeWalker has a public constructor taking a Condition and also
        /// offers ControlViewWalker and ContentViewWalker.
        /// </summary>
        TreeWalker()
        {
        }

        public AutomationElement GetParent(AutomationElement element, CacheRequest request)
        {
            int[] path = element.Path;
            Desktop.Find(path);
            if (path.Length == 0) return null;
            int[] up = path.Take(path.Length - 1).ToArray();
            return AutomationElement.At(up, Desktop.Find(up), request);
        }

        public AutomationElement GetFirstChild(AutomationElement element)
        {
            return Sibling(element.Path, Desktop.Find(element.Path).Elements().FirstOrDefault(), 0);
        }

        public AutomationElement GetNextSibling(AutomationElement element)
        {
            int[] path = element.Path;
            if (path.Length == 0) return null;
            int next = path[path.Length - 1] + 1;
            XElement parent = Desktop.Find(path.Take(path.Length - 1).ToArray());
            return Sibling(path.Take(path.Length - 1).ToArray(), parent.Elements().ElementAtOrDefault(next), next);
        }

        static AutomationElement Sibling(int[] parent, XElement node, int index)
        {
            return node == null ? null : AutomationElement.At(parent.Concat(new[] {index}).ToArray(), node, CacheRequest.Current);
        }
    }

    public sealed class ControlType
    {
        public static readonly ControlType Button = new ControlType("Button");
        public static readonly ControlType Calendar = new ControlType("Calendar");
        public static readonly ControlType CheckBox = new ControlType("CheckBox");
        public static readonly ControlType ComboBox = new ControlType("ComboBox");
        public static readonly ControlType Custom = new ControlType("Custom");
        public static readonly ControlType DataGrid = new ControlType("DataGrid");
        public static readonly ControlType DataItem = new ControlType("DataItem");
        public static readonly ControlType Document = new ControlType("Document");
        public static readonly ControlType Edit = new ControlType("Edit");
        public static readonly ControlType Group = new ControlType("Group");
        public static readonly ControlType Header = new ControlType("Header");
        public static readonly ControlType HeaderItem = new ControlType("HeaderItem");
        public static readonly ControlType Hyperlink = new ControlType("Hyperlink");
        public static readonly ControlType Image = new ControlType("Image");
        public static readonly ControlType List = new ControlType("List");
        public static readonly ControlType ListItem = new ControlType("ListItem");
        public static readonly ControlType Menu = new ControlType("Menu");
        public static readonly ControlType MenuBar = new ControlType("MenuBar");
        public static readonly ControlType MenuItem = new ControlType("MenuItem");
        public static readonly ControlType Pane = new ControlType("Pane");
        public static readonly ControlType ProgressBar = new ControlType("ProgressBar");
        public static readonly ControlType RadioButton = new ControlType("RadioButton");
        public static readonly ControlType ScrollBar = new ControlType("ScrollBar");
        public static readonly ControlType Separator = new ControlType("Separator");
        public static readonly ControlType Slider = new ControlType("Slider");
        public static readonly ControlType Spinner = new ControlType("Spinner");
        public static readonly ControlType SplitButton = new ControlType("SplitButton");
        public static readonly ControlType StatusBar = new ControlType("StatusBar");
        public static readonly ControlType Tab = new ControlType("Tab");
        public static readonly ControlType TabItem = new ControlType("TabItem");
        public static readonly ControlType Table = new ControlType("Table");
        public static readonly ControlType Text = new ControlType("Text");
        public static readonly ControlType Thumb = new ControlType("Thumb");
        public static readonly ControlType TitleBar = new ControlType("TitleBar");
        public static readonly ControlType ToolBar = new ControlType("ToolBar");
        public static readonly ControlType ToolTip = new ControlType("ToolTip");
        public static readonly ControlType Tree = new ControlType("Tree");
        public static readonly ControlType TreeItem = new ControlType("TreeItem");
        public static readonly ControlType Window = new ControlType("Window");

        ControlType(string name)
        {
            ProgrammaticName = "ControlType." + name;
        }

        public string ProgrammaticName { get; }

        // An element's tag names its control type; an unknown tag is Custom.
        internal static ControlType ByName(string name)
        {
            FieldInfo field = typeof(ControlType).GetField(name, BindingFlags.Public | BindingFlags.Static);
            return field == null ? Custom : (ControlType)field.GetValue(null);
        }
    }

    public sealed class TogglePattern
    {
        public static readonly AutomationProperty ToggleStateProperty = new AutomationProperty("ToggleState");
    }

    public sealed class WindowPattern
    {
        public static readonly AutomationProperty WindowVisualStateProperty = new AutomationProperty("WindowVisualState");
    }

    public sealed class ValuePattern
    {
        public static readonly AutomationPattern Pattern = new AutomationPattern();

        internal ValuePattern(string value)
        {
            Current = new ValuePatternInformation(value);
        }

        public ValuePatternInformation Current { get; }

        public struct ValuePatternInformation
        {
            internal ValuePatternInformation(string value)
            {
                Value = value;
            }

            public string Value { get; }
        }
    }
}
