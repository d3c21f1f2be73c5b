/*
 * Lists the point-located elements in the current selection with project and survey coordinates in
 * millimetres. It can write the X and Y values into the four coordinate shared parameters, or
 * export the list as CSV. The list is filled once in the constructor and again on each
 * SelectionChanged event until Dispose unhooks the handler. ReadCoordinates produces the rows,
 * ExecuteApply writes from them inside one transaction, and ExecuteExport writes them to a file.
 * Apply resolves the parameters by the same group and names that CoordSharedParamCmd creates, and
 * parses each row's Id string back into an element id.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using FenbeVel.Lib;
using FenbeVel.WPF;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Input;

namespace FenbeVel
{
	public class CoordinateReportModel : RevitViewModelBase, IDisposable
	{
		private UIDocument _uidoc;
		private Document _doc;

		private ObservableCollection<CoordinateRow> _coordinateItems = new ObservableCollection<CoordinateRow>();
		public ObservableCollection<CoordinateRow> CoordinateItems
		{
			get => _coordinateItems;
			set { _coordinateItems = value; OnPropertyChanged(nameof(CoordinateItems)); }
		}

		/// <summary>
		/// Set by Dispose so a SelectionChanged event that still arrives afterwards triggers no
		/// refresh.
		/// </summary>
		private bool _isDisposed;
		private CoordinateRow _selectedRow;
		public CoordinateRow SelectedRow
		{
			get => _selectedRow;
			set { _selectedRow = value; OnPropertyChanged(nameof(SelectedRow)); }
		}

		public ICommand RefreshCommand { get; }
		public ICommand ApplyCommand { get; }
		public ICommand ExportCommand { get; }

		public CoordinateReportModel(UIDocument uidoc)
		{
			_uidoc = uidoc;
			_doc = uidoc.Document;

			RefreshCommand = new RelayCommand(ExecuteRefresh);
			// The second argument is a predicate that stays false while the list is empty, so
			// Apply and Export are unavailable until at least one row exists.
			ApplyCommand = new RelayCommand(ExecuteApply, () => CoordinateItems.Count > 0);
			ExportCommand = new RelayCommand(ExecuteExport, () => CoordinateItems.Count > 0);

			// Filled before subscribing, so the window opens already showing the current
			// selection.
			ExecuteRefresh();

			// hook selection changed
			_uidoc.Application.SelectionChanged += OnSelectionChanged;
		}

		private void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			if (_isDisposed) return;
			ExecuteRefresh();
		}

		/// <summary>
		/// Reads the selection and builds rows on the calling thread, then replaces the collection
		/// contents inside Dispatcher.Invoke, which runs synchronously on the WPF thread. ItemCount
		/// and SelectedCount are both set to the row count.
		/// </summary>
		private void ExecuteRefresh()
		{
			IsLoading = true;
			StatusText = "Scanning selection coordinates...";

			var selectedIds = _uidoc.Selection.GetElementIds();
			var rows = ReadCoordinates(_doc, selectedIds);

			Application.Current.Dispatcher.Invoke(() =>
			{
				CoordinateItems.Clear();
				foreach (var r in rows) CoordinateItems.Add(r);
				ItemCount = CoordinateItems.Count;
				SelectedCount = CoordinateItems.Count;
				IsLoading = false;
				StatusText = rows.Count > 0 ? $"Found {rows.Count} elements with point location." : "No elements with point location selected.";
			});
		}

		/// <summary>
		/// Project (internal minus project base point) and survey coordinates, in mm rounded to
		/// 0.01, of the point-located elements among the ids.
		/// </summary>
		internal static List<CoordinateRow> ReadCoordinates(Document doc, ICollection<ElementId> selectedIds)
		{
			// Returns an empty list for an empty selection. Ids that no longer resolve and
			// elements without a LocationPoint are skipped silently, so there can be fewer rows
			// than selected ids.
			var rows = new List<CoordinateRow>();

			// Get project (Internal) offset
			var projOrigin = new FilteredElementCollector(doc).OfClass(typeof(BasePoint)).Cast<BasePoint>()
				.ToList().FirstOrDefault(x => !x.IsShared)?.Position ?? XYZ.Zero;

			// Get Survey transform
			var surveyTransform = doc.ActiveProjectLocation.GetTotalTransform().Inverse;

			foreach (var id in selectedIds)
			{
				Element el = doc.GetElement(id);
				if (el == null) continue;

				Location loc = el.Location;
				if (loc is LocationPoint lp)
				{
					XYZ globalPt = lp.Point;
					// Internal (Project) coords: Global - ProjectOrigin
					XYZ pCoords = globalPt.Subtract(projOrigin);

					// Survey coords: Apply reverse transform to global
					XYZ surveyPt = surveyTransform.OfPoint(globalPt);

					rows.Add(new CoordinateRow
					{
						Id = el.Id.ToString(),
						Name = el.Name,
						Category = el.Category?.Name ?? "Unknown",
						PX = Math.Round(DCQUnitUtils.FeetToMm(pCoords.X), 2),
						PY = Math.Round(DCQUnitUtils.FeetToMm(pCoords.Y), 2),
						PZ = Math.Round(DCQUnitUtils.FeetToMm(pCoords.Z), 2),
						SX = Math.Round(DCQUnitUtils.FeetToMm(surveyPt.X), 2),
						SY = Math.Round(DCQUnitUtils.FeetToMm(surveyPt.Y), 2),
						SZ = Math.Round(DCQUnitUtils.FeetToMm(surveyPt.Z), 2),
						Element = el
					});
				}
			}
			return rows;
		}

		/// <summary>
		/// Resolves the four parameter GUIDs from the shared parameter file, then sets the values
		/// on each row's element within one transaction. PZ and SZ are never written.
		/// </summary>
		private void ExecuteApply()
		{
			RaiseRevit((app) =>
			{
				var doc = app.ActiveUIDocument.Document;
				var applicationApp = app.Application;

				IsLoading = true;
				StatusText = "Updating shared parameters...";

				Guid pxGuid = AQParameterUtils.SharedParamGUID(applicationApp, "00VNT10.General", "X_BasePoint(E/W)");
				Guid pyGuid = AQParameterUtils.SharedParamGUID(applicationApp, "00VNT10.General", "Y_BasePoint(N/S)");
				Guid sxGuid = AQParameterUtils.SharedParamGUID(applicationApp, "00VNT10.General", "X_SurveyPoint(E/W)");
				Guid syGuid = AQParameterUtils.SharedParamGUID(applicationApp, "00VNT10.General", "Y_SurveyPoint(N/S)");

				using (var t = new Transaction(doc, "FenbeVel: Set Coordinate Data"))
				{
					t.Start();
					int count = 0;
					foreach (var row in CoordinateItems)
					{
						try
						{
							Element el = doc.GetElement(new ElementId(long.Parse(row.Id)));
							if (el == null) continue;

							var p1 = el.get_Parameter(pxGuid);
							var p2 = el.get_Parameter(pyGuid);
							var p3 = el.get_Parameter(sxGuid);
							var p4 = el.get_Parameter(syGuid);

							// A parameter missing on the element yields null and is skipped. The
							// row still counts toward the total even if none of the four exist.
							p1?.Set(DCQUnitUtils.MmToFeet(row.PX));
							p2?.Set(DCQUnitUtils.MmToFeet(row.PY));
							p3?.Set(DCQUnitUtils.MmToFeet(row.SX));
							p4?.Set(DCQUnitUtils.MmToFeet(row.SY));
							count++;
						}
						catch { }
					}
					t.Commit();

					Application.Current.Dispatcher.Invoke(() =>
					{
						IsLoading = false;
						StatusText = $"Successfully updated {count} elements.";
						AQMessageBox.ShowSuccess($"Updated coordinate data for {count} elements.");
					});
				}
			});
		}

		private void ExecuteExport()
		{
			var dlg = new Microsoft.Win32.SaveFileDialog
			{
				Title = "Export Coordinate Report",
				Filter = "CSV files (*.csv)|*.csv",
				DefaultExt = ".csv",
				AddExtension = true,
				FileName = $"FenbeVel_Coordinates_{DateTime.Now:yyyyMMdd_HHmmss}.csv"
			};

			// A cancelled dialog returns false or null, and nothing is written.
			if (dlg.ShowDialog() != true) return;

			try
			{
				// Name and Category can hold user text, so only they get formula neutralization;
				// ids and numbers are escaped without it.
				var lines = new[] { "ID,Name,Category,PX (mm),PY (mm),PZ (mm),SX (mm),SY (mm),SZ (mm)" }
					.Concat(CoordinateItems.Select(row => string.Join(",", new[]
					{
						EscapeCsv(row.Id),
						EscapeCsv(row.Name, neutralizeFormula: true),
						EscapeCsv(row.Category, neutralizeFormula: true),
						EscapeCsv(row.PX),
						EscapeCsv(row.PY),
						EscapeCsv(row.PZ),
						EscapeCsv(row.SX),
						EscapeCsv(row.SY),
						EscapeCsv(row.SZ)
					})));

				// UTF8Encoding(true) writes a byte-order mark, so readers can recognise the file
				// as UTF-8 for non-ASCII names.
				File.WriteAllLines(dlg.FileName, lines, new UTF8Encoding(true));
				StatusText = $"Exported {CoordinateItems.Count} rows to {dlg.FileName}.";
				AQMessageBox.ShowSuccess($"Đã xuất {CoordinateItems.Count} dòng dữ liệu tọa độ.");
			}
			catch (Exception ex)
			{
				StatusText = "Export failed: " + ex.Message;
				AQMessageBox.ShowError(ex.Message, "Coordinate Report");
			}
		}

		/// <summary>
		/// Doubles go through IFormattable with the invariant culture, so the decimal separator is
		/// always '.' rather than a comma that would split the field. Null becomes an empty string.
		/// Text containing a comma, quote, CR or LF is quoted with inner quotes doubled, e.g. a"b,c
		/// becomes "a""b,c".
		/// </summary>
		private static string EscapeCsv(object value, bool neutralizeFormula = false)
		{
			var text = value is IFormattable formattable
				? formattable.ToString(null, CultureInfo.InvariantCulture)
				: value?.ToString() ?? string.Empty;
			// Neutralizing before quoting keeps the added apostrophe inside the quotes.
			if (neutralizeFormula) text = NeutralizeSpreadsheetFormula(text);
			if (text.IndexOf(',') < 0 && text.IndexOf('"') < 0 && text.IndexOf('\r') < 0 && text.IndexOf('\n') < 0)
				return text;
			return "\"" + text.Replace("\"", "\"\"") + "\"";
		}

		/// <summary>
		/// Skips leading whitespace and control characters; if the next character is =, +, - or @,
		/// an apostrophe is prefixed to the whole text. For example " =SUM(A1)" becomes "'
		/// =SUM(A1)". Null or empty input is returned as is.
		/// </summary>
		private static string NeutralizeSpreadsheetFormula(string text)
		{
			if (string.IsNullOrEmpty(text)) return text;
			int i = 0;
			while (i < text.Length && (char.IsWhiteSpace(text[i]) || char.IsControl(text[i]))) i++;
			if (i < text.Length && "=+-@".IndexOf(text[i]) >= 0) return "'" + text;
			return text;
		}

		/// <summary>
		/// Can be called more than once; only the first call unsubscribes, and any exception from
		/// the unsubscribe is ignored.
		/// </summary>
		public void Dispose()
		{
			if (_isDisposed) return;
			_isDisposed = true;
			try { _uidoc.Application.SelectionChanged -= OnSelectionChanged; } catch { }
		}
	}

	/// <summary>
	/// One report row: the element id as text, name, category, project and survey coordinates in
	/// millimetres, and the element itself.
	/// </summary>
	public class CoordinateRow
	{
		public string Id { get; set; }
		public string Name { get; set; }
		public string Category { get; set; }
		public double PX { get; set; }
		public double PY { get; set; }
		public double PZ { get; set; }
		public double SX { get; set; }
		public double SY { get; set; }
		public double SZ { get; set; }
		public Element Element { get; set; }
	}

}
