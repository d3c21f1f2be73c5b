using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace FenbeVel
{
    public partial class RGBMaterialViewModel
    {
        /// <summary>
        /// Lists the document's model categories (those that take subcategories, as Material
        /// Change lists them), sorted by name, with their saved checked state.
        /// </summary>
        private void LoadCategories()
        {
            var list = new List<RGBMaterialCategoryItem>();
            var processedIds = new HashSet<ElementId>();
            foreach (Category category in _doc.Settings.Categories)
            {
                if (category.CategoryType == CategoryType.Model && category.CanAddSubcategory)
                    AddCategoryItem(list, category, processedIds);
            }

            Categories.Clear();
            foreach (var item in list.OrderBy(c => c.Name))
                Categories.Add(item);
            CategoryView?.Refresh();
        }
    }
}
