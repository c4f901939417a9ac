using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using BepInEx.Logging;
using RoR2;
using RoR2.Networking;
using UnityEngine;
using UnityEngine.Networking;
using Object = UnityEngine.Object;

namespace GalvoLia;

/// <summary>
/// <para>The Artifact of Tribute.</para>
/// <para>
/// The moment a player gains an item, that item is granted to a randomly chosen enemy
/// instead, and the enemy is branded with a <em>Tribute</em> tag by an artifact-owned
/// buff that also drives a golden outline highlight.
/// </para>
/// <para>
/// While the tag is up the enemy's display name carries a <c>(Tribute)</c> suffix and
/// shines with a golden highlight. Killing the tagged enemy returns its held items to
/// the owner and clears the tag. Level 2 marks a further random enemy under the same
/// deal. The next stage, or turning the artifact off, returns every outstanding item.
/// </para>
/// </summary>
internal static class TributeArtifact
{
    private static readonly Color MarkColor = new(1f, 0.72f, 0.2f, 1f);

    private static readonly Dictionary<int, List<HeldItem>> HeldByEnemyId = new();

    /// <summary>Highlight object per tagged enemy body instance id.</summary>
    private static readonly Dictionary<int, GameObject> MarkerByBodyId = new();

    private static readonly List<CharacterBody> EnemyBuffer = new(64);

    /// <summary>True while the artifact is re-granting the redirected item itself.</summary>
    private static bool _suppress;

    /// <summary>The golden Tribute tag buff. Assigned in <see cref="CreateMarkBuff"/>.</summary>
    public static BuffDef MarkBuff { get; private set; }

    public static void CreateMarkBuff()
    {
        // A second call keeps the first buff.
        if (MarkBuff)
            return;

        MarkBuff = ScriptableObject.CreateInstance<BuffDef>();
        MarkBuff.name = "EdTributeMark";
        MarkBuff.buffColor = MarkColor;
        MarkBuff.canStack = false;
        MarkBuff.isDebuff = false;
        MarkBuff.isHidden = false;
        MarkBuff.isCooldown = false;
        MarkBuff.iconSprite = ArtifactIcons.TributeSelected;
    }

    public static void Hooks()
    {
        // All five item-gain entry points. TryRedirect only engages while Tribute is active.
        On.RoR2.Inventory.GiveItemPermanent_ItemIndex_int += OnGivePermanent;
        On.RoR2.Inventory.GiveItemTemp += OnGiveTemp;
        On.RoR2.Inventory.GiveItemRented += OnGiveRented;
        On.RoR2.Inventory.GiveItemChanneled += OnGiveChanneled;
        On.RoR2.Inventory.GiveItem_ItemIndex_int += OnGiveGeneric;
        On.RoR2.CharacterBody.GetDisplayName += OnGetDisplayName;
        GlobalEventManager.onCharacterDeathServer += OnCharacterDeathServer;
        Stage.onServerStageBegin += OnServerStageBegin;
        // A destroyed body gives up whatever it held, whatever the cause.
        On.RoR2.CharacterBody.OnDestroy += OnBodyDestroyed;
    }

    public static void Unhooks()
    {
        On.RoR2.Inventory.GiveItemPermanent_ItemIndex_int -= OnGivePermanent;
        On.RoR2.Inventory.GiveItemTemp -= OnGiveTemp;
        On.RoR2.Inventory.GiveItemRented -= OnGiveRented;
        On.RoR2.Inventory.GiveItemChanneled -= OnGiveChanneled;
        On.RoR2.Inventory.GiveItem_ItemIndex_int -= OnGiveGeneric;
        On.RoR2.CharacterBody.GetDisplayName -= OnGetDisplayName;
        GlobalEventManager.onCharacterDeathServer -= OnCharacterDeathServer;
        Stage.onServerStageBegin -= OnServerStageBegin;
        On.RoR2.CharacterBody.OnDestroy -= OnBodyDestroyed;
        // Turning the artifact off ends every outstanding deal.
        ReturnAllOutstanding();
        ClearAllMarkers();
    }

    /// <summary>Backstop for marker creation and cleanup, called each fixed tick.</summary>
    public static void FixedUpdateTick()
    {
        // Before CreateMarkBuff runs there is no buff to test for.
        if (!MarkBuff)
            return;

        ReadOnlyCollection<CharacterBody> bodies = CharacterBody.readOnlyInstancesList;
        for (int i = 0; i < bodies.Count; i++)
        {
            CharacterBody body = bodies[i];

            if (!body)
                continue;

            // The buff is the source of truth. A marker that failed because the model had no
            // renderers at mark time is retried each tick, and a marker left on an unbuffed body
            // is removed.
            if (body.HasBuff(MarkBuff))
                EnsureMarker(body);
            else
                ClearMarker(body.GetInstanceID());
        }
    }

    /// <summary>
    /// Tribute is active at effect level 1 or above. Level 2 and higher add extra holders in Track.
    /// </summary>
    private static bool Active => ArtifactRegistry.GetEffectLevel(ArtifactRegistry.Tribute) > 0;

    /// <summary>Which stealing entry point saw the gain, so the grant can mirror it.</summary>
    private enum GrantKind { Permanent, Temp, Rented, Channeled, Generic }

    /// <summary>One stolen grant held by a tagged enemy.</summary>
    private sealed class HeldItem
    {
        /// <summary>
        /// Used for the return only when OwnerMaster is gone or has no inventory.
        /// </summary>
        public Inventory OwnerInventory;
        public CharacterMaster OwnerMaster;
        public ItemIndex ItemIndex;
        public int Count;
        public GrantKind Kind;
        public float TempDuration;
        /// <summary>
        /// 0 means no partner.
        /// </summary>
        public int PartnerId;
        public int[] Group;
        /// <summary>
        /// Set only on the first holder's entry. Entries on extra holders only gate when the item
        /// returns.
        /// </summary>
        public bool ReturnsItem;
        /// <summary>
        /// The instance id of the enemy the item was granted to, which alone gives it up. 0 on
        /// entries whose holder only gates the return.
        /// </summary>
        public int HolderId;
    }

    #region Player gain redirect

    private static void OnGivePermanent(On.RoR2.Inventory.orig_GiveItemPermanent_ItemIndex_int orig,
        Inventory self, ItemIndex itemIndex, int count)
    {
        if (!TryRedirect(self, itemIndex, count, out CharacterBody enemyBody, out Inventory enemyInventory))
        {
            orig(self, itemIndex, count);
            return;
        }

        // Counted only for gains that were actually redirected.
        GalvoLiaPlugin.TributeSteals++;
        // The enemy grant runs suppressed so this same hook does not catch it.
        WithSuppress(() => enemyInventory.GiveItemPermanent(itemIndex, count));
        Track(enemyBody, self, itemIndex, count, GrantKind.Permanent, 0f);
    }

    private static void OnGiveTemp(On.RoR2.Inventory.orig_GiveItemTemp orig,
        Inventory self, ItemIndex itemIndex, float duration)
    {
        // A temp grant is one item per call. Its duration is kept for the return.
        if (!TryRedirect(self, itemIndex, 1, out CharacterBody enemyBody, out Inventory enemyInventory))
        {
            orig(self, itemIndex, duration);
            return;
        }

        GalvoLiaPlugin.TributeSteals++;
        WithSuppress(() => enemyInventory.GiveItemTemp(itemIndex, duration));
        Track(enemyBody, self, itemIndex, 1, GrantKind.Temp, duration);
    }

    private static void OnGiveRented(On.RoR2.Inventory.orig_GiveItemRented orig,
        Inventory self, ItemIndex itemIndex, int count)
    {
        if (!TryRedirect(self, itemIndex, count, out CharacterBody enemyBody, out Inventory enemyInventory))
        {
            orig(self, itemIndex, count);
            return;
        }

        GalvoLiaPlugin.TributeSteals++;
        WithSuppress(() => enemyInventory.GiveItemRented(itemIndex, count));
        Track(enemyBody, self, itemIndex, count, GrantKind.Rented, 0f);
    }

    private static void OnGiveChanneled(On.RoR2.Inventory.orig_GiveItemChanneled orig,
        Inventory self, ItemIndex itemIndex, int count)
    {
        if (!TryRedirect(self, itemIndex, count, out CharacterBody enemyBody, out Inventory enemyInventory))
        {
            orig(self, itemIndex, count);
            return;
        }

        GalvoLiaPlugin.TributeSteals++;
        WithSuppress(() => enemyInventory.GiveItemChanneled(itemIndex, count));
        Track(enemyBody, self, itemIndex, count, GrantKind.Channeled, 0f);
    }

    private static void OnGiveGeneric(On.RoR2.Inventory.orig_GiveItem_ItemIndex_int orig,
        Inventory self, ItemIndex itemIndex, int count)
    {
        if (!TryRedirect(self, itemIndex, count, out CharacterBody enemyBody, out Inventory enemyInventory))
        {
            orig(self, itemIndex, count);
            return;
        }

        GalvoLiaPlugin.TributeSteals++;
        WithSuppress(() => enemyInventory.GiveItem(itemIndex, count));
        Track(enemyBody, self, itemIndex, count, GrantKind.Generic, 0f);
    }

    /// <summary>
    /// True when this player gain should be stolen: the artifact is on, the gain did
    /// not originate from some other artifact's mechanics, the item is a real
    /// redirectable pickup, and a live enemy exists to receive it.
    /// </summary>
    private static bool TryRedirect(Inventory self, ItemIndex itemIndex, int count,
        out CharacterBody enemyBody, out Inventory enemyInventory)
    {
        enemyBody = null;
        enemyInventory = null;

        // _suppress keeps the artifact's own grant to the enemy from re-entering this path. Only
        // the server redirects.
        if (_suppress || ItemFlow.SideEffectsSuppressed || IndefiniteArtifact.IsSpawningReplacement ||
            OrderArtifact.IsConsolidating || !NetworkServer.active || !Active || !self || count <= 0)
            return false;

        if (itemIndex == ItemIndex.None)
            return false;

        // Only gains into player-controlled masters' inventories are taken. The grant into the
        // enemy fails this check as well.
        if (!IsPlayerInventory(self))
            return false;

        if (!IsRedirectable(itemIndex))
            return false;

        return TryPickRandomEnemy(out enemyBody, out enemyInventory);
    }

    #endregion

    #region Tribute bookkeeping

    /// <summary>Records the stolen item against the enemy and marks it (plus level 2 extras).</summary>
    private static void Track(CharacterBody enemyBody, Inventory ownerInventory, ItemIndex itemIndex,
        int count, GrantKind kind, float tempDuration)
    {
        CharacterMaster ownerMaster = ResolveOwnerMaster(ownerInventory);

        // Only this first holder's entry has ReturnsItem set, so one theft is returned once
        // however many enemies are marked.
        AddHeld(enemyBody, ownerInventory, ownerMaster, itemIndex, count, kind, tempDuration, 0, true);
        AnnounceTheft(enemyBody, itemIndex, count);
        MarkEnemy(enemyBody);

        int level = ArtifactRegistry.GetEffectLevel(ArtifactRegistry.Tribute);

        if (level >= 2)
        {
            // Level 2: a further random enemy is marked under the same arrangement.
            // Both tagged enemies must die before the item comes back, so the two
            // holders share a group and each carries the other as its return partner.
            var marked = new List<CharacterBody> { enemyBody };
            int attempts = 0;
            // The attempt cap ends the loop when picks keep landing on already-marked enemies, for
            // example when only one enemy is alive.
            while (marked.Count < level && attempts++ < 16)
            {
                if (!TryPickRandomEnemy(out CharacterBody extraBody, out _))
                    break;

                if (!extraBody)
                    break;

                bool dupe = false;
                for (int k = 0; k < marked.Count; k++)
                {
                    if (marked[k].GetInstanceID() == extraBody.GetInstanceID())
                    {
                        dupe = true;
                        break;
                    }
                }

                if (dupe)
                    continue;

                marked.Add(extraBody);
            }

            if (marked.Count > 1)
            {
                int[] ids = new int[marked.Count];
                for (int i = 0; i < marked.Count; i++)
                    ids[i] = marked[i].GetInstanceID();

                // The first holder points at the second. Each extra holder keeps ids[0] as its
                // partner from AddHeld, because StampGroup leaves PartnerId alone when given 0.
                StampGroup(ids[0], ids, ids[1]);

                for (int i = 1; i < marked.Count; i++)
                {
                    AddHeld(marked[i], ownerInventory, ownerMaster, itemIndex, count, kind,
                        tempDuration, ids[0], false);
                    StampGroup(ids[i], ids, 0);
                    AnnounceTheft(marked[i], itemIndex, count);
                    MarkEnemy(marked[i]);
                }

                Chat.SendBroadcastChat(new Chat.SimpleChatMessage
                {
                    baseToken = marked.Count == 2
                        ? "<color=#e6c35c>Artifact of Tribute</color> both marked enemies must fall before the item returns."
                        : "<color=#e6c35c>Artifact of Tribute</color> every marked enemy must fall before the item returns."
                });
            }
        }

        if (ownerMaster)
            CharacterMasterNotificationQueue.SendItemStolenNotification(ownerMaster, itemIndex);
    }

    private static void AddHeld(CharacterBody enemyBody, Inventory ownerInventory,
        CharacterMaster ownerMaster, ItemIndex itemIndex, int count, GrantKind kind,
        float tempDuration, int partnerId, bool returnsItem)
    {
        int bodyId = enemyBody.GetInstanceID();

        if (!HeldByEnemyId.TryGetValue(bodyId, out List<HeldItem> list))
        {
            list = new List<HeldItem>(4);
            HeldByEnemyId[bodyId] = list;
        }

        list.Add(new HeldItem
        {
            OwnerInventory = ownerInventory,
            OwnerMaster = ownerMaster,
            ItemIndex = itemIndex,
            Count = count,
            Kind = kind,
            TempDuration = tempDuration,
            PartnerId = partnerId,
            ReturnsItem = returnsItem,
            HolderId = returnsItem ? bodyId : 0
        });
    }

    /// <summary>Stamps the shared group and return partner onto one tagged body's items.</summary>
    private static void StampGroup(int bodyId, int[] ids, int partnerId)
    {
        if (!HeldByEnemyId.TryGetValue(bodyId, out List<HeldItem> list))
            return;

        // Group lists every other holder. Example: ids [A, B, C] stamped for B gives [A, C].
        int[] others = new int[ids.Length - 1];
        int k = 0;

        for (int i = 0; i < ids.Length; i++)
        {
            if (ids[i] != bodyId)
                others[k++] = ids[i];
        }

        for (int i = 0; i < list.Count; i++)
        {
            if (list[i] == null)
                continue;

            list[i].Group = others;

            // Passing 0 keeps whatever partner AddHeld stored.
            if (partnerId != 0)
                list[i].PartnerId = partnerId;
        }
    }

    /// <summary>A still-living holder named by these items, or 0 when the deal is single-handed.</summary>
    private static int LivingPartner(HeldItem held, int deadId)
    {
        if (held == null)
            return 0;

        // Prefer the explicit PartnerId, and fall back to the shared group.
        if (held.PartnerId != 0 && held.PartnerId != deadId && HeldByEnemyId.ContainsKey(held.PartnerId))
            return held.PartnerId;

        // As with PartnerId, a holder counts as living only while it still has an entry in
        // HeldByEnemyId, which ReturnHeldBy removes first.
        if (held.Group != null)
        {
            for (int i = 0; i < held.Group.Length; i++)
            {
                int id = held.Group[i];

                if (id != 0 && id != deadId && HeldByEnemyId.ContainsKey(id))
                    return id;
            }
        }

        return 0;
    }

    /// <summary>Removes a dead tagged body from this item's partner and group links.</summary>
    private static void Forget(HeldItem held, int deadId)
    {
        if (held == null)
            return;

        if (held.PartnerId == deadId)
            held.PartnerId = 0;

        if (held.Group == null || held.Group.Length == 0)
            return;

        // Example: Group [A, C] with A dead becomes [C]. A group without the dead id is left as
        // is, with no new array.
        int keep = 0;

        for (int i = 0; i < held.Group.Length; i++)
        {
            if (held.Group[i] != deadId)
                keep++;
        }

        if (keep == held.Group.Length)
            return;

        int[] remaining = new int[keep];
        int k = 0;

        for (int i = 0; i < held.Group.Length; i++)
        {
            if (held.Group[i] != deadId)
                remaining[k++] = held.Group[i];
        }

        held.Group = remaining;
    }

    private static CharacterMaster ResolveOwnerMaster(Inventory ownerInventory)
    {
        if (!ownerInventory)
            return null;

        return ownerInventory.GetComponent<CharacterMaster>();
    }

    #endregion

    #region Tag and highlight

    private static void MarkEnemy(CharacterBody enemyBody)
    {
        if (!NetworkServer.active || !enemyBody || !MarkBuff)
            return;

        // canStack is false, so the buff is added only when absent. HasBuff is what every tag
        // check relies on.
        if (!enemyBody.HasBuff(MarkBuff))
            enemyBody.AddBuff(MarkBuff);

        EnsureMarker(enemyBody);
    }

    private static void UnmarkEnemy(CharacterBody enemyBody)
    {
        if (enemyBody && MarkBuff && enemyBody.HasBuff(MarkBuff) && NetworkServer.active)
            enemyBody.RemoveBuff(MarkBuff);

        if (enemyBody)
            ClearMarker(enemyBody.GetInstanceID());
    }

    /// <summary>
    /// Tells everyone a marked enemy just stole an item. Fired at the moment of the theft.
    /// </summary>
    private static void AnnounceTheft(CharacterBody enemyBody, ItemIndex itemIndex, int count)
    {
        if (!NetworkServer.active || !enemyBody)
            return;

        string enemyName = Util.GetBestBodyName(enemyBody.gameObject);

        if (string.IsNullOrEmpty(enemyName))
            enemyName = "An enemy";

        string itemName = ItemName(itemIndex);
        // The count prefix appears only for more than one item and only when the name is known.
        string text = count > 1 && !string.IsNullOrEmpty(itemName) ? $"{count} {itemName}" : itemName;

        if (string.IsNullOrEmpty(text))
            text = "an item";

        Chat.SendBroadcastChat(new Chat.SimpleChatMessage
        {
            baseToken = $"<color=#ffd27a>{enemyName} stole {text}.</color>"
        });
    }

    private static string ItemName(ItemIndex itemIndex)
    {
        if (itemIndex == ItemIndex.None)
            return null;

        ItemDef def = ItemCatalog.GetItemDef(itemIndex);

        if (!def)
            return null;

        string name = Language.GetString(def.nameToken);

        // Language.GetString hands back the token itself when no translation exists. In that case
        // the internal item name is used.
        if (string.IsNullOrEmpty(name) || name == def.nameToken)
            return def.name;

        return name;
    }

    private static string OnGetDisplayName(On.RoR2.CharacterBody.orig_GetDisplayName orig, CharacterBody self)
    {
        string name = orig(self);

        if (!self || !MarkBuff || !self.HasBuff(MarkBuff))
            return name;

        // A body with an empty name still shows the tag.
        return string.IsNullOrEmpty(name) ? "Tribute" : $"{name} (Tribute)";
    }

    /// <summary>
    /// Golden outline on the tagged body, held by a child object parented under it.
    /// The custom colour carries the gold.
    /// </summary>
    private static void EnsureMarker(CharacterBody body)
    {
        if (!body)
            return;

        int bodyId = body.GetInstanceID();

        // A marker destroyed by Unity compares false here and is rebuilt, overwriting the stale
        // entry.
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

        if (marker)
            MarkerByBodyId[bodyId] = marker;
    }

    private static GameObject CreateHighlight(CharacterBody body)
    {
        List<Renderer> renderers = CollectBodyRenderers(body);

        // With no renderers no marker is made; FixedUpdateTick tries again on later ticks.
        if (renderers.Count == 0)
            return null;

        GameObject marker = new("EdTributeHighlight");
        // Parenting under the body means the marker goes away with it.
        marker.transform.SetParent(body.transform, false);

        Highlight highlight = marker.AddComponent<Highlight>();
        highlight.isOn = true;
        highlight.highlightColor = Highlight.HighlightColor.custom;
        highlight.CustomColor = MarkColor;
        highlight.strength = 3f;

        highlight.SetTargetRendererList(renderers);
        return marker;
    }

    private static List<Renderer> CollectBodyRenderers(CharacterBody body)
    {
        // Bodies without a model transform fall back to their own game object.
        GameObject model = body.modelLocator && body.modelLocator.modelTransform
            ? body.modelLocator.modelTransform.gameObject
            : body.gameObject;

        // Passing true includes inactive children, so parts hidden at mark time are outlined too.
        Renderer[] renderers = model.GetComponentsInChildren<Renderer>(true);
        List<Renderer> kept = new(renderers.Length);

        for (int i = 0; i < renderers.Length; i++)
        {
            // Only mesh and skinned mesh renderers take the outline. Particles, trails and other
            // renderer types are left out.
            if (renderers[i] is MeshRenderer || renderers[i] is SkinnedMeshRenderer)
                kept.Add(renderers[i]);
        }

        return kept;
    }

    private static void ClearMarker(int bodyId)
    {
        if (!MarkerByBodyId.TryGetValue(bodyId, out GameObject marker))
            return;

        MarkerByBodyId.Remove(bodyId);

        if (marker)
            Object.Destroy(marker);
    }

    private static void ClearAllMarkers()
    {
        foreach (KeyValuePair<int, GameObject> pair in MarkerByBodyId)
        {
            if (pair.Value)
                Object.Destroy(pair.Value);
        }

        MarkerByBodyId.Clear();
    }

    #endregion

    #region Enemy selection

    private static bool IsPlayerInventory(Inventory inventory)
    {
        CharacterMaster master = inventory.GetComponent<CharacterMaster>();
        return master && master.playerCharacterMasterController;
    }

    /// <summary>Every item except hidden internals and untiered items.</summary>
    private static bool IsRedirectable(ItemIndex itemIndex)
    {
        ItemDef def = ItemCatalog.GetItemDef(itemIndex);
        // Hidden internals and untiered items go to the player untouched.
        return def && !def.hidden && def.tier != ItemTier.NoTier;
    }

    /// <summary>Uniform pick over every live enemy on the monster, lunar and void teams.</summary>
    private static bool TryPickRandomEnemy(out CharacterBody body, out Inventory inventory)
    {
        body = null;
        inventory = null;
        // The buffer is shared and refilled on each call. Track uses each result before making the
        // next pick.
        EnemyBuffer.Clear();

        CollectTeam(TeamIndex.Monster);
        CollectTeam(TeamIndex.Lunar);
        CollectTeam(TeamIndex.Void);

        if (EnemyBuffer.Count == 0)
            return false;

        // The integer Range excludes its upper bound, so every collected enemy is equally likely.
        body = EnemyBuffer[UnityEngine.Random.Range(0, EnemyBuffer.Count)];
        inventory = body.inventory ? body.inventory : body.master ? body.master.inventory : null;
        // Inventory converts to false when missing, so a pick without one reports failure.
        return inventory;
    }

    private static void CollectTeam(TeamIndex team)
    {
        foreach (TeamComponent teammate in TeamComponent.GetTeamMembers(team))
        {
            CharacterBody candidate = teammate ? teammate.body : null;

            // Only living bodies with a health component can be picked.
            if (!candidate || !candidate.healthComponent || !candidate.healthComponent.alive)
                continue;

            // Only actual enemies: player-controlled bodies are skipped.
            if (candidate.isPlayerControlled)
                continue;

            Inventory candidateInventory = candidate.inventory
                ? candidate.inventory
                : candidate.master ? candidate.master.inventory : null;

            if (!candidateInventory)
                continue;

            EnemyBuffer.Add(candidate);
        }
    }

    #endregion

    #region Return

    private static void OnCharacterDeathServer(DamageReport report)
    {
        if (!NetworkServer.active || report?.victimBody == null)
            return;

        ReturnHeldBy(report.victimBody);
    }

    /// <summary>
    /// Backstop for bodies destroyed without a death report.
    /// </summary>
    private static void OnBodyDestroyed(On.RoR2.CharacterBody.orig_OnDestroy orig, CharacterBody self)
    {
        // Off the server no deals are held, so only the local marker is dropped.
        if (NetworkServer.active && self)
            ReturnHeldBy(self);
        else if (self)
            ClearMarker(self.GetInstanceID());

        // orig runs last so the body and its inventory are still intact while items are stripped.
        orig(self);
    }

    private static void OnServerStageBegin(Stage stage)
    {
        // Whatever is still on tagged enemies goes back to its owner.
        ReturnAllOutstanding();
    }

    private static void ReturnHeldBy(CharacterBody enemyBody)
    {
        if (!enemyBody)
            return;

        int bodyId = enemyBody.GetInstanceID();

        if (!HeldByEnemyId.TryGetValue(bodyId, out List<HeldItem> list))
        {
            UnmarkEnemy(enemyBody);
            return;
        }

        // Removing the entry first means that when the death report and then OnBodyDestroyed both
        // reach this body, the second call finds nothing and only unmarks, so items are never
        // stripped or returned twice.
        HeldByEnemyId.Remove(bodyId);

        StripFromEnemy(enemyBody, list);
        UnmarkEnemy(enemyBody);

        // Multi-marked arrangement: the returnable items are handed to another marked
        // enemy that is still alive, and its death returns them. With every other
        // marked enemy already gone, the items come back immediately.
        int successor = 0;

        // Example at level 2, with A holding the returning entry and B as its partner. If A dies
        // first, A's entry moves to B and comes back when B dies. If B dies first, nothing moves
        // and A's death returns it.
        for (int i = 0; i < list.Count; i++)
        {
            successor = LivingPartner(list[i], bodyId);

            if (successor != 0)
                break;
        }

        if (successor != 0 && HeldByEnemyId.TryGetValue(successor, out List<HeldItem> successorList))
        {
            // The dead body is dropped from the successor's links so LivingPartner never names it
            // again.
            for (int i = 0; i < successorList.Count; i++)
                Forget(successorList[i], bodyId);

            for (int i = 0; i < list.Count; i++)
            {
                HeldItem held = list[i];

                if (held == null || !held.ReturnsItem)
                    continue;

                Forget(held, bodyId);
                // The moved entry keeps ReturnsItem set, so the last surviving holder is the one
                // whose death sends the item home.
                successorList.Add(held);
            }

            return;
        }

        var returnable = new List<HeldItem>(list.Count);

        for (int i = 0; i < list.Count; i++)
        {
            if (list[i] != null && list[i].ReturnsItem)
                returnable.Add(list[i]);
        }

        ReturnList(returnable);
    }

    /// <summary>
    /// Pulls this deal's items back off the enemy they were granted to, clamped to what is still
    /// held.
    /// </summary>
    private static void StripFromEnemy(CharacterBody enemyBody, List<HeldItem> list)
    {
        Inventory inventory = enemyBody.inventory
            ? enemyBody.inventory
            : enemyBody.master ? enemyBody.master.inventory : null;

        if (!inventory)
            return;

        WithSuppress(() =>
        {
            for (int i = 0; i < list.Count; i++)
            {
                HeldItem held = list[i];

                if (held == null || held.HolderId != enemyBody.GetInstanceID() || held.ItemIndex == ItemIndex.None || held.Count <= 0)
                    continue;

                switch (held.Kind)
                {
                    case GrantKind.Temp:
                        // Temp grants are not permanent, so they come off the total count.
                        int tempHeld = inventory.GetItemCount(held.ItemIndex);

                        // The count is clamped to what the enemy still has. Example: 3 held with 1
                        // left removes 1.
                        if (tempHeld > 0)
                            inventory.RemoveItem(held.ItemIndex, Mathf.Min(held.Count, tempHeld));

                        break;
                    default:
                        int permanentHeld = inventory.GetItemCountPermanent(held.ItemIndex);

                        // Non-temp kinds come off the permanent count only, clamped the same way.
                        if (permanentHeld > 0)
                            inventory.RemoveItemPermanent(held.ItemIndex, Mathf.Min(held.Count, permanentHeld));

                        break;
                }
            }
        });
    }

    /// <summary>Ends every outstanding deal and sends the returnable items home.</summary>
    private static void ReturnAllOutstanding()
    {
        // Even with no deals left, stray markers are still cleared.
        if (HeldByEnemyId.Count == 0)
        {
            ClearAllMarkers();
            return;
        }

        var returnable = new List<HeldItem>(16);

        // Only ReturnsItem entries are collected, so the partner entries for the same theft add no
        // extra copies.
        foreach (KeyValuePair<int, List<HeldItem>> pair in HeldByEnemyId)
        {
            for (int i = 0; i < pair.Value.Count; i++)
            {
                if (pair.Value[i] != null && pair.Value[i].ReturnsItem)
                    returnable.Add(pair.Value[i]);
            }
        }

        // Enemies still alive, as when the artifact is turned off mid-stage, give up what they
        // hold and their mark before the items go home.
        ReadOnlyCollection<CharacterBody> bodies = CharacterBody.readOnlyInstancesList;
        for (int i = 0; i < bodies.Count; i++)
        {
            if (bodies[i] && HeldByEnemyId.TryGetValue(bodies[i].GetInstanceID(), out List<HeldItem> held))
            {
                StripFromEnemy(bodies[i], held);
                UnmarkEnemy(bodies[i]);
            }
        }

        HeldByEnemyId.Clear();
        ClearAllMarkers();
        ReturnList(returnable);
    }

    private static void ReturnList(List<HeldItem> list)
    {
        for (int i = 0; i < list.Count; i++)
        {
            HeldItem held = list[i];

            if (held == null || held.ItemIndex == ItemIndex.None || held.Count <= 0)
                continue;

            Inventory inventory = ResolveReturnInventory(held);

            if (!inventory)
                continue;

            // The owner is a player, so without both suppressions this grant would pass
            // TryRedirect and be stolen again.
            ItemFlow.RunSuppressed(() => WithSuppress(() =>
            {
                switch (held.Kind)
                {
                    case GrantKind.Temp:
                        // A temp entry with no positive duration comes back lasting 15 seconds.
                        inventory.GiveItemTemp(held.ItemIndex, held.TempDuration > 0f ? held.TempDuration : 15f);
                        break;
                    case GrantKind.Rented:
                        inventory.GiveItemRented(held.ItemIndex, held.Count);
                        break;
                    case GrantKind.Channeled:
                        inventory.GiveItemChanneled(held.ItemIndex, held.Count);
                        break;
                    case GrantKind.Generic:
                        inventory.GiveItem(held.ItemIndex, held.Count);
                        break;
                    default:
                        inventory.GiveItemPermanent(held.ItemIndex, held.Count);
                        break;
                }
            }));

            CharacterMaster master = held.OwnerMaster
                ? held.OwnerMaster
                : inventory.GetComponent<CharacterMaster>();

            if (master)
                CharacterMasterNotificationQueue.SendItemReturnedNotification(master, held.ItemIndex);
        }
    }

    private static Inventory ResolveReturnInventory(HeldItem held)
    {
        // The owner master's current inventory takes priority over the one recorded at theft time.
        if (held.OwnerMaster && held.OwnerMaster.inventory)
            return held.OwnerMaster.inventory;

        if (held.OwnerInventory)
            return held.OwnerInventory;

        return null;
    }

    #endregion

    /// <summary>
    /// Run <paramref name="action"/> with this artifact's own hooks bypassed, so the
    /// item it grants itself is not redirected again.
    /// </summary>
    private static void WithSuppress(Action action)
    {
        // Restoring the previous value rather than false keeps a nested call from re-enabling
        // stealing early. The finally block restores it even when the grant throws.
        bool previous = _suppress;
        _suppress = true;

        try
        {
            action();
        }
        finally
        {
            _suppress = previous;
        }
    }
}
