// Stand-in for Silverlight's System.Windows.Controls and System.Windows.Controls.Primitives: the
// controls that a page of the example host or the tests is built from, placed by fixed positions.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows.Automation.Peers;
using System.Windows.Input;

namespace System.Windows.Controls
{
    // Elements that a panel or a list holds; adding one makes the owner its parent.
    public class UIElementCollection : Collection<UIElement>
    {
        private readonly UIElement owner;

        internal UIElementCollection(UIElement owner)
        {
            this.owner = owner;
        }

        /// <summary>
        /// Silverlight throws when an element that already has a parent is added; this stub just
        /// makes the new owner its parent.
        /// </summary>
        protected override void InsertItem(int index, UIElement item)
        {
            item.LayoutParent = owner;
            base.InsertItem(index, item);
        }
    }

    public class Canvas : FrameworkElement
    {
        /// <summary>
        /// Silverlight's LeftProperty and TopProperty are public and come with GetLeft and GetTop;
        /// here they are private and only the setters exist.
        /// </summary>
        private static readonly DependencyProperty LeftProperty = new DependencyProperty(0.0);
        private static readonly DependencyProperty TopProperty = new DependencyProperty(0.0);

        public Canvas()
        {
            Children = new UIElementCollection(this);
        }

        public UIElementCollection Children { get; private set; }

        public static void SetLeft(UIElement element, double length)
        {
            element.SetValue(LeftProperty, length);
        }

        public static void SetTop(UIElement element, double length)
        {
            element.SetValue(TopProperty, length);
        }

        internal override IList<UIElement> VisualChildren
        {
            get { return Children; }
        }

        internal override Point ChildOffset(UIElement child)
        {
            return new Point((double)child.GetValue(LeftProperty), (double)child.GetValue(TopProperty));
        }
    }

    public class TextBlock : FrameworkElement
    {
        public TextBlock()
        {
            Text = "";
        }

        public String Text { get; set; }

        internal override AutomationPeer OnCreateAutomationPeer()
        {
            return new FrameworkElementAutomationPeer(this);
        }
    }

    public class Control : FrameworkElement
    {
        public Control()
        {
            IsEnabled = true;
        }

        public Boolean IsEnabled { get; set; }

        /// <summary>
        /// Only IsEnabled is checked here; Silverlight's Focus also returns false for a control
        /// that is not visible or whose IsTabStop is false.
        /// </summary>
        public Boolean Focus()
        {
            if (!IsEnabled)
                return false;
            FocusManager.FocusedElement = this;
            return true;
        }

        internal override AutomationPeer OnCreateAutomationPeer()
        {
            return new FrameworkElementAutomationPeer(this);
        }
    }

    public class ContentControl : Control
    {
        private object content;

        // A UIElement content is the control's one visual child.
        public object Content
        {
            get { return content; }
            set
            {
                content = value;
                UIElement child = value as UIElement;
                if (child != null)
                    child.LayoutParent = this;
            }
        }

        internal override IList<UIElement> VisualChildren
        {
            get
            {
                UIElement child = content as UIElement;
                return child == null ? base.VisualChildren : new UIElement[] { child };
            }
        }
    }

    public class Button : ContentControl
    {
        public event EventHandler Click;

        internal void OnClick()
        {
            if (Click != null)
                Click(this, EventArgs.Empty);
        }

        internal override AutomationPeer OnCreateAutomationPeer()
        {
            return new ButtonAutomationPeer(this);
        }
    }

    public class CheckBox : ContentControl
    {
        /// <summary>
        /// Silverlight's IsChecked is a nullable Boolean that can be null for the indeterminate
        /// state; this stub has a plain Boolean.
        /// </summary>
        public Boolean IsChecked { get; set; }

        internal override AutomationPeer OnCreateAutomationPeer()
        {
            return new CheckBoxAutomationPeer(this);
        }
    }

    public class TextBox : Control
    {
        public TextBox()
        {
            Text = "";
        }

        public String Text { get; set; }
        public Boolean IsReadOnly { get; set; }

        internal override AutomationPeer OnCreateAutomationPeer()
        {
            return new TextBoxAutomationPeer(this);
        }
    }

    // Its items are stacked from the top, each as high as its Height.
    public class ListBox : Control
    {
        public ListBox()
        {
            Items = new UIElementCollection(this);
        }

        /// <summary>
        /// Silverlight's ListBox.Items is an ItemCollection that can hold any objects; this stub
        /// holds only UIElements.
        /// </summary>
        public UIElementCollection Items { get; private set; }

        internal override IList<UIElement> VisualChildren
        {
            get { return Items; }
        }

        internal override Point ChildOffset(UIElement child)
        {
            double top = 0;
            foreach (UIElement item in Items)
            {
                if (item == child)
                    break;
                top += item.RenderSize.Height;
            }
            return new Point(0, top);
        }

        internal override AutomationPeer OnCreateAutomationPeer()
        {
            return new ListBoxAutomationPeer(this);
        }
    }

    public class ListBoxItem : ContentControl
    {
        private Boolean isSelected;

        // One item of a list is selected at a time.
        public Boolean IsSelected
        {
            get { return isSelected; }
            set
            {
                ListBox list = LayoutParent as ListBox;
                if (value && list != null)
                {
                    foreach (UIElement item in list.Items)
                        ((ListBoxItem)item).isSelected = false;
                }
                isSelected = value;
            }
        }

        internal override AutomationPeer OnCreateAutomationPeer()
        {
            return new ListBoxItemAutomationPeer(this);
        }
    }
}

namespace System.Windows.Controls.Primitives
{
    public class Popup : FrameworkElement
    {
        internal static readonly List<Popup> OpenPopups = new List<Popup>();
        private UIElement child;
        private Boolean isOpen;

        // The child is placed by the popup but is not in its visual tree.
        public UIElement Child
        {
            get { return child; }
            set
            {
                child = value;
                if (value != null)
                    value.LayoutParent = this;
            }
        }

        public Boolean IsOpen
        {
            get { return isOpen; }
            set
            {
                isOpen = value;
                OpenPopups.Remove(this);
                if (value)
                    OpenPopups.Add(this);
            }
        }

        public double HorizontalOffset { get; set; }
        public double VerticalOffset { get; set; }

        // A popup takes no room of its own.
        public override Size RenderSize
        {
            get { return new Size(); }
        }

        internal override Point ChildOffset(UIElement element)
        {
            return new Point(HorizontalOffset, VerticalOffset);
        }
    }
}
