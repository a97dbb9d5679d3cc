/*
 * Toggle button that opens its assigned context menu beneath itself when clicked. The constructor
 * binds IsChecked to that menu's IsOpen, so the button stays checked while the menu is open and
 * unchecks when it closes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;

namespace Draridex.AlsaliaDownloader.Presentation.Views.Controls
{
    public class DropDownButton : ToggleButton
    {
        public DropDownButton()
        {
            var binding = new Binding("DropDown.IsOpen") { Source = this };

            this.SetBinding(IsCheckedProperty, binding);
        }

        public static readonly DependencyProperty DropDownProperty
            = DependencyProperty.Register("DropDown", typeof(ContextMenu), typeof(DropDownButton)
                , new UIPropertyMetadata(null));

        public ContextMenu DropDown
        {
            get => (ContextMenu)GetValue(DropDownProperty);
            set => SetValue(DropDownProperty, value);
        }

        /// <summary>
        /// Not calling the base skips ToggleButton's own toggle, so the checked state follows only
        /// the bound IsOpen.
        /// </summary>
        protected override void OnClick()
        {
            if (DropDown != null)
            {
                DropDown.PlacementTarget = this;
                DropDown.Placement = PlacementMode.Bottom;
                DropDown.IsOpen = true;
            }
        }
    }
}
