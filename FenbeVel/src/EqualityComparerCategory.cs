/*
 * Treats two elements as equal when their category names match. Every element hashes to 0, so
 * Equals alone decides.
 */
using Autodesk.Revit.DB;
using System.Collections.Generic;

namespace FenbeVel
{
    /// <summary>
    /// So sánh Category.
    /// </summary>
    public class EqualityComparerCategory : IEqualityComparer<Element>
    {
        public bool Equals(Element x, Element y)
        {
		    return x.Category.Name.Equals(y.Category.Name);
        }

        public int GetHashCode(Element obj)
        {
            return 0;
        }
    }
}
