/*
 * When an artifact is active, direct hits from hostile non-player attackers on players remove
 * random permanent items from the player's inventory. Each removal is recorded in a server-side
 * dictionary keyed by the attacker body's instance id. Each theft also sends a chat broadcast and
 * a notification to the owner, and the attacker gets a buff. On every peer, that buff drives an
 * outline kept in step by FixedUpdateTick and a name suffix from the display-name hook. Recorded
 * items go back through ReturnTheftsFrom or ReturnAllOutstanding, which clear the records before
 * giving items back. RegisterSettings uses the entry Bind creates, and nothing is marked until
 * CreateMarkBuff has run.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using BepInEx.Configuration;
using RiskOfOptions;
using RiskOfOptions.OptionConfigs;
using RiskOfOptions.Options;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace GalvoLia
{
    // While this artifact is enabled, every direct damage hit dealt by an enemy on a player
    // steals random permanent stealable items from the player's inventory
    // (ItemsPerHit * effect level per hit).
    //
    // The thief is marked with a buff and an outline; the stolen items return to their
    // owners when the thief dies or is destroyed, on stage change, and when the artifact is disabled.
    internal static class PiracyArtifact
    {
        // Highlight and buff colour.
        private static readonly Color MarkColor = new Color(0.95f, 0.35f, 0.35f, 1f);

        // Client: the currently highlighted bodies.
        private static readonly Dictionary<int, GameObject> MarkerByBodyId = new Dictionary<int, GameObject>();

        // Server: thief body instance id -> list of outstanding theft records.
        private static readonly Dictionary<int, List<Theft>> TheftsByThiefId = new Dictionary<int, List<Theft>>();

        // Scratch buffer reused per steal so we don't allocate.
        private static readonly List<ItemIndex> StealCandidates = new List<ItemIndex>(32);

        // Damage type flag of damage-over-time ticks.
        private const uint DotDamageTypeFlag = 67108864;

        // Server-side per-steal record.
        private sealed class Theft
        {
            /// <summary>
            /// The inventory the item left; on return it is used only when OwnerMaster or that
            /// master's inventory is gone.
            /// </summary>
            public Inventory OwnerInventory;
            /// <summary>
            /// Null when the victim had no master; such records get no return notification.
            /// </summary>
            public CharacterMaster OwnerMaster;
            /// <summary>
            /// One record stands for a single item, so a hit that takes three items adds three
            /// records.
            /// </summary>
            public ItemIndex ItemIndex;
        }

        // ----------------------------- config ------------------------------
        private static ConfigEntry<int> _perHit;

        /// <summary>
        /// BepInEx clamps the entry to the 1 to 10 range, with a default of 1.
        /// </summary>
        public static void Bind(ConfigFile config)
        {
            _perHit = config.Bind("Piracy", "ItemsPerHit", 1,
                new ConfigDescription("Items stolen by one direct hit. Doubled artifacts multiply this.",
                    new AcceptableValueRange<int>(1, 10)));
        }

        public static void RegisterSettings()
        {
            // The slider bounds match the config range, so the slider cannot produce a value the
            // entry would clamp.
            ModSettingsManager.AddOption(new IntSliderOption(_perHit, new IntSliderConfig
            {
                name = "Items stolen per hit",
                description = "Items stolen by one direct hit. Doubled artifacts multiply this.",
                category = "Piracy",
                min = 1,
                max = 10,
                formatString = "{0}"
            }));
        }

        // ---------------------- server-applied buff ------------------------
        // Applied to every body that currently holds stolen items; drives the highlight.
        public static BuffDef MarkBuff { get; private set; }

        public static void CreateMarkBuff()
        {
            // Returns early so repeated calls keep one BuffDef; every HasBuff, AddBuff and
            // RemoveBuff in this class compares against this instance.
            if (MarkBuff)
            {
                return;
            }

            MarkBuff = ScriptableObject.CreateInstance<BuffDef>();
            MarkBuff.name = "IxvoZaMark";
            MarkBuff.buffColor = MarkColor;
            // Not stackable: MarkEnemy adds it only when absent, and Unmark and UnmarkAll remove
            // it with a single RemoveBuff per body.
            MarkBuff.canStack = false;
            MarkBuff.isDebuff = false;
            MarkBuff.isHidden = false;
            MarkBuff.isCooldown = false;
            // The artifact's selected icon is reused as the buff icon.
            MarkBuff.iconSprite = ArtifactIcons.PiracySelected;
        }

        // --------------------- hooks (called only when enabled) ------------

        public static void Hooks()
        {
            // Unhooks removes exactly these five handlers.
            GlobalEventManager.onServerDamageDealt += OnServerDamageDealt;
            On.RoR2.CharacterBody.GetDisplayName += OnGetDisplayName;
            GlobalEventManager.onCharacterDeathServer += OnCharacterDeathServer;
            Stage.onServerStageBegin += OnServerStageBegin;
            On.RoR2.CharacterBody.OnDestroy += OnBodyDestroyed;
        }

        public static void Unhooks()
        {
            GlobalEventManager.onServerDamageDealt -= OnServerDamageDealt;
            On.RoR2.CharacterBody.GetDisplayName -= OnGetDisplayName;
            GlobalEventManager.onCharacterDeathServer -= OnCharacterDeathServer;
            Stage.onServerStageBegin -= OnServerStageBegin;
            On.RoR2.CharacterBody.OnDestroy -= OnBodyDestroyed;

            // ReturnAllOutstanding exits early when nothing is recorded, so ClearAllMarkers runs
            // again here to drop outlines in that case too.
            ReturnAllOutstanding();
            ClearAllMarkers();
        }

        // Keeps the outlines in step with the buff on every body.
        public static void FixedUpdateTick()
        {
            // Without the buff definition no body can carry the mark, so there is nothing to sync.
            if (!MarkBuff)
            {
                return;
            }

            // This runs on every peer; TheftsByThiefId is filled only on the server, so clients
            // derive outlines from the replicated buff instead.
            ReadOnlyCollection<CharacterBody> bodies = CharacterBody.readOnlyInstancesList;
            for (int i = 0; i < bodies.Count; i++)
            {
                CharacterBody body = bodies[i];
                if (!body)
                {
                    continue;
                }

                if (body.HasBuff(MarkBuff))
                {
                    EnsureMarker(body);
                }
                else
                {
                    // ClearMarker does nothing for bodies without an entry, so calling it for
                    // every unmarked body each tick costs one dictionary lookup.
                    ClearMarker(body.GetInstanceID());
                }
            }
        }

        private static void OnServerDamageDealt(DamageReport report)
        {
            // Thefts change inventories and shared records, so only the server acts.
            if (!NetworkServer.active || report == null)
            {
                return;
            }

            // The per-artifact theft-strength knob (doubled multiplies it; 0 stops theft for this hit).
            int effectLevel = ArtifactRegistry.GetEffectLevel(ArtifactRegistry.Piracy);
            if (effectLevel <= 0)
            {
                return;
            }

            // Zero-damage hits, fall damage and friendly fire steal nothing.
            if (report.damageDealt <= 0f || report.isFallDamage || report.isFriendlyFire)
            {
                return;
            }

            DamageInfo damageInfo = report.damageInfo;
            // A rejected hit, such as a blocked one, steals nothing.
            if (damageInfo == null || damageInfo.rejected)
            {
                return;
            }

            // Direct damage only: skip damage-over-time ticks.
            if (report.dotType != DotController.DotIndex.None
                || ((uint)damageInfo.damageType.damageType & DotDamageTypeFlag) != 0)
            {
                return;
            }

            CharacterBody victimBody = report.victimBody;
            if (!victimBody)
            {
                return;
            }

            // Self-hits never steal.
            CharacterBody attackerBody = report.attackerBody;
            // A missing attacker, for example from environmental damage, also stops here.
            if (!attackerBody || victimBody == attackerBody)
            {
                return;
            }

            // Only a non-player attacker hitting a player steals.
            if (!victimBody.isPlayerControlled || attackerBody.isPlayerControlled)
            {
                return;
            }

            // The attacker must be on a hostile team (not the players' and not neutral).
            if (report.attackerTeamIndex == report.victimTeamIndex
                || report.attackerTeamIndex == TeamIndex.Player
                || report.attackerTeamIndex == TeamIndex.Neutral)
            {
                return;
            }

            // Steal from the victim's master inventory when there is one.
            Inventory inventory = report.victimMaster ? report.victimMaster.inventory : victimBody.inventory;
            if (!inventory)
            {
                return;
            }

            int thiefId = attackerBody.GetInstanceID();
            // The attempt count is the config value times the effect level; for example,
            // ItemsPerHit 3 and level 2 give 6 attempts. A null entry counts as 1.
            int attempts = Mathf.Max(1, _perHit != null ? _perHit.Value : 1) * effectLevel;
            for (int n = 0; n < attempts; n++)
            {
                // A failed attempt means no stealable item is left, so later attempts would fail
                // too.
                if (!TryStealRandomPermanentItem(inventory, out ItemIndex itemIndex))
                {
                    break;
                }

                // A thief's record list is created lazily on its first successful theft.
                if (!TheftsByThiefId.TryGetValue(thiefId, out List<Theft> list))
                {
                    list = new List<Theft>(4);
                    TheftsByThiefId[thiefId] = list;
                }

                list.Add(new Theft
                {
                    OwnerInventory = inventory,
                    OwnerMaster = report.victimMaster,
                    ItemIndex = itemIndex
                });

                // Each stolen item gets its own chat line, while MarkEnemy adds the buff only once
                // per thief.
                AnnounceTheft(attackerBody, itemIndex);
                MarkEnemy(attackerBody);

                // The owner gets the standard item-stolen notification.
                if (report.victimMaster)
                {
                    CharacterMasterNotificationQueue.SendItemStolenNotification(report.victimMaster, itemIndex);
                }
            }
        }

        // Death path: the thief's stolen items return, and its mark goes.
        private static void OnCharacterDeathServer(DamageReport report)
        {
            // With no victim body there is no thief id to look up.
            if (!NetworkServer.active || report?.victimBody == null)
            {
                return;
            }

            int bodyId = report.victimBody.GetInstanceID();
            // Removing the dead thief's records here means the later OnDestroy of the same body
            // finds none, so no item is returned twice.
            ReturnTheftsFrom(bodyId);
            Unmark(bodyId);
        }

        // Body destroy path (removals that bypass onCharacterDeathServer).
        private static void OnBodyDestroyed(On.RoR2.CharacterBody.orig_OnDestroy orig, CharacterBody self)
        {
            // On the server, records are returned and the buff removed; a client has no records,
            // so it only destroys its own outline for the body.
            if (self)
            {
                int bodyId = self.GetInstanceID();
                if (NetworkServer.active)
                {
                    ReturnTheftsFrom(bodyId);
                    Unmark(bodyId);
                }
                else
                {
                    ClearMarker(bodyId);
                }
            }

            // The original destroy logic runs after cleanup, so the body is still intact while it
            // is being unmarked.
            orig(self);
        }

        // Stage change: return every outstanding theft.
        private static void OnServerStageBegin(Stage stage)
        {
            // Records from the previous stage are returned and all marks cleared, even if the
            // thieves never died.
            ReturnAllOutstanding();
        }

        // Steals one random permanently-owned stealable item. Returns false when that
        // inventory has nothing stealable.
        private static bool TryStealRandomPermanentItem(Inventory inventory, out ItemIndex stolen)
        {
            // The out value stays ItemIndex.None whenever false is returned.
            stolen = ItemIndex.None;
            // The shared buffer is cleared first so entries from an earlier call are not picked
            // again.
            StealCandidates.Clear();

            List<ItemIndex> acquisitionOrder = inventory.itemAcquisitionOrder;
            if (acquisitionOrder == null || acquisitionOrder.Count == 0)
            {
                return false;
            }

            // Candidates are entries of the acquisition order that pass IsStealable and have a
            // positive permanent count.
            for (int i = 0; i < acquisitionOrder.Count; i++)
            {
                ItemIndex itemIndex = acquisitionOrder[i];
                if (!IsStealable(itemIndex) || inventory.GetItemCountPermanent(itemIndex) <= 0)
                {
                    continue;
                }

                StealCandidates.Add(itemIndex);
            }

            if (StealCandidates.Count == 0)
            {
                return false;
            }

            // Range with int arguments excludes the maximum, so the index stays within 0..Count-1.
            // Each entry has an equal chance: with entries A (10 stacked) and B (1), each has
            // probability 1/2.
            stolen = StealCandidates[UnityEngine.Random.Range(0, StealCandidates.Count)];
            // Only one item of the chosen stack is removed, matching the one item stored per Theft
            // record.
            inventory.RemoveItemPermanent(stolen, 1);
            return true;
        }

        private static bool IsStealable(ItemIndex itemIndex)
        {
            ItemDef itemDef = ItemCatalog.GetItemDef(itemIndex);
            // Items with no def, hidden items, non-removable items and NoTier items are never
            // taken.
            if (!itemDef || itemDef.hidden || !itemDef.canRemove || itemDef.tier == ItemTier.NoTier)
            {
                return false;
            }

            // Items carrying any of these four tags are also kept from theft.
            if (itemDef.ContainsTag((ItemTag)12) || itemDef.ContainsTag((ItemTag)13)
                || itemDef.ContainsTag((ItemTag)9) || itemDef.ContainsTag((ItemTag)10))
            {
                return false;
            }

            return true;
        }

        // --------------------------- return logic --------------------------

        // Returns every outstanding theft held by the given thief body to its owner(s).
        private static void ReturnTheftsFrom(int thiefBodyId)
        {
            if (!TheftsByThiefId.TryGetValue(thiefBodyId, out List<Theft> list))
            {
                return;
            }

            // The entry is removed before items are given back, so the same records cannot be
            // returned twice.
            TheftsByThiefId.Remove(thiefBodyId);
            ReturnList(list);
        }

        // Full cleanup (stage change / disable): every outstanding theft is returned.
        private static void ReturnAllOutstanding()
        {
            // With nothing recorded, buffs and outlines are left to the caller.
            if (TheftsByThiefId.Count == 0)
            {
                return;
            }

            // All lists are flattened first so the dictionary can be cleared before any item is
            // given back.
            List<Theft> all = new List<Theft>(16);
            foreach (KeyValuePair<int, List<Theft>> entry in TheftsByThiefId)
            {
                all.AddRange(entry.Value);
            }

            TheftsByThiefId.Clear();
            // UnmarkAll strips the buff from every body that has it, not only from bodies with
            // records.
            UnmarkAll();
            ReturnList(all);
        }

        private static void ReturnList(List<Theft> list)
        {
            for (int i = 0; i < list.Count; i++)
            {
                Theft theft = list[i];
                if (theft == null || theft.ItemIndex == ItemIndex.None)
                {
                    continue;
                }

                // The owner master's current inventory is preferred, and the inventory recorded at
                // theft time is the fallback.
                Inventory target = theft.OwnerMaster && theft.OwnerMaster.inventory
                    ? theft.OwnerMaster.inventory
                    : theft.OwnerInventory;
                if (!target)
                {
                    continue;
                }

                ItemFlow.RunSuppressed(() => target.GiveItemPermanent(theft.ItemIndex, 1));
                if (theft.OwnerMaster)
                {
                    // Ownerless records are returned silently.
                    CharacterMasterNotificationQueue.SendItemReturnedNotification(theft.OwnerMaster, theft.ItemIndex);
                }
            }
        }

        private static void AnnounceTheft(CharacterBody enemyBody, ItemIndex itemIndex)
        {
            if (!NetworkServer.active || !enemyBody)
            {
                return;
            }

            // Fallback texts keep the message readable when a name cannot be resolved.
            string thiefName = Util.GetBestBodyName(enemyBody.gameObject);
            if (string.IsNullOrEmpty(thiefName))
            {
                thiefName = "An enemy";
            }

            string itemName = ItemName(itemIndex);
            if (string.IsNullOrEmpty(itemName))
            {
                itemName = "an item";
            }

            Chat.SimpleChatMessage message = new Chat.SimpleChatMessage();
            // The finished message text, coloured with rich-text tags, is put straight into
            // baseToken.
            message.baseToken = "<color=#f25959>" + thiefName + " stole " + itemName + ".</color>";
            // The message is broadcast to every player in the chat.
            Chat.SendBroadcastChat(message);
        }

        private static string ItemName(ItemIndex itemIndex)
        {
            if (itemIndex == ItemIndex.None)
            {
                return null;
            }

            ItemDef itemDef = ItemCatalog.GetItemDef(itemIndex);
            if (!itemDef)
            {
                return null;
            }

            // When the token has no translation, for example when the lookup returns the token
            // itself, the ItemDef's internal name is used.
            string localized = Language.GetString(itemDef.nameToken);
            if (string.IsNullOrEmpty(localized) || localized == itemDef.nameToken)
            {
                return itemDef.name;
            }

            return localized;
        }

        private static string OnGetDisplayName(On.RoR2.CharacterBody.orig_GetDisplayName orig,
            CharacterBody self)
        {
            // The original name is computed first; marked bodies get a suffix, so "Golem" becomes
            // "Golem (Piracy)", or just "Piracy" when empty.
            string displayed = orig(self);
            if (!self || !MarkBuff || !self.HasBuff(MarkBuff))
            {
                return displayed;
            }

            return string.IsNullOrEmpty(displayed) ? "Piracy" : displayed + " (Piracy)";
        }

        // ------------------------- highlight system ------------------------

        // Server: mark the thief with the buff and its outline.
        private static void MarkEnemy(CharacterBody enemyBody)
        {
            // Buffs are server state, so marking happens only on the server.
            if (!NetworkServer.active || !enemyBody || !MarkBuff)
            {
                return;
            }

            if (!enemyBody.HasBuff(MarkBuff))
            {
                enemyBody.AddBuff(MarkBuff);
            }

            // The host builds the outline at once instead of waiting for the next FixedUpdateTick.
            EnsureMarker(enemyBody);
        }

        // Remove the outline, and on the server the buff, from the given body.
        private static void Unmark(int bodyId)
        {
            // The outline goes on any peer, but the buff is removed only on the server.
            ClearMarker(bodyId);
            if (!NetworkServer.active || !MarkBuff)
            {
                return;
            }

            // The body is found by a linear scan comparing the same GetInstanceID value used as
            // the key in TheftsByThiefId.
            ReadOnlyCollection<CharacterBody> bodies = CharacterBody.readOnlyInstancesList;
            for (int i = 0; i < bodies.Count; i++)
            {
                CharacterBody body = bodies[i];
                if (body && body.GetInstanceID() == bodyId && body.HasBuff(MarkBuff))
                {
                    body.RemoveBuff(MarkBuff);
                }
            }
        }

        private static void UnmarkAll()
        {
            if (NetworkServer.active && MarkBuff)
            {
                ReadOnlyCollection<CharacterBody> bodies = CharacterBody.readOnlyInstancesList;
                for (int i = 0; i < bodies.Count; i++)
                {
                    CharacterBody body = bodies[i];
                    if (body && body.HasBuff(MarkBuff))
                    {
                        body.RemoveBuff(MarkBuff);
                    }
                }
            }

            ClearAllMarkers();
        }

        private static void EnsureMarker(CharacterBody body)
        {
            if (!body)
            {
                return;
            }

            int bodyId = body.GetInstanceID();
            // A live marker is reused and forced back on with the mark colour; a destroyed one
            // fails the check and is replaced below.
            if (MarkerByBodyId.TryGetValue(bodyId, out GameObject existing) && existing)
            {
                Highlight highlight = existing.GetComponent<Highlight>();
                if (highlight)
                {
                    highlight.isOn = true;
                    highlight.highlightColor = Highlight.HighlightColor.custom;
                    highlight.CustomColor = MarkColor;
                }

                return;
            }

            GameObject marker = CreateHighlight(body);
            // With no renderers nothing is stored, so the next tick tries again, for example once
            // the model exists.
            if (marker)
            {
                MarkerByBodyId[bodyId] = marker;
            }
        }

        private static GameObject CreateHighlight(CharacterBody body)
        {
            List<Renderer> renderers = CollectBodyRenderers(body);
            if (renderers.Count == 0)
            {
                return null;
            }

            GameObject marker = new GameObject("IxvoZaHighlight");
            // Parented to the body, the marker is destroyed along with it; false keeps its local
            // transform at identity.
            marker.transform.SetParent(body.transform, false);
            Highlight highlight = marker.AddComponent<Highlight>();
            highlight.isOn = true;
            highlight.highlightColor = Highlight.HighlightColor.custom;
            highlight.CustomColor = MarkColor;
            highlight.strength = 3f;
            // The outline draws on the collected body renderers, not on the marker object.
            highlight.SetTargetRendererList(renderers);
            return marker;
        }

        // Mesh and skinned mesh renderers of the body's model (or of the body itself without one).
        private static List<Renderer> CollectBodyRenderers(CharacterBody body)
        {
            // The model's renderers are used when a model transform exists; otherwise the body's
            // own hierarchy is used.
            GameObject visual = body.modelLocator && body.modelLocator.modelTransform
                ? body.modelLocator.modelTransform.gameObject
                : body.gameObject;
            // Inactive renderers are included so that parts enabled later are still outlined.
            Renderer[] all = visual.GetComponentsInChildren<Renderer>(true);
            List<Renderer> renderers = new List<Renderer>(all.Length);
            for (int i = 0; i < all.Length; i++)
            {
                // Only mesh and skinned mesh renderers are kept; particle, line and other renderer
                // types are skipped.
                if (all[i] is MeshRenderer || all[i] is SkinnedMeshRenderer)
                {
                    renderers.Add(all[i]);
                }
            }

            return renderers;
        }

        private static void ClearMarker(int bodyId)
        {
            if (!MarkerByBodyId.TryGetValue(bodyId, out GameObject marker))
            {
                return;
            }

            // The entry is removed even when Unity has already destroyed the marker, for example
            // along with its parent body.
            MarkerByBodyId.Remove(bodyId);
            if (marker)
            {
                UnityEngine.Object.Destroy(marker);
            }
        }

        private static void ClearAllMarkers()
        {
            // Destroying during enumeration is fine because the dictionary itself is changed only
            // after the loop.
            foreach (KeyValuePair<int, GameObject> entry in MarkerByBodyId)
            {
                if (entry.Value)
                {
                    UnityEngine.Object.Destroy(entry.Value);
                }
            }

            MarkerByBodyId.Clear();
        }
    }
}
