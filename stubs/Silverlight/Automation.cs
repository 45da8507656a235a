// Stand-in for Silverlight's UI automation (System.Windows.Automation, .Peers and .Provider): peers
// for the stand-in's controls and the patterns that they support.
using System;
using System.Collections.Generic;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Input;

namespace System.Windows.Automation
{
    /// <summary>
    /// Silverlight's ToggleState also has Indeterminate; this stub has only Off and On.
    /// </summary>
    public enum ToggleState
    {
        Off,
        On
    }
}

namespace System.Windows.Automation.Provider
{
    public interface IInvokeProvider
    {
        void Invoke();
    }

    public interface IValueProvider
    {
        Boolean IsReadOnly { get; }
        String Value { get; }
        void SetValue(String value);
    }

    public interface IToggleProvider
    {
        ToggleState ToggleState { get; }
        void Toggle();
    }

    /// <summary>
    /// Silverlight's ISelectionProvider declares CanSelectMultiple, IsSelectionRequired and
    /// GetSelection; this stub declares no members.
    /// </summary>
    public interface ISelectionProvider
    {
    }

    /// <summary>
    /// Silverlight's ISelectionItemProvider also has AddToSelection, RemoveFromSelection and
    /// SelectionContainer, which this stub lacks.
    /// </summary>
    public interface ISelectionItemProvider
    {
        Boolean IsSelected { get; }
        void Select();
    }
}

namespace System.Windows.Automation.Peers
{
    /// <summary>
    /// Silverlight's PatternInterface has many more patterns, such as ExpandCollapse and Scroll;
    /// this stub has only these five.
    /// </summary>
    public enum PatternInterface
    {
        Invoke,
        Selection,
        Value,
        SelectionItem,
        Toggle
    }

    public abstract class AutomationPeer
    {
        public abstract object GetPattern(PatternInterface patternInterface);
        public abstract List<AutomationPeer> GetChildren();
        public abstract String GetName();
        public abstract Boolean HasKeyboardFocus();
        public abstract Boolean IsEnabled();
        public abstract Boolean IsOffscreen();
    }

    // A peer offers a pattern by implementing its provider interface.
    public class FrameworkElementAutomationPeer : AutomationPeer
    {
        public FrameworkElementAutomationPeer(FrameworkElement owner)
        {
            Owner = owner;
        }

        public UIElement Owner { get; private set; }

        // Panels have no peer.
        public static AutomationPeer CreatePeerForElement(UIElement element)
        {
            return element.OnCreateAutomationPeer();
        }

        public override object GetPattern(PatternInterface patternInterface)
        {
            switch (patternInterface)
            {
                case PatternInterface.Invoke:
                    return this as IInvokeProvider;
                case PatternInterface.Selection:
                    return this as ISelectionProvider;
                case PatternInterface.Value:
                    return this as IValueProvider;
                case PatternInterface.SelectionItem:
                    return this as ISelectionItemProvider;
                case PatternInterface.Toggle:
                    return this as IToggleProvider;
            }
            return null;
        }

        public override List<AutomationPeer> GetChildren()
        {
            List<AutomationPeer> children = new List<AutomationPeer>();
            foreach (UIElement child in Owner.VisualChildren)
            {
                AutomationPeer peer = CreatePeerForElement(child);
                if (peer != null)
                    children.Add(peer);
            }
            return children;
        }

        // A string content names its control.
        public override String GetName()
        {
            ContentControl control = Owner as ContentControl;
            return control != null && control.Content is String ? (String)control.Content : "";
        }

        public override Boolean HasKeyboardFocus()
        {
            return FocusManager.GetFocusedElement() == Owner;
        }

        public override Boolean IsEnabled()
        {
            Control control = Owner as Control;
            return control == null || control.IsEnabled;
        }

        public override Boolean IsOffscreen()
        {
            return Owner.Visibility != Visibility.Visible;
        }
    }

    public class ButtonAutomationPeer : FrameworkElementAutomationPeer, IInvokeProvider
    {
        public ButtonAutomationPeer(Button owner) : base(owner)
        {
        }

        public void Invoke()
        {
            ((Button)Owner).OnClick();
        }
    }

    public class TextBoxAutomationPeer : FrameworkElementAutomationPeer, IValueProvider
    {
        public TextBoxAutomationPeer(TextBox owner) : base(owner)
        {
        }

        public Boolean IsReadOnly
        {
            get { return ((TextBox)Owner).IsReadOnly; }
        }

        public String Value
        {
            get { return ((TextBox)Owner).Text; }
        }

        public void SetValue(String value)
        {
            ((TextBox)Owner).Text = value;
        }
    }

    public class CheckBoxAutomationPeer : FrameworkElementAutomationPeer, IToggleProvider
    {
        public CheckBoxAutomationPeer(CheckBox owner) : base(owner)
        {
        }

        public ToggleState ToggleState
        {
            get { return ((CheckBox)Owner).IsChecked ? ToggleState.On : ToggleState.Off; }
        }

        public void Toggle()
        {
            CheckBox checkBox = (CheckBox)Owner;
            checkBox.IsChecked = !checkBox.IsChecked;
        }
    }

    // Its children are its items' peers.
    public class ListBoxAutomationPeer : FrameworkElementAutomationPeer, ISelectionProvider
    {
        public ListBoxAutomationPeer(ListBox owner) : base(owner)
        {
        }
    }

    public class ListBoxItemAutomationPeer : FrameworkElementAutomationPeer, ISelectionItemProvider
    {
        public ListBoxItemAutomationPeer(ListBoxItem owner) : base(owner)
        {
        }

        public Boolean IsSelected
        {
            get { return ((ListBoxItem)Owner).IsSelected; }
        }

        public void Select()
        {
            ((ListBoxItem)Owner).IsSelected = true;
        }
    }
}
