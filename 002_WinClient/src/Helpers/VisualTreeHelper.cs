/*
 * Walks the WPF visual tree to collect descendants of a type, find an ancestor of a type, or find
 * a named descendant. The class has the same name as WPF's own VisualTreeHelper, which it would
 * shadow here. That is why every call to the framework helper is fully qualified.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Media;

namespace WinClient.Helpers {
    public static class VisualTreeHelper {
        /// <summary>
        /// Returns null for a null root. Otherwise it returns a collection filled depth-first, in
        /// tree order, which may be empty.
        /// </summary>
        public static Collection<T> GetVisualChildren<T>(
            this DependencyObject current)
            where T : DependencyObject {
            if (current is null) {
                return null;
            }

            var children = new Collection<T>();

            GetVisualChildren(current, children);

            return children;
        }

        private static void GetVisualChildren<T>
            (DependencyObject current, Collection<T> children) where T : DependencyObject {
            if (current == null)
                return;

            // The type must match exactly, so subclasses of T are skipped. The root itself is
            // included when it matches.
            if (current.GetType() == typeof(T))
                children.Add((T)current);

            for (var i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(current); i++) {
                GetVisualChildren(System.Windows.Media.VisualTreeHelper.GetChild(current, i), children);
            }
        }

        /// <summary>
        /// Recurses upward from the child's parent, so the child itself is never returned. It gives
        /// null once the root is passed without a match.
        /// </summary>
        public static T FindVisualParent<T>(DependencyObject child)
            where T : DependencyObject {
            var parent = System.Windows.Media.VisualTreeHelper.GetParent(child);

            if (parent is null) {
                return null;
            }

            var parentT = parent as T;

            return parentT ?? FindVisualParent<T>(parent);
        }


        /// <summary>
        /// Depth-first search that returns the first T whose Name equals childName. An empty or
        /// null name returns the first T found.
        /// </summary>
        public static T FindChild<T>(DependencyObject parent, string childName)
            where T : DependencyObject {
            if (parent == null) {
                return null;
            }

            T foundChild = null;

            var childrenCount = System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent);

            for (var i = 0; i < childrenCount; i++) {
                var child = System.Windows.Media.VisualTreeHelper.GetChild(parent, i);

                // Only elements that are not T are searched into. A T whose name does not match is
                // skipped together with its whole subtree.
                if (child is not T) {
                    foundChild = FindChild<T>(child, childName);

                    if (foundChild != null) {
                        break;
                    }
                } else if (!string.IsNullOrEmpty(childName)) {
                    // Name matching needs a FrameworkElement, so a T that is not one never matches
                    // a given name.
                    if (child is not FrameworkElement frameworkElement || frameworkElement.Name != childName) {
                        continue;
                    }

                    foundChild = (T)child;

                    break;
                } else {
                    foundChild = (T)child;

                    break;
                }
            }

            return foundChild;
        }
    }
}
