/*
 * Holds MaterialFaceWindow defaults (950 by 600 size, empty search texts). The window disposes its
 * view model if it implements IDisposable and clears DataContext once it closes.
 */
using FenbeVel.WPF;
using System;

namespace FenbeVel
{
	public class MaterialFaceSettings
	{
		public double WindowWidth { get; set; } = 950;
		public double WindowHeight { get; set; } = 600;
		public string SearchText { get; set; } = "";
		public string ParameterSearchText { get; set; } = "";
	}

	public partial class MaterialFaceWindow : BaseAQWindow
	{
		public MaterialFaceWindow(MaterialFaceModel viewModel)
		{
			InitializeComponent();
			DataContext = viewModel;
			Closed += MaterialFaceWindow_Closed;
		}

		private void MaterialFaceWindow_Closed(object sender, EventArgs e)
		{
			// The handler unsubscribes itself first, so it runs only once per window.
			Closed -= MaterialFaceWindow_Closed;
			(DataContext as IDisposable)?.Dispose();
			DataContext = null;
		}
	}
}
