/*
 * Code-behind for the paint window. Closing it disposes a disposable data context, and three list
 * box handlers let the user drag one palette entry onto another to reorder the Palette of a
 * PaintALLViewModel context.
 */
using FenbeVel.WPF;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;

namespace FenbeVel
{
    public partial class PaintALLWindow : BaseAQWindow
    {
        /// <summary>
        /// Entry under the pointer at the last left-button press; null when the press missed every
        /// entry, which keeps a drag from starting.
        /// </summary>
        private PaintMaterialEntry _draggedItem;

        public PaintALLWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Disposing the view model saves its settings and detaches its Revit selection handler
        /// once the window is gone.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            if (DataContext is IDisposable disposable)
            {
                disposable.Dispose();
            }
        }

        /// <summary>
        /// ContainerFromElement walks up from the clicked visual to its ListBoxItem, whose
        /// DataContext is the palette entry.
        /// </summary>
        private void ListBox_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is not ListBox listBox)
            {
                return;
            }

            var container = e.OriginalSource is DependencyObject source
                ? ItemsControl.ContainerFromElement(listBox, source) as ListBoxItem
                : null;
            _draggedItem = container?.DataContext as PaintMaterialEntry;
        }

        private void ListBox_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton != MouseButtonState.Pressed || _draggedItem == null)
            {
                return;
            }

            if (sender is ListBox listBox)
            {
                // DoDragDrop blocks until the drop completes or is cancelled.
                DragDrop.DoDragDrop(listBox, _draggedItem, DragDropEffects.Move);
            }
        }

        private void ListBox_Drop(object sender, DragEventArgs e)
        {
            if (sender is not ListBox listBox || _draggedItem == null)
            {
                return;
            }

            // The drop target is the list entry under the cursor when the drop occurs.
            var targetContainer = e.OriginalSource is DependencyObject source
                ? ItemsControl.ContainerFromElement(listBox, source) as ListBoxItem
                : null;
            var target = targetContainer?.DataContext as PaintMaterialEntry;
            if (target == null || ReferenceEquals(_draggedItem, target))
            {
                return;
            }

            var collection = (DataContext as PaintALLViewModel)?.Palette;
            if (collection == null)
            {
                return;
            }

            var dragIndex = collection.IndexOf(_draggedItem);
            var dropIndex = collection.IndexOf(target);
            if (dragIndex < 0 || dropIndex < 0)
            {
                return;
            }

            // Move takes the dragged entry out and reinserts it at the target's index, so dragging
            // the first of three onto the third gives order 2, 3, 1; the view model then
            // recomputes thresholds and the preview.
            collection.Move(dragIndex, dropIndex);
            _draggedItem = null;
        }
    }
}
