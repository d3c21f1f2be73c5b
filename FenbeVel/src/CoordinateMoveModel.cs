/*
 * Moves the first selected point-located element so that it lands on coordinates typed in
 * millimetres. Those coordinates are read either from the project base point or in the shared
 * survey system. The window binds CoordinateX/Y/Z and the two option flags, then calls
 * MoveCoordinate. That method queues its work through RaiseRevit, finds the base points, reads the
 * element's location point, and asks MoveVectors for one translation vector per system. It then
 * moves the element in a single transaction. The callback takes its document from the application
 * it is handed, not from the Doc and UiDoc fields set by the constructor.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using FenbeVel.Lib;
using FenbeVel.WPF;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace FenbeVel
{
	public class CoordinateMoveModel : RevitViewModelBase, IDisposable
	{
		public Document Doc;
		public UIDocument UiDoc;

		private double _coordinateX;
		private double _coordinateY;
		private double _coordinateZ;
		private bool _projectBasepoint;
		private bool _surveyPoint;

		public double CoordinateX
		{
			get => _coordinateX;
			set => SetProperty(ref _coordinateX, value);
		}

		public double CoordinateY
		{
			get => _coordinateY;
			set => SetProperty(ref _coordinateY, value);
		}

		public double CoordinateZ
		{
			get => _coordinateZ;
			set => SetProperty(ref _coordinateZ, value);
		}

		public bool ProjectBasepoint
		{
			get => _projectBasepoint;
			set => SetProperty(ref _projectBasepoint, value);
		}

		public bool SurveyPoint
		{
			get => _surveyPoint;
			set => SetProperty(ref _surveyPoint, value);
		}

		public CoordinateMoveModel(UIDocument ModelUiDocument)
		{
			Doc = ModelUiDocument.Document;
			UiDoc = ModelUiDocument;
		}

		/// <summary>
		/// Each exit shows a message and leaves the model unchanged: a missing base point, no
		/// selection, or a non-point location. Only one transaction runs, for the chosen system.
		/// </summary>
		public void MoveCoordinate()
		{
			RaiseRevit((app) =>
			{
				var uidoc = app.ActiveUIDocument;
				var doc = uidoc.Document;

				List<BasePoint> points = new FilteredElementCollector(doc)
					.OfClass(typeof(BasePoint))
					.Cast<BasePoint>()
					.ToList();

				// Find internal (Project) and external (Survey) points
				BasePoint projectPoint = points.FirstOrDefault(x => !x.IsShared);
				// The survey point is required by the check below, but the move vectors are
				// computed from the project point's position and the location transform.
				BasePoint surveyPoint = points.FirstOrDefault(x => x.IsShared);

				if (projectPoint == null || surveyPoint == null)
				{
					Application.Current.Dispatcher.Invoke(() =>
						AQMessageBox.ShowWarning("Không tìm thấy Project Base Point / Survey Point trong model."));
					return;
				}

				XYZ originPre = projectPoint.Position;
				XYZ originPreSurvey = surveyPoint.Position;

				// Only the first id is used later, so with several elements selected just one is
				// moved.
				List<ElementId> elementIds = uidoc.Selection.GetElementIds().ToList();

				if (!elementIds.Any())
				{
					AQMessageBox.ShowWarning("Please selection element before run");
					return;
				}

				ElementId elementId = elementIds.FirstOrDefault();
				Element element = doc.GetElement(elementId);

				// Elements located by a curve or with no location are rejected here, since the
				// move needs a single point to measure from.
				if (element.Location is not LocationPoint locationPoint)
				{
					AQMessageBox.ShowWarning("Selected element does not have a valid Location Point.");
					return;
				}

				XYZ endPoint = locationPoint.Point;

				// Both vectors are computed every time; the option flags below pick which one is
				// applied.
				var (projectBasePointCoordinate, surveyBasePointCoordinate) =
					MoveVectors(doc, originPre, endPoint, CoordinateX, CoordinateY, CoordinateZ);

				// ProjectBasepoint is tested first and returns, so if both flags are set only the
				// project base point move happens.
				if (ProjectBasepoint)
				{
					using (Transaction tr = new Transaction(doc))
					{
						tr.Start("FenbeVel: Move (PBP)");
						// The vector is target minus current point, so translating by it puts the
						// location point exactly on the target.
						ElementTransformUtils.MoveElement(doc, elementId, projectBasePointCoordinate);
						tr.Commit();
					}
					StatusText = "Done: Coordinate Moved (Project Base Point).";
					AQMessageBox.ShowSuccess("Coordinate Moved Done");
					return;
				}

				if (SurveyPoint)
				{
					using (Transaction tr = new Transaction(doc))
					{
						tr.Start("FenbeVel: Move (SP)");
						ElementTransformUtils.MoveElement(doc, elementId, surveyBasePointCoordinate);
						tr.Commit();
					}
					StatusText = "Done: Coordinate Moved (Survey Point).";
					AQMessageBox.ShowSuccess("Coordinate Moved Done");
					return;
				}

				// Reached only when neither option flag is set; nothing is moved.
				AQMessageBox.ShowWarning("Please select coordinate system option (Project/Survey).");
			});
		}

		/// <summary>
		/// The vectors that take a point at endPoint to the typed millimetre coordinates, read in
		/// the project base point system and in the survey (shared) system.
		/// </summary>
		internal static (XYZ ToProject, XYZ ToSurvey) MoveVectors(Document doc, XYZ originPre, XYZ endPoint, double x, double y, double z)
		{
			// The location's total transform maps shared coordinates to internal ones;
			// ReadCoordinates uses its inverse for the opposite direction.
			Transform trans = doc.ActiveProjectLocation.GetTotalTransform();
			Transform invTransOriginPos = Transform.CreateTranslation(originPre);

			// Converts from millimetres to internal units, so the xInMm, yInMm and zInMm values
			// are already in internal units.
			double xInMm = UnitUtils.ConvertToInternalUnits(x, UnitTypeId.Millimeters);
			double yInMm = UnitUtils.ConvertToInternalUnits(y, UnitTypeId.Millimeters);
			double zInMm = UnitUtils.ConvertToInternalUnits(z, UnitTypeId.Millimeters);

			XYZ userInputPoint = new XYZ(xInMm, yInMm, zInMm);

			// Translating by originPre adds the base point position, turning a coordinate measured
			// from the project base point into an internal one. Example: originPre (10,0,0) ft,
			// input 3048 mm gives (10,0,0) ft, invPoint (20,0,0); with endPoint (5,0,0) the vector
			// is (15,0,0).
			XYZ invPoint = invTransOriginPos.OfPoint(userInputPoint);
			XYZ totalPoint = trans.OfPoint(userInputPoint);

			XYZ projectBasePointCoordinate = new XYZ(
				invPoint.X - endPoint.X,
				invPoint.Y - endPoint.Y,
				invPoint.Z - endPoint.Z);

			XYZ surveyBasePointCoordinate = new XYZ(
				totalPoint.X - endPoint.X,
				totalPoint.Y - endPoint.Y,
				totalPoint.Z - endPoint.Z);

			return (projectBasePointCoordinate, surveyBasePointCoordinate);
		}

		/// <summary>
		/// Nothing is held that needs releasing, so the body is empty.
		/// </summary>
		public void Dispose()
		{
		}
	}
}
