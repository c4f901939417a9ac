// Stand-in for RiskOfOptions' option store: every plug-in's options (by GUID), each in its categories.
// The settings-order code reads these by reflection, so the field names _optionCollections,
// _categories, _nameCategoryMap and name are kept as they are.
using System.Collections.Generic;
using RiskOfOptions.Options;
using UnityEngine;

namespace RiskOfOptions
{
    public class ModIndexedOptionCollection
    {
        private readonly Dictionary<string, OptionCollection> _optionCollections = new Dictionary<string, OptionCollection>();

        public OptionCollection this[string modGuid] => _optionCollections[modGuid];

        public bool ContainsModGuid(string modGuid) => _optionCollections.ContainsKey(modGuid);

        internal OptionCollection GetOrAdd(string modGuid, string modName)
        {
            if (!_optionCollections.TryGetValue(modGuid, out OptionCollection collection))
            {
                collection = new OptionCollection(modGuid, modName);
                _optionCollections.Add(modGuid, collection);
            }

            return collection;
        }
    }

    public class OptionCollection
    {
        private readonly List<OptionCategory> _categories = new List<OptionCategory>();

        /// <summary>Category name -> index in _categories.</summary>
        private readonly Dictionary<string, int> _nameCategoryMap = new Dictionary<string, int>();

        internal OptionCollection(string modGuid, string modName)
        {
            ModGuid = modGuid;
            ModName = modName;
        }

        public string ModGuid { get; }

        public string ModName { get; }

        public string ModDescription { get; internal set; } = "";

        public Sprite Icon { get; internal set; }

        /// <summary>The categories in menu order.</summary>
        public IReadOnlyList<OptionCategory> Categories => _categories;

        public OptionCategory GetCategory(string categoryName)
            => _nameCategoryMap.TryGetValue(categoryName, out int index) ? _categories[index] : null;

        internal void AddOption(BaseOption option)
        {
            string categoryName = option.RequestedCategory;
            if (!_nameCategoryMap.TryGetValue(categoryName, out int index))
            {
                _categories.Add(new OptionCategory(categoryName));
                index = _categories.Count - 1;
                _nameCategoryMap[categoryName] = index;
            }

            option.ModGuid = ModGuid;
            option.Category = categoryName;
            _categories[index].Add(option);
        }
    }

    public class OptionCategory
    {
        public readonly string name;
        private readonly List<BaseOption> _options = new List<BaseOption>();

        internal OptionCategory(string name)
        {
            this.name = name;
        }

        /// <summary>The options in the order they were added.</summary>
        public IReadOnlyList<BaseOption> Options => _options;

        /// <summary>
        /// Adds the option at the end; an option of the same kind and name (the same identifier, e.g. when
        /// a plug-in is loaded again) is replaced in its place instead.
        /// </summary>
        internal void Add(BaseOption option)
        {
            int index = _options.FindIndex(o => o.GetType() == option.GetType() && o.Name == option.Name);
            if (index >= 0)
            {
                _options[index] = option;
                return;
            }

            _options.Add(option);
        }
    }
}
