/*
 * Creates a straight branch pipe in a Revit model and joins it to an existing straight pipe,
 * either at an open end connector or at a picked point along the pipe body. Execute validates the
 * request, gets the planned endpoint in millimetres from AQPipeDirectionPlanner and checks the
 * branch size against AvailableDiameters. It then either returns a preview or runs one Transaction
 * that creates the pipe, connects it and reads the connections back. For angled branches,
 * CreateObliqueJunction tries each junction family from the source pipe type's routing preferences
 * and uses TrimToConnector to fit the three pipe ends to it. Every exception is caught and
 * returned as a Blocked result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.Structure;
namespace FenbeVel;
public static class PipeDirectionEngine
{
    /// <summary>
    /// Revit lengths are in feet, so the code multiplies by 304.8 to get the millimetre values used
    /// by the planner and the result, and divides by 304.8 to go back.
    /// </summary>
    public static PipeDirectionResult Execute(Document doc, PipeDirectionRequest request)
    {
        var result = new PipeDirectionResult();
        try
        {
            // The document must be an editable project whose PathName equals the path stored in
            // the request, so a request built for one file cannot run against another.
            if (doc is null || request is null || doc.IsFamilyDocument || doc.IsReadOnly || doc.PathName != request.DocumentPath) throw new ArgumentException("Document không đúng phạm vi đã chọn.");
            // Only a pipe whose location curve is a straight Line is accepted.
            if (doc.GetElement(new ElementId(request.PipeId)) is not Pipe pipe || pipe.Location is not LocationCurve curve || curve.Curve is not Line line) throw new ArgumentException("Chọn ống thẳng native.");
            var source = pipe.ConnectorManager.Lookup(request.ConnectorId);
            // In end mode the connector must be an End connector that is not yet connected, and
            // branch-point mode skips this check.
            if (!request.UseBranchPoint && (source is null || source.ConnectorType != ConnectorType.End || source.IsConnected)) throw new ArgumentException("Đầu ống không còn hở.");
            // Branch mode projects the picked point onto the pipe axis, so a pick slightly off the
            // centre line still gives a point on it.
            var start = request.UseBranchPoint ? line.Project(new XYZ(request.PickX, request.PickY, request.PickZ)).XYZPoint : source!.Origin;
            // The dot product of the vectors to the two endpoints is negative only when the point
            // lies strictly between them, and each endpoint must be at least two diameters away,
            // so a 100 mm pipe needs 200 mm clearance at both ends.
            if (request.UseBranchPoint && (start.DistanceTo(line.GetEndPoint(0)) < pipe.Diameter*2 || start.DistanceTo(line.GetEndPoint(1)) < pipe.Diameter*2 || (start-line.GetEndPoint(0)).DotProduct(start-line.GetEndPoint(1)) >= 0)) throw new ArgumentException("Điểm chia nhánh phải nằm trong thân ống và cách đầu ống ít nhất hai đường kính.");
            result.EndpointMm = AQPipeDirectionPlanner.Endpoint(new[] { start.X*304.8, start.Y*304.8, start.Z*304.8 }, new[] { request.DirectionX, request.DirectionY, request.DirectionZ }, request.LengthMm);
            var end = new XYZ(result.EndpointMm[0]/304.8, result.EndpointMm[1]/304.8, result.EndpointMm[2]/304.8);
            var created = (end - start).Normalize();
            // An end connector's BasisZ points out of the pipe, so a cosine near 1 continues
            // straight on and a cosine near -1 folds back into the source.
            var sourceAxis = request.UseBranchPoint ? line.Direction : source!.CoordinateSystem.BasisZ.Normalize();
            var angle = sourceAxis.DotProduct(created);
            // A cosine magnitude above 0.999, which is within about 2.6 degrees of the body in
            // either direction, is rejected for a body branch.
            if (request.UseBranchPoint && Math.Abs(angle) > .999) throw new ArgumentException("Không tạo nhánh trùng dọc thân ống.");
            if (!request.UseBranchPoint && angle < -.999) throw new ArgumentException("Không nối ngược vào ống nguồn.");
            result.DiameterMm = pipe.Diameter * 304.8;
            // A type id of 0 reuses the source pipe's type, and any other id must resolve to a
            // PipeType.
            var type = request.BranchPipeTypeId == 0 ? (PipeType)doc.GetElement(pipe.GetTypeId()) : doc.GetElement(new ElementId(request.BranchPipeTypeId)) as PipeType;
            if (type is null) throw new ArgumentException("Loại ống nhánh không còn hợp lệ.");
            // A diameter of 0 keeps the source diameter, and the final size must match a value
            // listed by AvailableDiameters for the chosen type within 0.01 mm.
            var branchDiameter = request.BranchDiameterMm == 0 ? pipe.Diameter : request.BranchDiameterMm/304.8;
            if (double.IsNaN(branchDiameter) || double.IsInfinity(branchDiameter) || branchDiameter <= 0 || !AvailableDiameters(doc, type.Id.Value).Any(d => Math.Abs(d-branchDiameter*304.8)<.01)) throw new ArgumentException("Selected branch diameter is not available. Chọn lại kích thước trong danh sách.");
            result.DiameterMm = branchDiameter*304.8;
            // A preview stops after validation and before the AObveTix check or any model change,
            // so it reports only the planned endpoint and diameter.
            if (request.PreviewOnly) { result.Success = true; result.Code = "Preview"; result.Message = "Hướng dự kiến; fitting được kiểm tra khi tạo."; return result; }
            if (!AObveTix.IsAllowed("PipeDirection")) { result.Code = "EntitlementDenied"; result.Message = "Chưa có quyền Pipe Direction trong manifest đã ký."; return result; }
            // The engine opens its own Transaction, so it refuses to run while the document is
            // already inside one.
            if (doc.IsModifiable) throw new InvalidOperationException("Engine tự quản lý Transaction.");
            var systemType = pipe.get_Parameter(BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM).AsElementId();
            using var tx = new Transaction(doc, "FenbeVel Pipe Direction");
            tx.Start();
            // The branch takes the source pipe's system type and reference level and runs from
            // start to end.
            var branch = Pipe.Create(doc, systemType, type.Id, pipe.ReferenceLevel.Id, start, end);
            branch.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM).Set(branchDiameter);
            // The document is regenerated so the new pipe's connectors exist at their final
            // positions before the one nearest start is chosen.
            doc.Regenerate();
            var branchStart = branch.ConnectorManager.Connectors.Cast<Connector>().OrderBy(c => c.Origin.DistanceTo(start)).First();
            FamilyInstance? fitting = null;
            Connector open;
            if (request.UseBranchPoint)
            {
                // BreakCurve splits the source at start and returns the new piece. After
                // regeneration, the connector on each piece that is nearest the split point is
                // found again by distance.
                var splitId = PlumbingUtils.BreakCurve(doc, pipe.Id, start);
                if (splitId == ElementId.InvalidElementId) throw new InvalidOperationException("Không tách được ống tại điểm tim.");
                doc.Regenerate();
                var other = (Pipe)doc.GetElement(splitId);
                source = pipe.ConnectorManager.Connectors.Cast<Connector>().OrderBy(c => c.Origin.DistanceTo(start)).First();
                var sourceTarget = other.ConnectorManager.Connectors.Cast<Connector>().OrderBy(c => c.Origin.DistanceTo(start)).First();
                // A branch whose cosine with the pipe is below 0.001, which is practically
                // perpendicular, gets a standard tee, and any other allowed angle goes through
                // CreateObliqueJunction.
                fitting = Math.Abs(angle) < .001
                    ? doc.Create.NewTeeFitting(source, sourceTarget, branchStart)
                    : CreateObliqueJunction(doc, pipe, other, branch, source, sourceTarget, branchStart, start, created);
                result.SplitPipeId = splitId.Value;
            }
            else if (angle > .999999) source.ConnectTo(branchStart); else fitting = doc.Create.NewElbowFitting(source, branchStart);
            doc.Regenerate();
            // Any failed check throws inside the using block, so the uncommitted transaction is
            // disposed and its changes are rolled back.
            if (!source.IsConnected || !branchStart.IsConnected) throw new InvalidOperationException("Mối nối chưa kín.");
            open = branch.ConnectorManager.Connectors.Cast<Connector>().OrderByDescending(c => c.Origin.DistanceTo(start)).First();
            // The far connector of the branch must be free and within 0.1 mm of the planned end.
            if (open.IsConnected || open.Origin.DistanceTo(end)*304.8 > .1) throw new InvalidOperationException("Điểm cuối không đúng kế hoạch.");
            result.Success = true; result.Code="Created"; result.Message="Đã nối đoạn ống; kiểm tra read-back kết nối.";
            // FittingId stays 0 when the pipes were joined without a fitting.
            result.PipeId = branch.Id.Value; result.FittingId = fitting?.Id.Value ?? 0; result.OpenConnectorId = open.Id;
            // The length is read back from the created curve rather than copied from the request.
            result.ActualLengthMm = ((LocationCurve)branch.Location).Curve.Length*304.8;
            if (tx.Commit() != TransactionStatus.Committed) throw new InvalidOperationException("Transaction không commit.");
        }
        catch (Exception ex) { result.Success = false; result.Code="Blocked"; result.Message=ex.Message; }
        return result;
    }

    /// <summary>
    /// Tries the Junctions rules in order and returns the first family that can be sized, oriented
    /// and connected. a and b are the source and split-piece connectors at the split point, c is
    /// the branch start, and direction is the unit branch direction. Each attempt runs in its own
    /// SubTransaction, which is rolled back on any exception before the next rule is tried.
    /// </summary>
    static FamilyInstance CreateObliqueJunction(Document doc, Pipe source, Pipe split, Pipe branch, Connector a, Connector b, Connector c, XYZ junction, XYZ direction)
    {
        var manager = (doc.GetElement(source.GetTypeId()) as MEPCurveType)!.RoutingPreferenceManager;
        const RoutingPreferenceRuleGroupType group = RoutingPreferenceRuleGroupType.Junctions;
        for (int index = 0; index < manager.GetNumberOfRules(group); index++)
        {
            if (doc.GetElement(manager.GetRule(group, index).MEPPartId) is not FamilySymbol symbol) continue;
            using var sub = new SubTransaction(doc);
            sub.Start();
            try
            {
                // A family symbol must be active before an instance of it can be placed.
                if (!symbol.IsActive) { symbol.Activate(); doc.Regenerate(); }
                var fitting = doc.Create.NewFamilyInstance(junction, symbol, StructuralType.NonStructural);
                doc.Regenerate();
                var connectors = fitting.MEPModel.ConnectorManager.Connectors.Cast<Connector>().Where(x => x.ConnectorType == ConnectorType.End).ToArray();
                // Only End connectors count, and the family must have exactly three of them.
                if (connectors.Length != 3) throw new InvalidOperationException("Family không phải chạc ba.");
                // Sets one connector of an opposed pair to the source radius. Connectors are read
                // again after regeneration because resizing can rebuild them.
                connectors.SelectMany(x => connectors.Select(y => new {x,y})).Where(du => du.x.Id != du.y.Id && du.x.CoordinateSystem.BasisZ.DotProduct(du.y.CoordinateSystem.BasisZ) < -.999).Select(dv => dv.x).First().Radius = source.Diameter/2; doc.Regenerate();
                connectors = fitting.MEPModel.ConnectorManager.Connectors.Cast<Connector>().Where(x => x.ConnectorType == ConnectorType.End).ToArray();
                // pair holds the two opposed run connectors and side is the remaining one, which
                // is sized to the branch radius.
                var pair = connectors.SelectMany(x => connectors.Select(y => new {x,y})).Where(du => du.x.Id != du.y.Id && du.x.CoordinateSystem.BasisZ.DotProduct(du.y.CoordinateSystem.BasisZ) < -.999).Select(dv => new[]{dv.x,dv.y}).First();
                var side = connectors.First(x => x.Id != pair[0].Id && x.Id != pair[1].Id); side.Radius = branch.Diameter/2; doc.Regenerate();
                // If the family did not take the requested radii within 1e-6 ft, it cannot make
                // this reducing junction and the next rule is tried.
                if (Math.Abs(pair[0].Radius-source.Diameter/2) > 1e-6 || Math.Abs(pair[1].Radius-source.Diameter/2) > 1e-6 || Math.Abs(side.Radius-branch.Diameter/2) > 1e-6) throw new InvalidOperationException("Family không hỗ trợ chạc giảm theo kích thước đã chọn.");
                // The fitting connector that meets a must face back into the source pipe, so its
                // axis should be -a.BasisZ, and targetAngle is the required cosine between that
                // run end and the branch.
                var targetA = -a.CoordinateSystem.BasisZ.Normalize();
                var targetAngle = targetA.DotProduct(direction);
                // In a Y family the two run ends make supplementary angles with the side, so the
                // ends are swapped when needed to put the matching one in pair[0].
                if (Math.Abs(pair[0].CoordinateSystem.BasisZ.DotProduct(side.CoordinateSystem.BasisZ)-targetAngle) > .001) (pair[0], pair[1]) = (pair[1], pair[0]);
                var uAxis = pair[0].CoordinateSystem.BasisZ.Normalize(); var mAxis = side.CoordinateSystem.BasisZ.Normalize();
                if (Math.Abs(uAxis.DotProduct(mAxis)-targetAngle) > .001) throw new InvalidOperationException("Family không có góc nhánh phù hợp.");
                // Builds a right-handed orthonormal frame from the run and side axes of the
                // fitting and a matching frame from the target directions, and map rotates the
                // first frame onto the second.
                var vAxis = (mAxis - uAxis*mAxis.DotProduct(uAxis)).Normalize(); var nAxis = uAxis.CrossProduct(vAxis);
                var targetV = (direction - targetA*targetAngle).Normalize(); var targetN = targetA.CrossProduct(targetV);
                Func<XYZ,XYZ> map = p => targetA*p.DotProduct(uAxis)+targetV*p.DotProduct(vAxis)+targetN*p.DotProduct(nAxis);
                var transform0 = Transform.Identity; transform0.BasisX=map(XYZ.BasisX); transform0.BasisY=map(XYZ.BasisY); transform0.BasisZ=map(XYZ.BasisZ);
                // The rotation angle comes from the trace, which equals 1+2cosθ. For example, a
                // quarter turn about Z has trace 1, which gives cosθ = 0.
                var theta = Math.Acos(Math.Max(-1, Math.Min(1, (transform0.BasisX.X+transform0.BasisY.Y+transform0.BasisZ.Z-1)/2)));
                if (theta > 1e-8)
                {
                    XYZ axis;
                    // Near 180 degrees the antisymmetric part vanishes, so the axis is recovered
                    // from the diagonal of R = 2aaᵀ−I, dividing by the largest component for
                    // stability.
                    if (Math.Abs(Math.PI - theta) < 1e-5)
                    {
                        var xx = Math.Max(0, (transform0.BasisX.X+1)/2); var yy = Math.Max(0, (transform0.BasisY.Y+1)/2); var zz = Math.Max(0, (transform0.BasisZ.Z+1)/2);
                        if (xx >= yy && xx >= zz) { var x=Math.Sqrt(xx); axis = new XYZ(x, transform0.BasisY.X/(2*x), transform0.BasisZ.X/(2*x)); }
                        else if (yy >= zz) { var y=Math.Sqrt(yy); axis = new XYZ(transform0.BasisY.X/(2*y), y, transform0.BasisZ.Y/(2*y)); }
                        else { var z=Math.Sqrt(zz); axis = new XYZ(transform0.BasisZ.X/(2*z), transform0.BasisZ.Y/(2*z), z); }
                    }
                    else axis = new XYZ(transform0.BasisY.Z-transform0.BasisZ.Y, transform0.BasisZ.X-transform0.BasisX.Z, transform0.BasisX.Y-transform0.BasisY.X).Normalize();
                    ElementTransformUtils.RotateElement(doc, fitting.Id, Line.CreateUnbound(junction, axis.Normalize()), theta);
                    doc.Regenerate();
                }
                connectors = fitting.MEPModel.ConnectorManager.Connectors.Cast<Connector>().ToArray();
                var ra = connectors.First(x=>x.Id==pair[0].Id);
                var rb = connectors.First(x=>x.Id==pair[1].Id);
                var rc = connectors.First(x=>x.Id==side.Id);
                // along solves for the point on the run axis nearest the side axis, which is where
                // the two axes meet. The body-branch angle checks keep the cosine magnitude
                // between 0.001 and 0.999, so 1−cos² is at least about 0.002.
                var offset = rc.Origin - ra.Origin;
                var runAxis = ra.CoordinateSystem.BasisZ.Normalize();
                var sideAxis = rc.CoordinateSystem.BasisZ.Normalize();
                var cosine = runAxis.DotProduct(sideAxis);
                var along = (offset.DotProduct(runAxis) - cosine*offset.DotProduct(sideAxis)) / (1 - cosine*cosine);
                // The fitting is moved so that this axis crossing lands on the junction point on
                // the source centre line.
                var move = junction - (ra.Origin + runAxis*along);
                ElementTransformUtils.MoveElement(doc, fitting.Id, move); doc.Regenerate();
                connectors = fitting.MEPModel.ConnectorManager.Connectors.Cast<Connector>().ToArray();
                ra=connectors.First(x=>x.Id==pair[0].Id);
                rb=connectors.First(x=>x.Id==pair[1].Id);
                rc=connectors.First(x=>x.Id==side.Id);
                // Each pipe end at the junction is cut back to the fitting connector it will meet,
                // and the pipe connectors are then looked up again by id because the geometry
                // changed.
                TrimToConnector(source, a.Id, ra.Origin); TrimToConnector(split, b.Id, rb.Origin); TrimToConnector(branch, c.Id, rc.Origin); doc.Regenerate();
                a = source.ConnectorManager.Lookup(a.Id); b = split.ConnectorManager.Lookup(b.Id); c = branch.ConnectorManager.Lookup(c.Id);
                a.ConnectTo(ra); b.ConnectTo(rb); c.ConnectTo(rc); doc.Regenerate();
                if (!a.IsConnectedTo(ra) || !b.IsConnectedTo(rb) || !c.IsConnectedTo(rc)) throw new InvalidOperationException("Chạc Y chưa nối đủ ba đầu.");
                sub.Commit(); return fitting;
            }
            catch { sub.RollBack(); }
        }
        throw new InvalidOperationException("Không có chạc Y trong routing preferences phù hợp góc và đường kính đã chọn.");
    }

    /// <summary>
    /// Returns the sorted, distinct nominal diameters in millimetres that the pipe type's segment
    /// rules allow, or an empty array when the id is not a PipeType. A size counts only if it lies
    /// within every PrimarySizeCriterion of its rule, with a tolerance of 1e-9 ft.
    /// </summary>
    public static double[] AvailableDiameters(Document doc, long pipeTypeId)
    {
        if (doc.GetElement(new ElementId(pipeTypeId)) is not PipeType type) return Array.Empty<double>();
        var manager = type.RoutingPreferenceManager; var values = new List<double>();
        const RoutingPreferenceRuleGroupType group = RoutingPreferenceRuleGroupType.Segments;
        for (int index=0; index < manager.GetNumberOfRules(group); index++)
        {
            var rule = manager.GetRule(group,index); if (doc.GetElement(rule.MEPPartId) is not Segment seg) continue;
            foreach (MEPSize size in seg.GetSizes())
            {
                var diameter = size.NominalDiameter; bool ok=true;
                for (int j=0;j<rule.NumberOfCriteria;j++) if (rule.GetCriterion(j) is PrimarySizeCriterion c && (diameter < c.MinimumSize-1E-9 || diameter > c.MaximumSize+1E-9)) ok=false;
                if (ok) values.Add(diameter*304.8);
            }
        }
        return values.Distinct().OrderBy(d => d).ToArray();
    }


    /// <summary>
    /// Replaces the curve end nearest the given connector with point and keeps the other end. For
    /// example, a line from (0,0,0) to (10,0,0) with the connector at x = 10 and a point at x = 9.8
    /// becomes a line from 0 to 9.8.
    /// </summary>
    static void TrimToConnector(Pipe pipe, int connectorId, XYZ point)
    {
        var location = (LocationCurve)pipe.Location; var line=(Line)location.Curve;
        var connector = pipe.ConnectorManager.Lookup(connectorId);
        var keepStart = connector.Origin.DistanceTo(line.GetEndPoint(0)) < connector.Origin.DistanceTo(line.GetEndPoint(1));
        location.Curve = keepStart ? Line.CreateBound(point, line.GetEndPoint(1)) : Line.CreateBound(line.GetEndPoint(0), point);
    }
}
