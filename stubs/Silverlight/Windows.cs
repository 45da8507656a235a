// Stand-in for Silverlight's System.Windows, System.Windows.Input and System.Windows.Threading:
// the members that the hook, the example host and the tests call, on a plain in-memory element tree
// with no rendering.
using System;
using System.Collections.Generic;
using System.Windows.Automation.Peers;
using System.Windows.Media;
using System.Windows.Threading;

namespace System.Windows
{
    public class DependencyProperty
    {
        internal readonly object DefaultValue;

        internal DependencyProperty(object defaultValue)
        {
            DefaultValue = defaultValue;
        }
    }

    public class DependencyObject
    {
        private readonly Dictionary<DependencyProperty, object> values = new Dictionary<DependencyProperty, object>();

        public object GetValue(DependencyProperty dp)
        {
            object value;
            return values.TryGetValue(dp, out value) ? value : dp.DefaultValue;
        }

        public void SetValue(DependencyProperty dp, object value)
        {
            values[dp] = value;
        }
    }

    public enum Visibility
    {
        Visible,
        Collapsed
    }

    public struct Point
    {
        public Point(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; set; }
        public double Y { get; set; }
    }

    public struct Size
    {
        public Size(double width, double height)
        {
            Width = width;
            Height = height;
        }

        public double Width { get; set; }
        public double Height { get; set; }
    }

    public class UIElement : DependencyObject
    {
        private static readonly UIElement[] noChildren = new UIElement[0];

        // The panel, content control or popup that places this element.
        internal UIElement LayoutParent;

        public UIElement()
        {
            IsHitTestVisible = true;
        }

        public Visibility Visibility { get; set; }
        public Boolean IsHitTestVisible { get; set; }

        public virtual Size RenderSize
        {
            get { return new Size(); }
        }

        internal virtual IList<UIElement> VisualChildren
        {
            get { return noChildren; }
        }

        internal virtual Point ChildOffset(UIElement child)
        {
            return new Point();
        }

        internal virtual AutomationPeer OnCreateAutomationPeer()
        {
            return null;
        }

        // The element's top-left corner in host coordinates.
        internal Point HostPosition()
        {
            if (LayoutParent == null)
                return new Point();
            Point origin = LayoutParent.HostPosition();
            Point offset = LayoutParent.ChildOffset(this);
            return new Point(origin.X + offset.X, origin.Y + offset.Y);
        }

        /// <summary>
        /// Silverlight accepts a null visual and then transforms to the plug-in's coordinates; this
        /// stub reads the position of the visual and so needs a non-null one.
        /// </summary>
        public GeneralTransform TransformToVisual(UIElement visual)
        {
            Point from = HostPosition();
            Point to = visual.HostPosition();
            return new GeneralTransform(from.X - to.X, from.Y - to.Y);
        }
    }

    public class FrameworkElement : UIElement
    {
        public static readonly DependencyProperty NameProperty = new DependencyProperty("");

        public FrameworkElement()
        {
            Width = Double.NaN;
            Height = Double.NaN;
        }

        public String Name
        {
            get { return (String)GetValue(NameProperty); }
            set { SetValue(NameProperty, value); }
        }

        public double Width { get; set; }
        public double Height { get; set; }

        // An unset Width or Height stretches to the parent's, as Silverlight's default alignment does.
        public override Size RenderSize
        {
            get
            {
                Size parent = LayoutParent == null ? new Size() : LayoutParent.RenderSize;
                return new Size(Double.IsNaN(Width) ? parent.Width : Width, Double.IsNaN(Height) ? parent.Height : Height);
            }
        }
    }

    public class Application
    {
        public Application()
        {
            Current = this;
        }

        public static Application Current { get; private set; }
        public UIElement RootVisual { get; set; }

        /// <summary>
        /// This is fixed at false in this stub; in Silverlight it is true when the application is
        /// installed and run out of the browser.
        /// </summary>
        public Boolean IsRunningOutOfBrowser
        {
            get { return false; }
        }
    }

    public class Deployment
    {
        private static readonly Deployment current = new Deployment();
        private readonly Dispatcher dispatcher = new Dispatcher();

        public static Deployment Current
        {
            get { return current; }
        }

        public Dispatcher Dispatcher
        {
            get { return dispatcher; }
        }
    }

    public static class MessageBox
    {
        // No dialog can be shown here: the text goes to standard error.
        public static void Show(String messageText)
        {
            Console.Error.WriteLine(messageText);
        }
    }
}

namespace System.Windows.Threading
{
    // The stand-in has no UI thread: every caller has access, and an action runs at once.
    public class Dispatcher
    {
        public Boolean CheckAccess()
        {
            return true;
        }

        public void BeginInvoke(Action action)
        {
            action();
        }
    }
}

namespace System.Windows.Input
{
    public static class FocusManager
    {
        internal static object FocusedElement;

        public static object GetFocusedElement()
        {
            return FocusedElement;
        }
    }
}
