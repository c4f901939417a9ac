// Stand-in for the game's director cards and the weighted card categories a director picks from.
using System;
using UnityEngine;

namespace RoR2
{
    public class DirectorCard
    {
        public SpawnCard spawnCard;
        public int selectionWeight = 1;

        public int cost => spawnCard ? spawnCard.directorCreditCost : 0;

        public SpawnCard GetSpawnCard() => spawnCard;

        public bool IsAvailable() => spawnCard;
    }

    public class DirectorCardCategorySelection : ScriptableObject
    {
        public Category[] categories = Array.Empty<Category>();

        /// <summary>A copy whose category array (and each category's card array) can be edited freely.</summary>
        public DirectorCardCategorySelection Copy()
        {
            var copy = CreateInstance<DirectorCardCategorySelection>();
            copy.name = name;
            copy.categories = new Category[categories?.Length ?? 0];
            for (int i = 0; i < copy.categories.Length; i++)
            {
                Category c = categories[i];
                c.cards = c.cards != null ? (DirectorCard[])c.cards.Clone() : Array.Empty<DirectorCard>();
                copy.categories[i] = c;
            }

            return copy;
        }

        public struct Category
        {
            public string name;
            public DirectorCard[] cards;
            public float selectionWeight;
        }
    }
}
