/*
 * Window code-behind that binds a CoordinateMoveModel as DataContext and, on the Apply button,
 * asks that model to perform the move.
 */
using FenbeVel.WPF;
using System.Windows;

namespace FenbeVel
{
	/// <summary>
	/// Interaction logic for CoordinateMoveWindow.xaml
	/// </summary>
	public partial class CoordinateMoveWindow : BaseAQWindow
	{

		public CoordinateMoveWindow(CoordinateMoveModel viewModel)
		{
			InitializeComponent();
			DataContext = viewModel;
		}

		private void Apply_Click(object sender, RoutedEventArgs e)
		{
			// The type check means the click does nothing if DataContext has been cleared or
			// replaced with another type.
			if (DataContext is CoordinateMoveModel model)
			{
				model.MoveCoordinate();
			}
		}

	}
}
