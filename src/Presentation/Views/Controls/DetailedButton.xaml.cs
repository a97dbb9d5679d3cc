/*
 * Code-behind of a user control that exposes a header, a command and a second "detailed" command
 * as properties a hosting view can bind. Each command has its own parameter. Each property except
 * Command is a dependency property registered on this control. The inner button reads these
 * properties through its DataContext, which the constructor points at the control itself.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;

namespace Draridex.AlsaliaDownloader.Presentation.Views.Controls
{
	public partial class DetailedButton : UserControl
	{
		/// <summary>
		/// All four registered properties default to null.
		/// </summary>
		public static readonly DependencyProperty HeaderProperty =
			DependencyProperty.Register("Header", typeof(string), typeof(DetailedButton), new UIPropertyMetadata(null));
		public static readonly DependencyProperty CommandParameterProperty =
		DependencyProperty.Register("CommandParameter", typeof(object), typeof(DetailedButton), new UIPropertyMetadata(null));
		public static readonly DependencyProperty DetailedCommandProperty =
			DependencyProperty.Register("DetailedCommand", typeof(ICommand), typeof(DetailedButton), new UIPropertyMetadata(null));
		public static readonly DependencyProperty DetailedCommandParameterProperty =
		DependencyProperty.Register("DetailedCommandParameter", typeof(object), typeof(DetailedButton), new UIPropertyMetadata(null));

		public DetailedButton ()
		{
			this.InitializeComponent ();
			// Only the inner button binds to this control, so its Header, Command and
			// CommandParameter bindings in the XAML resolve against this control's own properties,
			// while a hosting screen's bindings on this control keep the inherited DataContext.
			this.defaultButton.DataContext = this;
		}

		public string Header
		{
			get { return (string)GetValue(HeaderProperty); }
			set { SetValue(HeaderProperty, value); }
		}

		/// <summary>
		/// Command has no registration of its own; it stores its value on this control under
		/// Button.CommandProperty.
		/// </summary>
		public ICommand Command
		{
			get { return (ICommand)GetValue(Button.CommandProperty); }
			set { SetValue(Button.CommandProperty, value); }
		}
		
		public object CommandParameter
		{
			get { return GetValue(CommandParameterProperty); }
			set { SetValue(CommandParameterProperty, value); }
		}

		public ICommand DetailedCommand
		{
			get { return (ICommand)GetValue(DetailedCommandProperty); }
			set { SetValue(DetailedCommandProperty, value); }
		}
		
		public object DetailedCommandParameter
		{
			get { return GetValue(DetailedCommandParameterProperty); }
			set { SetValue(DetailedCommandParameterProperty, value); }
		}
	}
}
