// A stand-in for Windows UI Automation: the desktop it shows is the XML file named by the
// environment variable UIA_DESKTOP, read anew at every live call. Not a UI Automation client.
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace System.Windows.Automation
{
    internal static class Desktop
    {
        const int FirstHandle = 0x10010;
        const int HandleStep = 0x10;

        // Unset, or no such file: an empty desktop.
        internal static XElement Root()
        {
            string file = Environment.GetEnvironmentVariable("UIA_DESKTOP");
            if (string.IsNullOrEmpty(file) || !File.Exists(file)) return new XElement("Desktop");
            return XDocument.Load(file).Root;
        }

        // The node at that place in the file as it is now.
        internal static XElement Find(int[] path)
        {
            XElement node = Root();
            foreach (int index in path)
            {
                node = node.Elements().ElementAtOrDefault(index);
                if (node == null) throw new ElementNotAvailableException();
            }
            return node;
        }

        internal static int Handle(int window)
        {
            return FirstHandle + window * HandleStep;
        }

        internal static int WindowOf(IntPtr hwnd)
        {
            long offset = hwnd.ToInt64() - FirstHandle;
            return offset >= 0 && offset % HandleStep == 0 && offset / HandleStep < int.MaxValue ? (int)(offset / HandleStep) : -1;
        }

        // Property values as the node gives them; null where the element does not support one.
        internal static object Read(XElement node, int[] path, AutomationProperty property)
        {
            switch (property.Name)
            {
                case "ControlType": return path.Length == 0 ? ControlType.Pane : ControlType.ByName(node.Name.LocalName);
                case "Name":
                case "HelpText":
                case "AutomationId":
                case "ClassName": return (string)node.Attribute(property.Name) ?? "";
                case "BoundingRectangle":
                    var width = node.Attribute("Width");
                    var height = node.Attribute("Height");
                    if (width == null || height == null) return Rect.Empty;
                    return new Rect(0, 0, double.Parse(width.Value, CultureInfo.InvariantCulture), double.Parse(height.Value, CultureInfo.InvariantCulture));
                case "RuntimeId": return path.Length == 0 ? null : new[] {42}.Concat(path).ToArray();
                case "IsTogglePatternAvailable": return node.Attribute("Toggle") != null;
                case "ToggleState":
                    var toggle = node.Attribute("Toggle");
                    return toggle == null ? null : (object)(ToggleState)Enum.Parse(typeof(ToggleState), toggle.Value);
                case "ProcessId": return path.Length == 0 ? 0 : ProcessOf(node.AncestorsAndSelf().Reverse().ElementAt(1));
                case "NativeWindowHandle": return path.Length == 1 ? Handle(path[0]) : 0;
                case "IsOffscreen": return (bool?)node.Attribute("Offscreen") ?? false;
                case "WindowVisualState":
                    if (path.Length != 1) return null;
                    return (bool?)node.Attribute("Minimized") ?? false ? WindowVisualState.Minimized : WindowVisualState.Normal;
                default: throw new ArgumentException(property.Name);
            }
        }

        // The id of the running process of that name, 0 while none runs.
        static int ProcessOf(XElement window)
        {
            string name = (string)window.Attribute("Process");
            if (string.IsNullOrEmpty(name)) return 0;
            Process[] running = Process.GetProcessesByName(name);
            int id = running.Length > 0 ? running[0].Id : 0;
            foreach (Process process in running) process.Dispose();
            return id;
        }
    }
}
