/*
 * Adds an attached SelectedItems property that keeps the selection of a ListBox or MultiSelector,
 * such as a DataGrid, in step with a bound IList in both directions. Setting the property wires up
 * three paths: OnCollectionChanged carries list edits to the selector, OnSelectorSelectionChanged
 * carries selection changes to the list, and the Unloaded and Loaded handlers detach and reattach
 * both. A weak table maps each observable list back to its selector, because a collection event
 * carries no reference to the control. Each direction unhooks the opposite handler while it
 * writes, so a change is not echoed back.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace FenbeVel.WPF.CustomControls
{
    /// <summary>
    /// This class only hosts the static attached properties and handlers; no instance state is
    /// used.
    /// </summary>
    public class CustomDataGrid : DependencyObject
    {
        /// <summary>
        /// ConditionalWeakTable holds its keys weakly, so an entry here does not keep a list alive.
        /// Its Add throws for a key already present, which is why every Add below follows a Remove.
        /// </summary>
        private static readonly ConditionalWeakTable<INotifyCollectionChanged, Selector> _collectionToSelector = new ConditionalWeakTable<INotifyCollectionChanged, Selector>();

        /// <summary>
        /// This per-selector flag records whether OnSelectorSelectionChanged is attached, so Loaded
        /// does not attach it twice.
        /// </summary>
        public static readonly DependencyProperty IsSubscribedToSelectionChangedProperty =
            DependencyProperty.RegisterAttached("IsSubscribedToSelectionChanged", typeof(bool), typeof(CustomDataGrid), new PropertyMetadata(false));

        public static readonly DependencyProperty SelectedItemsProperty =
            DependencyProperty.RegisterAttached("SelectedItems", typeof(IList), typeof(CustomDataGrid), new PropertyMetadata(null, OnSelectedItemsChanged));

        public static void SetIsSubscribedToSelectionChanged(DependencyObject element, bool value)
        {
            element.SetValue(IsSubscribedToSelectionChangedProperty, value);
        }

        public static bool GetIsSubscribedToSelectionChanged(DependencyObject element)
        {
            return (bool)element.GetValue(IsSubscribedToSelectionChangedProperty);
        }

        public static void SetSelectedItems(DependencyObject element, IList value)
        {
            element.SetValue(SelectedItemsProperty, value);
        }

        public static IList GetSelectedItems(DependencyObject element)
        {
            return (IList)element.GetValue(SelectedItemsProperty);
        }

        /// <summary>
        /// This runs on every assignment of the attached property. It detaches from the old list,
        /// then attaches to the new one and seeds the selection.
        /// </summary>
        private static void OnSelectedItemsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // ListBox and MultiSelector both derive from Selector, so the cast below holds for
            // anything that passes this check.
            if (!(d is ListBox) && !(d is MultiSelector))
            {
                throw new ArgumentException("CustomDataGrid.SelectedItems chỉ hỗ trợ ListBox hoặc DataGrid (MultiSelector).");
            }

            var selector = (Selector)d;
            if (e.OldValue is IList oldCollection)
            {
                if (oldCollection is INotifyCollectionChanged observable)
                {
                    observable.CollectionChanged -= OnCollectionChanged;
                    _collectionToSelector.Remove(observable);
                }

                // Clearing the property also stops selector-to-list syncing; replacing it with
                // another list keeps the handler, which is re-added below.
                if (e.NewValue == null)
                {
                    // Unsubscribe when removing the SelectedItems binding
                    selector.SelectionChanged -= OnSelectorSelectionChanged;
                    SetIsSubscribedToSelectionChanged(selector, false);
                }
            }

            var newCollection = (IList)e.NewValue;
            if (newCollection != null)
            {
                if (newCollection is INotifyCollectionChanged observable)
                {
                    observable.CollectionChanged += OnCollectionChanged;
                    // Because of the remove-then-add, a list maps to at most one selector: binding
                    // it to a second control moves the mapping to that control.
                    _collectionToSelector.Remove(observable);
                    _collectionToSelector.Add(observable, selector);
                }

                // The handler is detached before the push so that selecting items from the list
                // does not feed the same items back into it.
                selector.SelectionChanged -= OnSelectorSelectionChanged;
                SetIsSubscribedToSelectionChanged(selector, false);
                PushCollectionDataToSelectedItems(newCollection, selector);

                if (!GetIsSubscribedToSelectionChanged(selector))
                {
                    selector.SelectionChanged += OnSelectorSelectionChanged;
                    SetIsSubscribedToSelectionChanged(selector, true);
                }

                // The remove-then-add keeps exactly one subscription even when the property is set
                // several times on the same control.
                selector.Unloaded -= OnSelectorUnloaded;
                selector.Unloaded += OnSelectorUnloaded;
                selector.Loaded -= OnSelectorLoaded;
                selector.Loaded += OnSelectorLoaded;
            }
        }

        /// <summary>
        /// This drops both sync directions while the control is out of the tree; the list's
        /// contents are left as they are.
        /// </summary>
        private static void OnSelectorUnloaded(object sender, RoutedEventArgs e)
        {
            if (!(sender is Selector selector))
            {
                return;
            }

            selector.SelectionChanged -= OnSelectorSelectionChanged;
            SetIsSubscribedToSelectionChanged(selector, false);

            if (GetSelectedItems(selector) is INotifyCollectionChanged observable)
            {
                observable.CollectionChanged -= OnCollectionChanged;
                _collectionToSelector.Remove(observable);
            }
        }

        /// <summary>
        /// After a reload this restores both directions, using the same remove-then-add guards
        /// against duplicate subscriptions.
        /// </summary>
        private static void OnSelectorLoaded(object sender, RoutedEventArgs e)
        {
            if (!(sender is Selector selector))
            {
                return;
            }

            if (GetSelectedItems(selector) is INotifyCollectionChanged observable)
            {
                observable.CollectionChanged -= OnCollectionChanged;
                observable.CollectionChanged += OnCollectionChanged;
                _collectionToSelector.Remove(observable);
                _collectionToSelector.Add(observable, selector);
            }

            if (!GetIsSubscribedToSelectionChanged(selector))
            {
                selector.SelectionChanged += OnSelectorSelectionChanged;
                SetIsSubscribedToSelectionChanged(selector, true);
            }
        }

        /// <summary>
        /// Seeds one side from the other. A non-empty list replaces the selector's selection; an
        /// empty list is filled with the current selection. Example: a list holding A and B leaves
        /// exactly A and B selected, while an empty list with C selected receives C.
        /// </summary>
        private static void PushCollectionDataToSelectedItems(IList obs, DependencyObject selector)
        {
            if (selector is ListBox lb)
            {
                if (obs.Count > 0)
                {
                    lb.SelectedItems.Clear();
                    foreach (var item in obs)
                    {
                        lb.SelectedItems.Add(item);
                    }
                }
                else
                {
                    foreach (var item in lb.SelectedItems)
                    {
                        obs.Add(item);
                    }
                }
            }
            else if (selector is MultiSelector multiSelector)
            {
                if (obs.Count > 0)
                {
                    multiSelector.SelectedItems.Clear();
                    foreach (var item in obs)
                    {
                        multiSelector.SelectedItems.Add(item);
                    }
                }
                else
                {
                    foreach (var item in multiSelector.SelectedItems)
                    {
                        obs.Add(item);
                    }
                }
            }
            else
            {
                // OnSelectedItemsChanged already rejects other types before calling this.
                throw new ArgumentException("CustomDataGrid.SelectedItems chỉ hỗ trợ ListBox hoặc DataGrid (MultiSelector).");
            }
        }

        private static void OnSelectorSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Only selection changes of this selector itself, not ones bubbling from child controls.
            if (!ReferenceEquals(e.OriginalSource, sender)) return;

            var target = GetSelectedItems((DependencyObject)sender);
            if (target == null) return;

            // The list is unhooked while it is edited, so its own CollectionChanged does not push
            // the change back into the selector.
            if (target is INotifyCollectionChanged observable)
            {
                observable.CollectionChanged -= OnCollectionChanged;
            }

            // Removals and additions each swallow their own exceptions, so a failure while
            // removing still lets the additions run.
            try
            {
                foreach (var item in e.RemovedItems)
                {
                    target.Remove(item);
                }
            }
            catch { }

            try
            {
                foreach (var item in e.AddedItems)
                {
                    target.Add(item);
                }
            }
            catch { }

            // The handler is reattached only for observable lists, matching the detach above.
            if (target is INotifyCollectionChanged observable2)
            {
                observable2.CollectionChanged += OnCollectionChanged;
            }
        }

        private static void OnCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            if (!(sender is INotifyCollectionChanged observable))
            {
                return;
            }

            // Lists that are no longer mapped, for example after Unloaded, are ignored.
            if (!_collectionToSelector.TryGetValue(observable, out var selector))
            {
                return;
            }

            // Sync only the delta (Add/Remove) from the collection to the selector.
            IList? targetList = GetSelectorSelectedItems(selector);
            if (targetList == null)
            {
                return;
            }

            // SelectionChanged is unhooked while the selector is edited, so the change is not
            // copied back into the list.
            selector.SelectionChanged -= OnSelectorSelectionChanged;
            ApplyCollectionChange(targetList, e);
            selector.SelectionChanged += OnSelectorSelectionChanged;
        }

        private static IList? GetSelectorSelectedItems(Selector selector)
        {
            // MultiSelector is tested first. A DataGrid is a MultiSelector and a ListBox is not;
            // any other Selector gives null.
            if (selector is MultiSelector multiSelector)
            {
                return multiSelector.SelectedItems;
            }
            if (selector is ListBox listBox)
            {
                return listBox.SelectedItems;
            }

            return null;
        }

        private static void ApplyCollectionChange(IList target, NotifyCollectionChangedEventArgs e)
        {
            // Reset carries no item lists, so the whole selection is cleared.
            if (e.Action == NotifyCollectionChangedAction.Reset)
            {
                target.Clear();
                return;
            }

            // Old items are removed before new ones are added. This covers Replace, and also Move,
            // where the moved item is removed and then added back.
            if (e.OldItems != null)
            {
                foreach (var item in e.OldItems)
                {
                    target.Remove(item);
                }
            }

            if (e.NewItems != null)
            {
                foreach (var item in e.NewItems)
                {
                    target.Add(item);
                }
            }
        }
    }
}
