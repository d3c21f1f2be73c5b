using FenbeVel.WPF;
using System;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows;

namespace FenbeVel
{
    public partial class SmartJoinWindow : BaseAQWindow
    {
        private Point _dragStartPoint;

        /// <summary>
        /// Initializes SmartJoinWindow, loads components, and initializes the UI.
        /// </summary>
        public SmartJoinWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Captures the mouse coordinates when the left button is pressed in the priority list.
        /// </summary>
        /// <param name="sender">The source control.</param>
        /// <param name="e">Mouse button event arguments.</param>
        private void PriorityListBox_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Position is taken relative to the window root (null), so the move handler must
            // measure with the same reference or the drag threshold comparison is meaningless.
            _dragStartPoint = e.GetPosition(null);
        }

        /// <summary>
        /// Initiates the drag-and-drop operation if the mouse moves past the threshold.
        /// </summary>
        /// <param name="sender">The source control (ListBox).</param>
        /// <param name="e">Mouse event arguments.</param>
        private void PriorityListBox_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed && sender is ListBox listBox)
            {
                Point mousePos = e.GetPosition(null);
                System.Windows.Vector diff = mousePos - _dragStartPoint;

                // Drag starts only once the pointer passes the system drag distance on either
                // axis, so ordinary clicks still select items.
                if (Math.Abs(diff.X) > SystemParameters.MinimumHorizontalDragDistance ||
                    Math.Abs(diff.Y) > SystemParameters.MinimumVerticalDragDistance)
                {
                    if (e.OriginalSource is System.Windows.DependencyObject sourceObject)
                    {
                        var listBoxItem = FindAncestor<ListBoxItem>(sourceObject);
                        // Presses that land on a toggle button inside the item are excluded so the
                        // toggle keeps working instead of starting a drag.
                        if (listBoxItem != null && !(e.OriginalSource is System.Windows.Controls.Primitives.ToggleButton))
                        {
                            if (listBoxItem.DataContext is CategoryPriorityItem dragItem)
                            {
                                // The bound data item, not the visual container, is the drag
                                // payload; the drop handler reads it back by its type.
                                System.Windows.DragDrop.DoDragDrop(listBoxItem, dragItem, System.Windows.DragDropEffects.Move);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Picks up the dragged item data and triggers moving it in the ViewModel collection.
        /// </summary>
        /// <param name="sender">The ListBox target (or surrounding container).</param>
        /// <param name="e">Drag event arguments.</param>
        private void PriorityListBox_Drop(object sender, System.Windows.DragEventArgs e)
        {
            if (sender is ListBox targetListBox && e.Data.GetDataPresent(typeof(CategoryPriorityItem)))
            {
                CategoryPriorityItem dropped = (CategoryPriorityItem)e.Data.GetData(typeof(CategoryPriorityItem));
                
                // FIND THE DROP TARGET
                if (e.OriginalSource is System.Windows.DependencyObject sourceObject)
                {
                    var listBoxItem = FindAncestor<ListBoxItem>(sourceObject);
                    if (listBoxItem != null)
                    {
                        CategoryPriorityItem targetItem = listBoxItem.DataContext as CategoryPriorityItem;
                        
                        // Dropping onto itself, onto empty list space, or with a missing payload
                        // is ignored.
                        if (DataContext is SmartJoinViewModel vm && dropped != targetItem && targetItem != null && dropped != null)
                        {
                            int oldIndex = vm.PriorityItems.IndexOf(dropped);
                            int newIndex = vm.PriorityItems.IndexOf(targetItem);
                            
                            if (oldIndex != -1 && newIndex != -1)
                            {
                                // Move keeps the same item instance in the observable collection,
                                // so bindings stay attached; the dropped item takes the target's
                                // index and the items between shift by one.
                                vm.PriorityItems.Move(oldIndex, newIndex);
                                
                                // Visually select the moved item after movement
                                targetListBox.SelectedItem = dropped;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Walks up the visual tree from the element to the nearest ancestor of type T (the element
        /// itself included); null when there is none.
        /// </summary>
        private static T FindAncestor<T>(System.Windows.DependencyObject current) where T : System.Windows.DependencyObject
        {
            while (current != null && current is not T)
                current = current is System.Windows.Media.Visual || current is System.Windows.Media.Media3D.Visual3D
                    ? System.Windows.Media.VisualTreeHelper.GetParent(current)
                    : System.Windows.LogicalTreeHelper.GetParent(current);
            return current as T;
        }

        /// <summary>
        /// Disables drop if the data being dragged is not CategoryPriorityItem.
        /// </summary>
        /// <param name="sender">The target container.</param>
        /// <param name="e">Drag event arguments.</param>
        private void PriorityListBox_DragEnter(object sender, System.Windows.DragEventArgs e)
        {
            // Drags from other sources, or whose source is this same list, show the no-drop cursor
            // on entry.
            if (!e.Data.GetDataPresent(typeof(CategoryPriorityItem)) || sender == e.Source)
            {
                e.Effects = System.Windows.DragDropEffects.None;
            }
        }
    }
}
