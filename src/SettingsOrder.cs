/*
 * Reorders this mod's option categories in the RiskOfOptions settings menu alphabetically. It
 * reflects into the library's option collection and rewrites the category list and the
 * name-to-index map. Apply walks from the static collection to this mod's entry by GUID, and
 * SortCategories does the reordering. A missing field stops the process quietly, and any exception
 * is logged as a warning.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace GalvoLia
{
    internal static class SettingsOrder
    {
        public static void Apply()
        {
            try
            {
                // Fields are looked up by name with both public and non-public flags, so a renamed
                // internal yields null and an early return instead of a crash.
                FieldInfo field = typeof(RiskOfOptions.ModSettingsManager).GetField("OptionCollection", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                object collection = field?.GetValue(null);
                if (collection == null)
                {
                    return;
                }

                FieldInfo collectionsField = collection.GetType().GetField("_optionCollections", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                IDictionary collections = collectionsField?.GetValue(collection) as IDictionary;
                if (collections == null || !collections.Contains(GalvoLiaPlugin.PluginGUID))
                {
                    return;
                }

                SortCategories(collections[GalvoLiaPlugin.PluginGUID]);
            }
            catch (Exception e)
            {
                Log.Warning("Could not sort settings: " + e.Message);
            }
        }

        private static void SortCategories(object optionCollection)
        {
            Type type = optionCollection.GetType();
            FieldInfo categoriesField = type.GetField("_categories", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            FieldInfo nameCategoryMapField = type.GetField("_nameCategoryMap", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            IList categories = categoriesField?.GetValue(optionCollection) as IList;
            IDictionary nameCategoryMap = nameCategoryMapField?.GetValue(optionCollection) as IDictionary;
            if (categories == null || categories.Count == 0)
            {
                return;
            }

            // The name field is taken from the first category's type and reused for every
            // category.
            Type categoryType = categories[0].GetType();
            FieldInfo nameField = categoryType.GetField("name", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            List<object> sorted = new List<object>(categories.Count);
            foreach (object category in categories)
            {
                sorted.Add(category);
            }

            // Uses case-insensitive ordinal order, so "recuperation" and "Recuperation" compare
            // equal; a category whose name can't be read sorts as an empty string, at the front.
            sorted.Sort((a, b) => string.Compare(CategoryName(a, nameField), CategoryName(b, nameField), StringComparison.OrdinalIgnoreCase));
            categories.Clear();
            // The map is rebuilt from scratch so each name points at its new index in the sorted
            // list.
            nameCategoryMap?.Clear();
            for (int i = 0; i < sorted.Count; i++)
            {
                categories.Add(sorted[i]);
                if (nameCategoryMap != null)
                {
                    nameCategoryMap[CategoryName(sorted[i], nameField)] = i;
                }
            }
        }

        private static string CategoryName(object category, FieldInfo nameField)
        {
            return nameField?.GetValue(category) as string ?? string.Empty;
        }
    }
}
