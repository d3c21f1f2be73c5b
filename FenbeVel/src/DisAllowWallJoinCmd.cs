/*
 * Switches wall joins on or off at both ends of each selected wall, all in one transaction.
 * Selected elements that are not walls are dropped before anything changes.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using FenbeVel.Lib;
using System.Linq;

namespace FenbeVel
{
    [Transaction(TransactionMode.Manual)]
    public class DisAllowWallJoinCmd : AQCommandBase
    {
        protected override Result ExecuteCommand(UIApplication uiapp)
        {
            UIDocument uidoc = uiapp.ActiveUIDocument;
            Document doc = uidoc.Document;

            // Only Wall elements pass the filter. An empty selection gives an empty list, and the
            // transaction then commits without changing anything.
            var wallList = uidoc.Selection.GetElementIds().ToList()
                                .Select(x => doc.GetElement(x))
                                .Where(x => x is Wall).Cast<Wall>().ToList();

            using (Transaction t = new Transaction(doc, "FenbeVel: Toggle Wall Join"))
            {
                t.Start();

                foreach (var wall in wallList)
                {
                    // Ends 0 and 1 are the wall's two ends. If either end still allows joins, both
                    // ends are disallowed, so a wall with only one joinable end becomes fully
                    // disallowed rather than having each end flipped.
                    if (WallUtils.IsWallJoinAllowedAtEnd(wall, 0) || WallUtils.IsWallJoinAllowedAtEnd(wall, 1))
                    {
                        // Nếu đang cho phép join -> thì không cho join nữa
                        WallUtils.DisallowWallJoinAtEnd(wall, 0);
                        WallUtils.DisallowWallJoinAtEnd(wall, 1);
                    }
                    else
                    {
                        // Nếu không cho phép join -> cho phép lại
                        WallUtils.AllowWallJoinAtEnd(wall, 0);
                        // Reached only when neither end allows joins, so both ends are allowed
                        // again.
                        WallUtils.AllowWallJoinAtEnd(wall, 1);
                    }
                }

                t.Commit();
            }

            return Result.Succeeded;
        }
    }
}
