/*
 * Code-behind for a control that shows a default button and holds a ContextMenu as DropDown.
 * Header and CommandParameter are dependency properties registered on this control, while DropDown
 * and Command reuse the properties of DropDownButton and ButtonBase, so XAML and bindings can set
 * all four on it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Controls.Primitives;

namespace Draridex.AlsaliaDownloader.Presentation.Views.Controls
{
    public partial class TwoButton
        : UserControl
    {
        /// <summary>
        /// Both properties start as null and have no change callbacks, so only bindings react to a
        /// new value.
        /// </summary>
        public static readonly DependencyProperty HeaderProperty = DependencyProperty.Register("Header", typeof(string), typeof(TwoButton), new UIPropertyMetadata(null));

        public static readonly DependencyProperty CommandParameterProperty = DependencyProperty.Register("CommandParameter", typeof(object), typeof(TwoButton), new UIPropertyMetadata(null));

        #region Constructors
        public TwoButton() : base()
        {
            this.InitializeComponent();
            // Only the inner button takes the control as its DataContext, so the bindings in its
            // XAML resolve against Header, Command and CommandParameter, while a binding a consumer
            // sets on this control without an explicit source resolves against the parent's data.
            this.defaultButton.DataContext = this;
        }
        #endregion

        #region Properties
        public System.Windows.Controls.ContextMenu DropDown
        {
            get
            {
                // XAML and bindings call SetValue directly rather than these wrappers, so any
                // logic added to a getter or setter here would be skipped.
                return (System.Windows.Controls.ContextMenu)GetValue(DropDownButton.DropDownProperty);
            }
            set
            {
                SetValue(DropDownButton.DropDownProperty, value);
            }
        }
        public String Header
        {
            get
            {
                return (String)GetValue(HeaderProperty);
            }
            set
            {
                SetValue(HeaderProperty, value);
            }
        }
        public ICommand Command
        {
            get
            {
                // This control is not a ButtonBase, so holding a command in
                // ButtonBase.CommandProperty does not execute it; only what binds to the value can
                // use it.
                return (ICommand)GetValue(ButtonBase.CommandProperty);
            }
            set
            {
                SetValue(ButtonBase.CommandProperty, value);
            }
        }
        public Object CommandParameter
        {
            get
            {
                return GetValue(CommandParameterProperty);
            }
            set
            {
                SetValue(CommandParameterProperty, value);
            }
        }
        #endregion
    }
}
