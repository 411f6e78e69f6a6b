// Stand-in for UI Automation (System.Windows.Automation, UIAutomationClient/UIAutomationTypes): not the
// real product; Mono has none. Only the members the Civil 3D automation uses to press a dialog's OK
// button. The stand-in host shows no native windows, so no window handle has an element: FromHandle
// refuses every handle, as UI Automation refuses a handle that names no window.
using System;

namespace System.Windows.Automation
{
    [Flags]
    public enum TreeScope { Element = 1, Children = 2, Descendants = 4, Subtree = 7 }

    /// <summary>Identifies a property of an element.</summary>
    public sealed class AutomationProperty
    {
        internal AutomationProperty(string name) { ProgrammaticName = name; }
        public string ProgrammaticName { get; }
    }

    /// <summary>Identifies a control pattern.</summary>
    public sealed class AutomationPattern
    {
        internal AutomationPattern(string name) { ProgrammaticName = name; }
        public string ProgrammaticName { get; }
    }

    public abstract class Condition { }

    /// <summary>True for an element whose property equals the value.</summary>
    public class PropertyCondition : Condition
    {
        public PropertyCondition(AutomationProperty property, object value) { Property = property; Value = value; }
        public AutomationProperty Property { get; }
        public object Value { get; }
    }

    /// <summary>A node of a window's element tree (the stand-in never has one).</summary>
    public sealed class AutomationElement
    {
        public static readonly AutomationProperty NameProperty = new AutomationProperty("AutomationElementIdentifiers.NameProperty");

        private AutomationElement() { }

        public static AutomationElement FromHandle(IntPtr hwnd) =>
            throw new ArgumentException("No window has the handle " + hwnd + ".", nameof(hwnd));

        /// <summary>The first element in scope that meets the condition; null if none.</summary>
        public AutomationElement FindFirst(TreeScope scope, Condition condition) => null;

        public bool TryGetCurrentPattern(AutomationPattern pattern, out object patternObject) { patternObject = null; return false; }
    }

    /// <summary>The pattern of an element that can be invoked (a button is pressed).</summary>
    public sealed class InvokePattern
    {
        public static readonly AutomationPattern Pattern = new AutomationPattern("InvokePatternIdentifiers.Pattern");
        private InvokePattern() { }
        public void Invoke() { }
    }
}
