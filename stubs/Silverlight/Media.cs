// Stand-in for Silverlight's System.Windows.Media: the visual tree walk and the hit test over the
// stand-in's element tree.
using System;
using System.Collections.Generic;
using System.Windows.Controls.Primitives;

namespace System.Windows.Media
{
    public class GeneralTransform
    {
        private readonly double offsetX;
        private readonly double offsetY;

        internal GeneralTransform(double offsetX, double offsetY)
        {
            this.offsetX = offsetX;
            this.offsetY = offsetY;
        }

        public Point Transform(Point point)
        {
            return new Point(point.X + offsetX, point.Y + offsetY);
        }
    }

    public static class VisualTreeHelper
    {
        // A popup's child starts a visual tree of its own.
        public static DependencyObject GetParent(DependencyObject reference)
        {
            UIElement parent = ((UIElement)reference).LayoutParent;
            return parent is Popup ? null : parent;
        }

        public static int GetChildrenCount(DependencyObject reference)
        {
            return ((UIElement)reference).VisualChildren.Count;
        }

        public static DependencyObject GetChild(DependencyObject reference, int childIndex)
        {
            return ((UIElement)reference).VisualChildren[childIndex];
        }

        public static IEnumerable<Popup> GetOpenPopups()
        {
            return new List<Popup>(Popup.OpenPopups);
        }

        public static IEnumerable<UIElement> FindElementsInHostCoordinates(Point intersectingPoint, UIElement subtree)
        {
            List<UIElement> hits = new List<UIElement>();
            CollectHits(subtree, intersectingPoint, hits);
            return hits;
        }

        // Children are drawn over their parent and later siblings over earlier ones, so the children,
        // last first, are visited before the element itself: the topmost hit comes first.
        private static void CollectHits(UIElement element, Point point, List<UIElement> hits)
        {
            Popup popup = element as Popup;
            if (popup != null && popup.IsOpen && popup.Child != null)
                CollectHits(popup.Child, point, hits);

            IList<UIElement> children = element.VisualChildren;
            for (int i = children.Count - 1; i >= 0; --i)
                CollectHits(children[i], point, hits);

            Point position = element.HostPosition();
            Size size = element.RenderSize;
            if (point.X >= position.X && point.X < position.X + size.Width &&
                point.Y >= position.Y && point.Y < position.Y + size.Height)
                hits.Add(element);
        }
    }
}
