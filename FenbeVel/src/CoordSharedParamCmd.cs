/*
 * Creates four length-typed, hidden, instance shared parameters for coordinate values and binds
 * them to structural columns, structural foundations and generic models. They are created from the
 * application's current shared parameter file under one group. Each creation runs through
 * AQParameterUtils.CreateSharedParameter inside one transaction, which is wrapped in a transaction
 * group. The group and names here have to match the ones CoordinateReportModel.ExecuteApply uses
 * to look up the parameter GUIDs, or that writer finds no parameters to fill.
 */
using Autodesk.Revit.Attributes;
using FenbeVel.Lib;
using System.Collections.Generic;

namespace FenbeVel
{
	[Transaction(TransactionMode.Manual)]
	public class CoordSharedParamCmd : AQCommandBase
	{
		protected override Autodesk.Revit.UI.Result ExecuteCommand(Autodesk.Revit.UI.UIApplication uiapp)
		{
			var uiDoc = uiapp.ActiveUIDocument;
			var app = uiapp.Application;
			var doc = uiDoc.Document;

			// 1. Prepare paths and data
			string sharedParamFile = app.SharedParametersFilename;
			// CoordinateReportModel.ExecuteApply passes this same group name when it resolves the
			// GUIDs.
			string groupName = "00VNT10.General";
			List<string> paramsToCreate = new()
			{
				"X_BasePoint(E/W)",
				"Y_BasePoint(N/S)",
				"X_SurveyPoint(E/W)",
				"Y_SurveyPoint(N/S)"
			};

			// The same three-category list is handed to every parameter, so all four bind to the
			// same categories.
			List<Autodesk.Revit.DB.Category> targetCategories = new()
			{
				Autodesk.Revit.DB.Category.GetCategory(doc, Autodesk.Revit.DB.BuiltInCategory.OST_StructuralColumns),
				Autodesk.Revit.DB.Category.GetCategory(doc, Autodesk.Revit.DB.BuiltInCategory.OST_StructuralFoundation),
				Autodesk.Revit.DB.Category.GetCategory(doc, Autodesk.Revit.DB.BuiltInCategory.OST_GenericModel)
			};

			// 2. Start Transaction Group to manage the process
			using (var tg = new Autodesk.Revit.DB.TransactionGroup(doc))
			{
				tg.Start("FenbeVel: Add Shared Parameter");

				// 3. Inner Transaction for the actual changes
				using (var t = new Autodesk.Revit.DB.Transaction(doc))
				{
					t.Start("FenbeVel: Create Coordinate Parameters");

					foreach (var paramName in paramsToCreate)
					{
						// Each call creates one parameter as a Length spec under Identity Data, as
						// an instance parameter with visible set to false.
						AQParameterUtils.CreateSharedParameter(
							doc,
							app,
							sharedParamFile,
							groupName,
							paramName,
							Autodesk.Revit.DB.SpecTypeId.Length,
							Autodesk.Revit.DB.GroupTypeId.IdentityData,
							"AQ API Parameter",
							targetCategories,
							isInstanceParameter: true,
							visible: false);
					}

					// The inner transaction has to be committed before the group is assimilated
					// below; the group only merges transactions that were committed.
					t.Commit();
				}

				// Assimilate: merges the individual operations into one Undo entry
				tg.Assimilate();
			}

			return Autodesk.Revit.UI.Result.Succeeded;
		}
	}
}
