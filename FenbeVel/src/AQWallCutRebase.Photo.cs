/*
 * Removes a previously applied cut from wall boundary loops by a three-way merge of edge lists,
 * optionally after stretching the loops to a new wall length. Each edge is a 10-number array: a
 * kind flag at index 0 (0 for a straight segment), start at 1–3, end at 4–6 and midpoint at 7–9.
 * Merge splits the baseline, applied and current loops at the endpoints of all three, so pieces
 * compare one-to-one. It then takes the cut's additions out of current, restores its removals and
 * rechains closed loops, throwing the Conflict exception on any ambiguity.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FenbeVel;

public static class AQWallCutRebase
{
    private const double Tolerance = 1e-5;
    /// <summary>
    /// Squared-distance test between the three coordinates at index i of a and index j of b, so
    /// callers can compare start (1), end (4) or midpoint (7).
    /// </summary>
    private static bool Near(double[] a,int i,double[] b,int j)=>Enumerable.Range(0,3).Sum(k=>(a[i+k]-b[j+k])*(a[i+k]-b[j+k]))<Tolerance*Tolerance;
    /// <summary>
    /// Edges match when kind and midpoint agree and the endpoints agree in either direction, so a
    /// reversed copy still counts as the same edge.
    /// </summary>
    private static bool Same(double[] a,double[] b)=>a[0]==b[0] && Near(a,7,b,7) && ((Near(a,1,b,1)&&Near(a,4,b,4))||(Near(a,1,b,4)&&Near(a,4,b,1)));
    private static List<double[]> Split(List<List<double[]>> loops,List<double[]> points)
    {
        var output=new List<double[]>();
        foreach(var edge in loops.SelectMany(l=>l))
        {
            // Only kind-0 edges are split; others pass through as copies, so their stored
            // midpoints stay as given.
            if(edge[0]!=0){output.Add((double[])edge.Clone());continue;}
            var vector=Enumerable.Range(0,3).Select(k=>edge[4+k]-edge[1+k]).ToArray();
            double length2=vector.Sum(v=>v*v); if(length2<Tolerance*Tolerance) throw Conflict();
            var split=new List<double>{0,1};
            foreach(var point in points)
            {
                // t is the point's projection onto the edge as a fraction of its length; e.g. edge
                // (0,0,0)-(10,0,0) and point (4,0,0) give t = 0.4, kept because it is interior and
                // on the line.
                double t=Enumerable.Range(0,3).Sum(k=>(point[k]-edge[1+k])*vector[k])/length2;
                if(t<=0||t>=1)continue;
                if(Enumerable.Range(0,3).Sum(k=>Math.Pow(edge[1+k]+t*vector[k]-point[k],2))<Tolerance*Tolerance) split.Add(t);
            }
            split.Sort();
            // Pieces shorter than Tolerance in real length are dropped, which also absorbs
            // repeated split parameters.
            for(int i=1;i<split.Count;i++) if((split[i]-split[i-1])*Math.Sqrt(length2)>=Tolerance)
            {
                var item=new double[10]; for(int k=0;k<3;k++){item[1+k]=edge[1+k]+split[i-1]*vector[k];item[4+k]=edge[1+k]+split[i]*vector[k];item[7+k]=(item[1+k]+item[4+k])/2;}
                output.Add(item);
            }
        } return output;
    }
    private static InvalidOperationException Conflict()=>new("Không tách chắc chắn được cut cũ khỏi Edit Profile thủ công; giữ nguyên tường. Kiểm tra vùng biên đã sửa và cut cũ.");
    public static List<List<double[]>> ResizeAndMerge(List<List<double[]>> baseline,List<List<double[]>> applied,List<List<double[]>> current,double oldLength,double newLength,double startShift)
    {
        if(oldLength<=Tolerance||newLength<=Tolerance)throw Conflict();
        Func<List<List<double[]>>,List<List<double[]>>> transform=source=>source.Select(loop=>loop.Select(original=>{
            var q=(double[])original.Clone();foreach(int index in new[]{1,4})
            {double v=q[index];q[index]=Math.Abs(v)<Tolerance?0:Math.Abs(v-oldLength)<Tolerance?newLength:v+startShift;
                if(q[index]<-1e-5||q[index]>newLength+Tolerance) throw Conflict();}
            // Non-straight edges must come out unmoved, because their stored midpoint is not
            // recomputed.
            if(original[0]!=0 && (Math.Abs(q[1]-original[1])>Tolerance || Math.Abs(q[4]-original[4])>Tolerance)) throw Conflict();
            if(q[0]==0) for(int k=0;k<3;k++)q[7+k]=(q[1+k]+q[4+k])/2;return q;
        }).ToList()).ToList();
        return Merge(transform(baseline),transform(applied),current);
    }
    public static List<List<double[]>> Merge(List<List<double[]>> baseline,List<List<double[]>> applied,List<List<double[]>> current)
    {
        var vertices=baseline.Concat(applied).Concat(current).SelectMany(l=>l).SelectMany(q=>new[]{q.Skip(1).Take(3).ToArray(),q.Skip(4).Take(3).ToArray()}).ToList();
        var oldEdges=Split(baseline,vertices);var newEdges=Split(applied,vertices);var current1=Split(current,vertices);
        var added=newEdges.Where(e=>!oldEdges.Any(x=>Same(e,x))).ToList();var deleted=oldEdges.Where(e=>!newEdges.Any(x=>Same(e,x))).ToList();
        // Each added piece must appear exactly once in current and no deleted piece may remain
        // there.
        if(added.Any(e=>current1.Count(x=>Same(e,x))!=1)||deleted.Any(e=>current1.Any(x=>Same(e,x)))) throw Conflict();
        var remaining=current1.Where(e=>!added.Any(x=>Same(e,x))).Concat(deleted).ToList(); if(remaining.Count==0) throw Conflict();
        // Every endpoint must be shared by exactly two edges, counting the edge itself, so the
        // edges form simple closed chains.
        foreach(var e in remaining) if(remaining.Count(x=>Near(e,1,x,1)||Near(e,1,x,4))!=2||remaining.Count(x=>Near(e,4,x,1)||Near(e,4,x,4))!=2) throw Conflict();
        var loops=new List<List<double[]>>();
        while(remaining.Count>0)
        {
            var loop=new List<double[]>{remaining[0]};remaining.RemoveAt(0);
            while(!Near(loop[^1],4,loop[0],1))
            {
                var last=loop[^1];int j=remaining.FindIndex(e=>Near(last,4,e,1)||Near(last,4,e,4));if(j<0)throw Conflict();
                // An edge joined at its end is reversed by swapping start and end, keeping the
                // loop consistently oriented.
                var next=(double[])remaining[j].Clone();remaining.RemoveAt(j);if(!Near(last,4,next,1)) for(int k=0;k<3;k++){double t=next[1+k];next[1+k]=next[4+k];next[4+k]=t;}
                loop.Add(next);
            }
            if(loop.Count<3) throw Conflict(); loops.Add(loop);
        }
        return loops;
    }
}
