using System;

using Autodesk.Revit.DB;
using RevitDebug;

namespace RevLink
{
    ///
	/// Globals
	///
	public static class Globals
	{
        #region Global utility methods

        /// <summary>
        /// Any category that allows bound parameters, has material quantities and is not read-only
        /// is accepted, as long as it is not cuttable. Cuttable categories pass only if their name
        /// matches Furniture, Furniture Systems or Specialty Equipment.
        /// </summary>
        public static bool AcceptFamilyCategory(Document doc, Category category)
        {
            string categoryName = category.Name;

            //Category is Furniture, Furniture System, or Speciality Equipment
            var bAcceptedCategory = String.Equals(categoryName, GetFurnitureCategoryName(doc), StringComparison.OrdinalIgnoreCase) ||
                               String.Equals(categoryName, GetFurnitureSystemCategoryName(doc), StringComparison.OrdinalIgnoreCase) ||                            
                               String.Equals(categoryName, GetSpecialityEquipmentCategoryName(doc), StringComparison.OrdinalIgnoreCase);

            // We don't check IsEditable because Furniture Systems/Casework is not, but the other 2 are.
            if (category.AllowsBoundParameters && category.HasMaterialQuantities && !category.IsReadOnly && (!category.IsCuttable || bAcceptedCategory))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// proxy method that returns the build-in category name in doc's language.
        /// </summary>
        public static string GetBuiltInCategoryName(Document doc, BuiltInCategory bic)
        {
            var category = doc.Settings.Categories.get_Item(bic);
            if (category != null)
            {
                var name = category.Name;
                if (!string.IsNullOrEmpty(name)) return name;
            }
            return null;
        }

        /// <summary>
        /// Returns Revit's Furniture Category Name in doc's Revit version language, defaulting to English.
        /// </summary>
        public static string GetFurnitureCategoryName(Document doc)
        {
            var result = GetBuiltInCategoryName(doc, BuiltInCategory.OST_Furniture);
            if (!string.IsNullOrEmpty(result)) return result;

            // FallBack on English
            return "Furniture";
        }

        /// <summary>
        /// Returns Revit's Furniture Systems Category Name in doc's Revit version language, defaulting to English.
        /// </summary>
        public static string GetFurnitureSystemCategoryName(Document doc)
        {
            var result = GetBuiltInCategoryName(doc, BuiltInCategory.OST_FurnitureSystems);
            if (!string.IsNullOrEmpty(result)) return result;

            // FallBack on English
            return "Furniture Systems";
        }

        /// <summary>
        /// Returns Revit's Speciality Equipment Category Name in doc's Revit version language, defaulting to English.
        /// </summary>
        public static string GetSpecialityEquipmentCategoryName(Document doc)
        {
            var result = GetBuiltInCategoryName(doc, BuiltInCategory.OST_SpecialityEquipment);
            if (!string.IsNullOrEmpty(result)) return result;

            // FallBack on English
            return "Specialty Equipment";
        }

        #endregion
    }
}
