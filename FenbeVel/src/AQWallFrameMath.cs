/*
 * Plans parallel framing members over boundary loops given as 2D polygons. Plan rotates the loops
 * into a frame whose X axis points along rotationDeg and places grid lines at multiples of
 * spacingMm from the origin. It then intersects each line with the loop edges and pairs the sorted
 * crossings even-odd, so inner loops become holes. PlanWithClearance trims those members away from
 * boundary edges by a width-plus-clearance band. PlanContained keeps only the parts whose parallel
 * lines half a width to each side also lie inside. Both take their raw members from Plan.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FenbeVel
{
    public sealed class WallFramePoint2 { public double X {get;set;} public double Y {get;set;} public WallFramePoint2(double x,double y){X=x;Y=y;} }
    public sealed class WallFrameSegment2 { public WallFramePoint2 Start {get;set;} public WallFramePoint2 End {get;set;} public double LengthMm=>Math.Sqrt(Math.Pow(End.X-Start.X,2)+Math.Pow(End.Y-Start.Y,2)); }
    public static class AQWallFrameMath
    {
        /// <summary>Lays members across the boundary and removes the parts lying within half the
        /// width plus clearance of a boundary edge; outer edges use the edge clearance,
        /// opening edges the opening clearance.</summary>
        public static List<WallFrameSegment2> PlanWithClearance(List<List<WallFramePoint2>> loops,double spacingMm,double rotationDeg,double originX,double originY,double minimumLengthMm,double widthMm,double edgeClearanceMm,double openingClearanceMm)
        {
            if(!double.IsFinite(minimumLengthMm) || minimumLengthMm < 0) throw new ArgumentException("Invalid minimum length.");
            // Zero width and clearances are accepted; a loop whose envelope half-width is then 0
            // removes nothing.
            foreach(double value in new[]{widthMm,edgeClearanceMm,openingClearanceMm}) if(!double.IsFinite(value)||value<0) throw new ArgumentException("Invalid clearance.");
            // Raw members are planned with no minimum length, so the minimum applies only after
            // trimming.
            var rough=Plan(loops,spacingMm,rotationDeg,originX,originY,0)
                .Select(s=>
                {
                    // Plan drops members shorter than 1e-6, so length is positive and (dx,dy) is a
                    // unit vector; ranges are distances along the member from its Start.
                    double length=s.LengthMm;double dx=(s.End.X-s.Start.X)/length,dy=(s.End.Y-s.Start.Y)/length;
                    var ranges=new List<(double,double)>{(0,length)};
                    for(int k=0;k<loops.Count;k++)
                    {
                        // A loop whose first vertex lies inside an odd number of other loops takes
                        // the opening clearance; e.g. a window loop inside one outer loop counts
                        // 1.
                        var polygon=loops[k];int sameLoopCount=loops.Where((p,i)=>i!=k).Count(p=>Contains(p,polygon[0]));
                        double envelopeHalf=widthMm/2+(sameLoopCount%2==0?edgeClearanceMm:openingClearanceMm);
                        if(envelopeHalf<=0)continue;
                        for(int i=0;i<polygon.Count;i++)
                        {
                            WallFramePoint2 a=polygon[i],b=polygon[(i+1)%polygon.Count];double ex=b.X-a.X,ey=b.Y-a.Y;
                            double el=Math.Sqrt(ex*ex+ey*ey);if(el<1e-6)throw new ArgumentException("Degenerate boundary edge.");ex/=el;ey/=el;
                            // inLow and inHigh start as the whole member and are narrowed to where
                            // the member lies alongside the edge and within the band.
                            double relX=s.Start.X-a.X,relY=s.Start.Y-a.Y;double inLow=0,inHigh=length;
                            // Exact strip: support is within envelopeHalf of the edge.  Corners are
                            // circular arcs.
                            if(ClipRange(relX*ex+relY*ey,dx*ex+dy*ey,0,el,ref inLow,ref inHigh)
                                &&ClipRange(-relX*ey+relY*ex,-dx*ey+dy*ex,-envelopeHalf,envelopeHalf,ref inLow,ref inHigh))ranges=Subtract(ranges,inLow,inHigh);
                            foreach(var vertex in new[]{a,b})
                            {
                                double vx=s.Start.X-vertex.X,vy=s.Start.Y-vertex.Y;
                                // With unit d, |Start + t·d − vertex|² = envelopeHalf² becomes t²
                                // + bEq·t + c = 0, whose roots bound the part inside the round
                                // corner.
                                double bEq=2*(vx*dx+vy*dy),c=vx*vx+vy*vy-envelopeHalf*envelopeHalf;
                                double discriminant=bEq*bEq-4*c;
                                // A zero or negative discriminant means the member misses or only
                                // touches the disc, so nothing is removed.
                                if(discriminant>0)
                                {
                                    double root=Math.Sqrt(discriminant);
                                    ranges=Subtract(ranges,(-bEq-root)/2,(-bEq+root)/2);
                                }
                            }
                        }
                    }
                    return new{Full=s,Ranges=ranges,Dx=dx,Dy=dy,Length=length};
                }).ToList();
            var result=new List<WallFrameSegment2>();
            foreach(var frame in rough)foreach(var interval in frame.Ranges)
            {
                // Pieces shorter than the minimum, or than 1e-6 when the minimum is 0, are
                // dropped.
                if(interval.Item2-interval.Item1<Math.Max(minimumLengthMm,1e-6))continue;
                result.Add(new WallFrameSegment2{
                    Start=new WallFramePoint2(frame.Full.Start.X+frame.Dx*interval.Item1,frame.Full.Start.Y+frame.Dy*interval.Item1),
                    End=new WallFramePoint2(frame.Full.Start.X+frame.Dx*interval.Item2,frame.Full.Start.Y+frame.Dy*interval.Item2)});
            }
            return result;
        }
        private static bool Contains(List<WallFramePoint2> polygon,WallFramePoint2 point)
        {
            // Even-odd ray cast toward +X: each edge straddling the point's Y with its crossing to
            // the right flips the state.
            bool inside=false;
            for(int i=0,j=polygon.Count-1;i<polygon.Count;j=i++)
            {
                var a=polygon[i];var b=polygon[j];
                if((a.Y>point.Y) != (b.Y>point.Y) && point.X < (b.X-a.X)*(point.Y-a.Y)/(b.Y-a.Y)+a.X) inside=!inside;
            }
            return inside;
        }
        private static bool ClipRange(double value,double slope,double min,double max,ref double low,ref double high)
        {
            // With the member parallel to the band, it is wholly in or out, so low and high are
            // left unchanged.
            if(Math.Abs(slope)<1e-12) return value>=min && value<=max;
            // Otherwise the t values where value + slope·t reaches min and max bound the band;
            // e.g. value 5, slope −1 and band [−2,2] give t in [3,7].
            double a=(min-value)/slope,b=(max-value)/slope; low=Math.Max(low,Math.Min(a,b));high=Math.Min(high,Math.Max(a,b)); return high>low;
        }
        private static List<(double,double)> Subtract(List<(double,double)> ranges,double low,double high)
        {
            var result=new List<(double,double)>();
            foreach(var range in ranges)
            {
                // Ranges wholly outside (low,high) are kept; overlapping ones keep their parts
                // before low and after high, so a middle cut splits one range in two.
                if(high<=range.Item1||low>=range.Item2){result.Add(range);continue;}
                if(low>range.Item1)result.Add((range.Item1,low));
                if(high<range.Item2)result.Add((high,range.Item2));
            }
            return result;
        }

        /// <summary>Keeps only the part of each member that also lies inside the boundary
        /// at both faces of an envelope of the given width.</summary>
        public static List<WallFrameSegment2> PlanContained(List<List<WallFramePoint2>> loops,double spacingMm,double rotationDeg,double originX,double originY,double minimumLengthMm,double widthMm)
        {
            if(!double.IsFinite(widthMm) || widthMm<=0)throw new ArgumentException("Invalid envelope width.");
            var full=Plan(loops,spacingMm,rotationDeg,originX,originY,minimumLengthMm);
            // (dx,dy) is the local X axis Plan uses, the spacing direction, so shifting the origin
            // by half moves each grid line half a width to either side.
            double angle=rotationDeg*Math.PI/180,dx=Math.Cos(angle),dy=Math.Sin(angle),half=widthMm/2;
            var left=Plan(loops,spacingMm,rotationDeg,originX-dx*half,originY-dy*half,0);
            var right=Plan(loops,spacingMm,rotationDeg,originX+dx*half,originY+dy*half,0);
            var result=new List<WallFrameSegment2>();
            foreach(var s in full)
            {
                double v=s.Start.X*dx+s.Start.Y*dy;
                double u1=-s.Start.X*dy+s.Start.Y*dx,u2=-s.End.X*dy+s.End.Y*dx;
                // Side members match by their position along (dx,dy) within 1e-3, then the three
                // intervals along the member axis are intersected.
                foreach(var l in left.Where(p=>Math.Abs(p.Start.X*dx+p.Start.Y*dy-(v-half))<1e-3))
                foreach(var r in right.Where(p=>Math.Abs(p.Start.X*dx+p.Start.Y*dy-(v+half))<1e-3))
                {
                    double low=Math.Max(u1,Math.Max(-l.Start.X*dy+l.Start.Y*dx,-r.Start.X*dy+r.Start.Y*dx));
                    double high=Math.Min(u2,Math.Min(-l.End.X*dy+l.End.Y*dx,-r.End.X*dy+r.End.Y*dx));
                    if(high-low>=Math.Max(minimumLengthMm,1e-6))
                        result.Add(new WallFrameSegment2{Start=new WallFramePoint2(v*dx-low*dy,v*dy+low*dx),End=new WallFramePoint2(v*dx-high*dy,v*dy+high*dx)});
                }
            }
            return result;
        }

        /// <summary>Lays parallel members at the given spacing across the boundary loops,
        /// rotated by rotationDeg about the origin; the loops are filled even-odd, so
        /// inner loops act as openings.</summary>
        public static List<WallFrameSegment2> Plan(List<List<WallFramePoint2>> loops,double spacingMm,double rotationDeg,double originX,double originY,double minimumLengthMm)
        {
            if(loops==null||loops.Count==0||loops.Any(p=>p==null||p.Count<3))throw new ArgumentException("Invalid boundary loops.");
            foreach(var p in loops.SelectMany(p=>p))if(p==null||double.IsNaN(p.X)||double.IsInfinity(p.X)||double.IsNaN(p.Y)||double.IsInfinity(p.Y))throw new ArgumentException("Non-finite boundary coordinate.");
            foreach(var n in new[]{spacingMm,rotationDeg,originX,originY,minimumLengthMm})
                if(double.IsNaN(n)||double.IsInfinity(n)) throw new ArgumentException("Non-finite input.");
            if(spacingMm<=0||minimumLengthMm<0||rotationDeg<-90||rotationDeg>90) throw new ArgumentOutOfRangeException(nameof(spacingMm));
            double a=rotationDeg*Math.PI/180,c=Math.Cos(a),s=Math.Sin(a);
            // Local X is the projection onto (cos, sin) of the rotation and sets spacing; local Y
            // runs along each member.
            var local=loops.Select(p=>p.Select(v=>new WallFramePoint2((v.X-originX)*c+(v.Y-originY)*s,-(v.X-originX)*s+(v.Y-originY)*c)).ToList()).ToList();
            double minU=local.SelectMany(p=>p).Min(p=>p.X),maxU=local.SelectMany(p=>p).Max(p=>p.X);
            // Indices cover every spacing multiple within the X extent with 1e-6 slack; e.g.
            // extent −5..1200 and spacing 400 give indices 0 to 3, lines at 0, 400, 800, 1200.
            double firstGrid=Math.Ceiling((minU-1e-6)/spacingMm),lastGrid=Math.Floor((maxU+1e-6)/spacingMm);
            if(lastGrid-firstGrid>10000)throw new ArgumentException("TOO_MANY_MEMBERS");
            var result=new List<WallFrameSegment2>();
            for(double grid=firstGrid;grid<=lastGrid;grid++)
            {
                double u=grid*spacingMm;
                // A line on the extreme X is nudged 1e-6 inside so it still crosses the edges
                // there, as at 1200 in that example.
                double x=Math.Max(minU+1e-6,Math.Min(maxU-1e-6,u));
                var hits=new List<double>();
                foreach(var p in local)for(int i=0;i<p.Count;i++)
                {
                    var a1=p[i];var a2=p[(i+1)%p.Count];
                    // The half-open test counts a vertex lying exactly at x once and skips
                    // vertical edges, avoiding a division by zero.
                    if((a1.X<=x && a2.X>x)||(a2.X<=x && a1.X>x))
                        hits.Add(a1.Y+(x-a1.X)*(a2.Y-a1.Y)/(a2.X-a1.X));
                }
                hits.Sort();
                // Sorted crossings pair up as entry and exit, filling the loops even-odd.
                for(int i=0;i+1<hits.Count;i+=2)
                {
                    double y1=hits[i],y2=hits[i+1];if(y2-y1<Math.Max(1e-6,minimumLengthMm))continue;
                    result.Add(new WallFrameSegment2
                    {
                        Start=new WallFramePoint2(originX+u*c-y1*s,originY+u*s+y1*c),
                        End=new WallFramePoint2(originX+u*c-y2*s,originY+u*s+y2*c)
                    });
                }
            }
            return result;
        }
    }
}
