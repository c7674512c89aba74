/*
 * Keeps a ListBox scrolled to its last item while the attached AutoScrollToEnd property is true.
 * Setting the property to true calls Attach, which stores one HandlerInfo per ListBox in a weak
 * table, subscribes to the current ItemsSource collection and watches ItemsSource for replacement.
 * Setting it to false calls Detach, which removes those subscriptions and the table entry. Add and
 * Reset notifications queue a ScrollIntoView of the final item on the dispatcher. Unloading
 * detaches, and the next Loaded attaches again if the property is still true.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Runtime.CompilerServices;
using System.Collections.Specialized;
using System.ComponentModel;

namespace GarteRo.Behaviors
{
    public static class ListBoxScrollBehavior
    {
        /// <summary>
        /// Defaults to false, so the change callback runs only when a value that differs from the
        /// current one is set.
        /// </summary>
        public static readonly DependencyProperty AutoScrollToEndProperty =
            DependencyProperty.RegisterAttached("AutoScrollToEnd", typeof(bool), typeof(ListBoxScrollBehavior), new PropertyMetadata(false, OnAutoScrollToEndChanged));

        public static bool GetAutoScrollToEnd(DependencyObject obj)
        {
            return (bool)obj.GetValue(AutoScrollToEndProperty);
        }

        public static void SetAutoScrollToEnd(DependencyObject obj, bool value)
        {
            obj.SetValue(AutoScrollToEndProperty, value);
        }

        /// <summary>
        /// The weak table keys the per-ListBox handler state without keeping the ListBox itself
        /// alive.
        /// </summary>
        private static readonly ConditionalWeakTable<ListBox, HandlerInfo> _associations = new();

        private class HandlerInfo
        {
            public NotifyCollectionChangedEventHandler? CollectionHandler;
            public EventHandler? ItemsSourceValueChangedHandler;
            public RoutedEventHandler? UnloadedHandler;
            public DependencyPropertyDescriptor? ItemsSourceDescriptor;
            /// <summary>
            /// This is the collection that CollectionHandler is subscribed to right now, or null
            /// when there is none.
            /// </summary>
            public INotifyCollectionChanged? CurrentCollection;
        }

        private static void OnAutoScrollToEndChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not ListBox listBox)
                return;

            // Non-bool values are treated as false and detach.
            if (e.NewValue is bool bVal && bVal)
            {
                Attach(listBox);
            }
            else
            {
                Detach(listBox);
            }
        }

        private static void Attach(ListBox listBox)
        {
            // An existing entry means the ListBox is already hooked, so returning here prevents a
            // second set of subscriptions.
            if (_associations.TryGetValue(listBox, out _))
                return;

            var info = new HandlerInfo();
            // The entry is added before HookItemsSource runs at the end of Attach, because
            // HookItemsSource does nothing when no entry exists.
            _associations.Add(listBox, info);

            info.CollectionHandler = (s, e) =>
            {
                // Remove, Move and Replace leave the view where it is.
                if (e.Action == NotifyCollectionChangedAction.Add || e.Action == NotifyCollectionChangedAction.Reset)
                {
                    // The scroll is queued on the dispatcher rather than run inside the change
                    // notification itself.
                    listBox.Dispatcher.BeginInvoke(() => {
                        if (listBox.Items.Count > 0)
                        {
                            // For example, with 5 items this scrolls to Items[4].
                            var lastItem = listBox.Items[listBox.Items.Count - 1];
                            listBox.ScrollIntoView(lastItem);
                        }
                    });
                }
            };

            // Re-hook collection changes when the ItemsSource property changes (so new collections are observed)
            info.ItemsSourceDescriptor = DependencyPropertyDescriptor.FromProperty(ItemsControl.ItemsSourceProperty, typeof(ListBox));
            if (info.ItemsSourceDescriptor != null)
            {
                EventHandler handler = (s, e) => HookItemsSource(listBox);
                info.ItemsSourceValueChangedHandler = handler;
                info.ItemsSourceDescriptor.AddValueChanged(listBox, handler);
            }

            // Detach automatically when the control is unloaded, and attach again when it is
            // loaded while the property is still true, since the value itself does not change
            info.UnloadedHandler = (s, e) =>
            {
                // Detach removes this handler, so the reload handler below is what restores
                // behaviour after the ListBox is loaded again.
                Detach(listBox);
                RoutedEventHandler? reload = null;
                reload = (s2, e2) =>
                {
                    // The one-shot handler unsubscribes itself, so repeated load and unload cycles
                    // do not stack reload handlers.
                    listBox.Loaded -= reload;
                    if (GetAutoScrollToEnd(listBox)) Attach(listBox);
                };
                listBox.Loaded += reload;
            };
            listBox.Unloaded += info.UnloadedHandler;

            // Initialize hook to current ItemsSource if it's already set
            HookItemsSource(listBox);
        }

        private static void HookItemsSource(ListBox listBox)
        {
            if (!_associations.TryGetValue(listBox, out var info))
                return;

            try
            {
                var coll = listBox.ItemsSource as INotifyCollectionChanged;
                // When the source is unchanged, or both values are null, returning here avoids
                // subscribing twice. A source that does not raise change notifications becomes
                // null, so the handler stays unhooked.
                if (coll == info.CurrentCollection)
                    return;

                // Unsubscribe from previous collection if any
                if (info.CurrentCollection != null && info.CollectionHandler != null)
                {
                    // The handler leaves the old collection before the new one is stored, so a
                    // replaced collection no longer triggers scrolling.
                    info.CurrentCollection.CollectionChanged -= info.CollectionHandler;
                }

                info.CurrentCollection = coll;
                if (info.CurrentCollection != null && info.CollectionHandler != null)
                    info.CurrentCollection.CollectionChanged += info.CollectionHandler;
            }
            catch { }
        }

        private static void Detach(ListBox listBox)
        {
            if (!_associations.TryGetValue(listBox, out var info))
                return;

            try
            {
                if (info.CurrentCollection != null && info.CollectionHandler != null)
                {
                    info.CurrentCollection.CollectionChanged -= info.CollectionHandler;
                    info.CurrentCollection = null;
                }
            }
            catch { }

            try
            {
                if (info.ItemsSourceDescriptor != null && info.ItemsSourceValueChangedHandler != null)
                {
                    info.ItemsSourceDescriptor.RemoveValueChanged(listBox, info.ItemsSourceValueChangedHandler);
                }
            }
            catch { }

            try
            {
                if (info.UnloadedHandler != null)
                    listBox.Unloaded -= info.UnloadedHandler;
            }
            catch { }

            // Removing the entry lets a later Attach build fresh handlers instead of returning
            // early.
            _associations.Remove(listBox);
        }
    }
}
