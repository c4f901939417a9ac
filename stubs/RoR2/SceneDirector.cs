// Stand-in for the game's scene director: on the server its hooked Start populates the stage,
// spending interactable credit on weighted cards from a selection the event handlers may edit.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public class SceneDirector : MonoBehaviour
    {
        public int interactableCredit;
        /// <summary>The stage's interactable cards (set by the host side, as the stage info would).</summary>
        public DirectorCardCategorySelection interactableCategories;

        /// <summary>When set, placed first at the director's point, as the game places the teleporter.</summary>
        public SpawnCard teleporterSpawnCard;

        /// <summary>Farthest distance from the director an interactable is placed.</summary>
        public float populateRadius = 50f;

        public static event Action<SceneDirector> onPrePopulateSceneServer;

        /// <summary>Handlers may edit the selection: it is this scene's own copy.</summary>
        public static event Action<SceneDirector, DirectorCardCategorySelection> onGenerateInteractableCardSelection;

        public static event Action<SceneDirector> onPostPopulateSceneServer;

        /// <summary>Unity's Start message, run through its hook chain.</summary>
        private void Start() => On.RoR2.SceneDirector.Start_Chain(StartOrig)(this);

        private static void StartOrig(SceneDirector self)
        {
            if (NetworkServer.active)
            {
                self.PopulateScene();
            }
        }

        private void PopulateScene()
        {
            DirectorCore core = GetComponent<DirectorCore>() ?? gameObject.AddComponent<DirectorCore>();
            onPrePopulateSceneServer?.Invoke(this);
            if (teleporterSpawnCard)
            {
                core.TrySpawnObject(new DirectorSpawnRequest(teleporterSpawnCard, new DirectorPlacementRule { position = transform.position }));
            }

            DirectorCardCategorySelection selection = interactableCategories
                ? interactableCategories.Copy()
                : ScriptableObject.CreateInstance<DirectorCardCategorySelection>();
            onGenerateInteractableCardSelection?.Invoke(this, selection);

            while (interactableCredit > 0)
            {
                DirectorCard card = PickCard(selection, interactableCredit);
                if (card == null)
                {
                    break;
                }

                interactableCredit -= Mathf.Max(1, card.cost);
                var rule = new DirectorPlacementRule
                {
                    placementMode = DirectorPlacementRule.PlacementMode.Random,
                    position = transform.position,
                    minDistance = 0f,
                    maxDistance = populateRadius,
                };
                core.TrySpawnObject(new DirectorSpawnRequest(card.spawnCard, rule));
            }

            onPostPopulateSceneServer?.Invoke(this);
        }

        /// <summary>A weighted pick (category weight x card weight) among the cards the credit affords.</summary>
        private static DirectorCard PickCard(DirectorCardCategorySelection selection, int credit)
        {
            var choices = new List<(DirectorCard card, float weight)>();
            float total = 0f;
            foreach (DirectorCardCategorySelection.Category category in selection.categories ?? Array.Empty<DirectorCardCategorySelection.Category>())
            {
                if (category.selectionWeight <= 0f || category.cards == null)
                {
                    continue;
                }

                foreach (DirectorCard card in category.cards)
                {
                    if (card != null && card.IsAvailable() && card.selectionWeight > 0 && card.cost <= credit)
                    {
                        float weight = category.selectionWeight * card.selectionWeight;
                        choices.Add((card, weight));
                        total += weight;
                    }
                }
            }

            float roll = UnityEngine.Random.Range(0f, total);
            foreach ((DirectorCard card, float weight) in choices)
            {
                if (roll < weight)
                {
                    return card;
                }

                roll -= weight;
            }

            return choices.Count > 0 ? choices[choices.Count - 1].card : null;
        }
    }
}

namespace On.RoR2
{
    public static class SceneDirector
    {
        public delegate void orig_Start(global::RoR2.SceneDirector self);

        public delegate void hook_Start(orig_Start orig, global::RoR2.SceneDirector self);

        public static event hook_Start Start;

        internal static orig_Start Start_Chain(orig_Start orig) => HookChain.Build(Start, orig);
    }
}
