/*
 * Window code-behind that binds a CoordinateReportModel as DataContext and closes itself when the
 * Close button is clicked.
 */
using FenbeVel.WPF;
using System.Windows;

namespace FenbeVel
{
	/// <summary>
	/// Interaction logic for CoordinateReportWindow.xaml
	/// </summary>
	public partial class CoordinateReportWindow : BaseAQWindow
	{

		public CoordinateReportWindow(CoordinateReportModel viewModel)
		{
			InitializeComponent();
			DataContext = viewModel;
		}

		private void Close_Click(object sender, RoutedEventArgs e)
		{
			Close();
		}

	}
}
