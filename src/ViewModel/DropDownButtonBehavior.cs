/*
 * Attached to a Button, this behavior opens the button's ContextMenu directly below it on click.
 * OnAttached registers the click handler. Each click that opens the menu also subscribes
 * ContextMenu_Closed and sets isContextMenuOpen. The Closed handler clears the flag and
 * unsubscribes itself, so the next click can open the menu again.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interactivity;

namespace WeldeNix.ViewModel
{
    public class DropDownButtonBehavior : Behavior<Button>
    {
        private bool isContextMenuOpen = false;

        protected override void OnAttached()
        {
            base.OnAttached();

            // The final true registers the handler for already-handled events too, so it still
            // runs when another handler marks the click handled.
            this.AssociatedObject.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(this.AssociatedObject_Click), true);
        }

        private void AssociatedObject_Click(object sender, RoutedEventArgs e)
        {
            Button button = sender as Button;
            // The flag stops a second click while the menu is up from adding a duplicate Closed
            // subscription.
            if (button != null && button.ContextMenu != null && !this.isContextMenuOpen)
            {
                button.ContextMenu.AddHandler(ContextMenu.ClosedEvent, new RoutedEventHandler(this.ContextMenu_Closed), true);

                button.ContextMenu.PlacementTarget = button;
                button.ContextMenu.Placement = PlacementMode.Bottom;
                button.ContextMenu.IsOpen = true;

                this.isContextMenuOpen = true;
            }
        }

        protected override void OnDetaching()
        {
            base.OnDetaching();

            this.AssociatedObject.RemoveHandler(ButtonBase.ClickEvent, new RoutedEventHandler(this.AssociatedObject_Click));
        }

        private void ContextMenu_Closed(object sender, RoutedEventArgs e)
        {
            this.isContextMenuOpen = false;

            ContextMenu contextMenu = sender as ContextMenu;
            if (contextMenu != null)
            {
                // A freshly built delegate removes the earlier one because delegates compare equal
                // by target and method.
                contextMenu.RemoveHandler(ContextMenu.ClosedEvent, new RoutedEventHandler(this.ContextMenu_Closed));
            }
        }
    }
}
