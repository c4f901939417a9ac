/*
 * Gives each claimable item a single owning player while the Monopoly artifact is active. The
 * first player to gain a permanent stack becomes the owner, and the stacks other players hold move
 * to them. Later gains by anyone else are redirected to the owner. The server keeps owners both as
 * masters and as network ids. It sends the id map at run start, on new claims and to joining
 * users. Clients replace their map on receipt and resolve masters when TryGetOwner is called.
 */
using System;
using System.Collections.Generic;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace GalvoLia;

internal static class MonopolyArtifact
{
    /// <summary>
    /// Written as a ushort count followed by item index and network id pairs; Items and Owners must
    /// stay the same length, because Serialize indexes Owners by the Items count.
    /// </summary>
    private sealed class OwnerMessage : MessageBase
    {
        public readonly List<int> Items = new();
        public readonly List<NetworkInstanceId> Owners = new();

        public override void Serialize(NetworkWriter writer)
        {
            writer.Write((ushort) Items.Count);
            for (var i = 0; i < Items.Count; i++)
            {
                writer.Write(Items[i]);
                writer.Write(Owners[i]);
            }
        }

        public override void Deserialize(NetworkReader reader)
        {
            var count = reader.ReadUInt16();
            for (var i = 0; i < count; i++)
            {
                Items.Add(reader.ReadInt32());
                Owners.Add(reader.ReadNetworkId());
            }
        }
    }

    /// <summary>
    /// Owners caches live masters, while OwnerIds holds the ids that survive the network sync, so a
    /// client can have ids with no cached master until TryGetOwner resolves one.
    /// </summary>
    private static readonly Dictionary<ItemIndex, CharacterMaster> Owners = new();
    private static readonly Dictionary<ItemIndex, NetworkInstanceId> OwnerIds = new();

    /// <summary>
    /// Keeps RegisterHandlers from registering twice; Unhooks leaves the handlers in place.
    /// </summary>
    private static bool _handlersRegistered;
    private const short OwnerMessageId = 24161;

    public static void Hooks()
    {
        Run.onRunStartGlobal += OnRunStart;
        Run.onRunDestroyGlobal += OnRunDestroy;
        On.RoR2.Run.OnUserAdded += OnUserAdded;
        On.RoR2.Networking.NetworkManagerSystem.OnStartClient += OnStartClient;
        On.RoR2.Inventory.GiveItemPermanent_ItemIndex_int += OnGivePermanent;
        RegisterHandlers();
    }

    public static void Unhooks()
    {
        Run.onRunStartGlobal -= OnRunStart;
        Run.onRunDestroyGlobal -= OnRunDestroy;
        On.RoR2.Run.OnUserAdded -= OnUserAdded;
        On.RoR2.Networking.NetworkManagerSystem.OnStartClient -= OnStartClient;
        On.RoR2.Inventory.GiveItemPermanent_ItemIndex_int -= OnGivePermanent;
        Owners.Clear();
        OwnerIds.Clear();
    }

    public static bool TryGetOwner(ItemIndex item, out CharacterMaster owner)
    {
        owner = null;
        if (item == ItemIndex.None) return false;

        // The cached object reference is used when it is still alive.
        if (Owners.TryGetValue(item, out owner) && owner) return true;

        // Otherwise resolve the owner from its network id, which is all a client receives.
        if (!OwnerIds.TryGetValue(item, out NetworkInstanceId id) || id.IsEmpty())
        {
            owner = null;
            return false;
        }
        // Server and client keep separate object tables, so the lookup picks whichever side is
        // running.
        GameObject ownerObject = NetworkServer.active ? NetworkServer.FindLocalObject(id) : ClientScene.FindLocalObject(id);
        owner = ownerObject ? ownerObject.GetComponent<CharacterMaster>() : null;
        if (!owner) return false;
        Owners[item] = owner; // cached for later lookups
        return true;
    }

    private static void OnRunStart(Run run)
    {
        // Starting from an empty map and publishing it makes clients drop owners left over from an
        // earlier run.
        if (!NetworkServer.active) return;
        Owners.Clear();
        OwnerIds.Clear();
        PublishOwners();
    }

    private static void OnRunDestroy(Run run)
    {
        Owners.Clear();
        OwnerIds.Clear();
    }

    /// <summary>
    /// Example at effect level 2: another player gains 1 of an owned item, which becomes
    /// GiveItemPermanent(item, 1) on the owner's inventory. That call re-enters this hook with
    /// owner equal to holder, so the owner receives 2.
    /// </summary>
    private static void OnGivePermanent(On.RoR2.Inventory.orig_GiveItemPermanent_ItemIndex_int orig, Inventory self, ItemIndex itemIndex, int count)
    {
        if (ItemFlow.SideEffectsSuppressed || !NetworkServer.active || !self || count <= 0 || itemIndex == ItemIndex.None)
        {
            orig(self, itemIndex, count);
            return;
        }
        int effectLevel = ArtifactRegistry.GetEffectLevel(ArtifactRegistry.Monopoly);
        if (effectLevel <= 0 || !TryGetPlayer(self, out CharacterMaster holder) || !IsClaimable(itemIndex))
        {
            orig(self, itemIndex, count);
            return;
        }
        // Doubled multiplies what the owner receives.
        int taken = effectLevel >= 2 ? count * effectLevel : count;

        // Nobody has it: the taker becomes the owner and keeps what they paid for.
        if (!TryGetOwner(itemIndex, out CharacterMaster owner))
        {
            // A claim is made only if the permanent count actually rose, so a give that changed
            // nothing creates no owner.
            int before = self.GetItemCountPermanent(itemIndex);
            orig(self, itemIndex, taken);
            if (!self || self.GetItemCountPermanent(itemIndex) <= before) return;
            Remember(itemIndex, holder);
            PullOthers(itemIndex, holder);
            PublishOwners();
            return;
        }
        if (owner == holder)
        {
            orig(self, itemIndex, taken);
            return;
        }
        // An owner without an inventory loses the cached claim and the taker keeps the item.
        if (!owner.inventory)
        {
            // Only the cached master is dropped; OwnerIds keeps the id, so a later TryGetOwner may
            // resolve the same owner again.
            Owners.Remove(itemIndex);
            orig(self, itemIndex, count);
            return;
        }
        // Someone else owns it: the item goes to the owner instead.
        owner.inventory.GiveItemPermanent(itemIndex, count);
    }

    // Only permanent stacks held by other players move to the new owner.
    private static void PullOthers(ItemIndex item, CharacterMaster owner)
    {
        if (!owner || !owner.inventory) return;
        // Counts are gathered before anything moves, so the list does not shift while stacks are
        // transferred.
        var moves = new List<(Inventory, int)>();
        var masters = CharacterMaster.readOnlyInstancesList;
        for (int i = 0; i < masters.Count; i++)
        {
            CharacterMaster other = masters[i];
            if (!other || other == owner || !other.playerCharacterMasterController || !other.inventory) continue;
            int count = other.inventory.GetItemCountPermanent(item);
            if (count > 0) moves.Add((other.inventory, count));
        }
        if (moves.Count == 0) return;

        // Suppression makes OnGivePermanent pass these gives straight through, so they are neither
        // redirected nor multiplied by the effect level.
        ItemFlow.RunSuppressed(() =>
        {
            for (int i = 0; i < moves.Count; i++)
            {
                (Inventory source, int count) = moves[i];
                if (!source || !owner.inventory) continue;
                source.RemoveItemPermanent(item, count);
                owner.inventory.GiveItemPermanent(item, count);
            }
        });
    }

    private static bool TryGetPlayer(Inventory inventory, out CharacterMaster master)
    {
        master = inventory.GetComponent<CharacterMaster>();
        // Only masters with a player controller count as holders, so items given to monsters are
        // left alone.
        return master && master.playerCharacterMasterController;
    }

    private static bool IsClaimable(ItemIndex itemIndex)
    {
        ItemDef def = ItemCatalog.GetItemDef(itemIndex);
        // Hidden items and items without a tier are never claimed.
        return def && !def.hidden && def.tier != ItemTier.NoTier;
    }

    // The id can be empty for a master that has not networked yet.
    private static void Remember(ItemIndex item, CharacterMaster master)
    {
        Owners[item] = master;
        if (master && !master.netId.IsEmpty()) OwnerIds[item] = master.netId;
    }

    private static void RegisterHandlers()
    {
        if (_handlersRegistered) return;
        // Registers the server handler and one for every client that already exists; clients made
        // later get theirs from OnStartClient.
        NetworkServer.RegisterHandler(OwnerMessageId, OnOwnerMessage);
        if (NetworkClient.allClients != null)
            foreach (NetworkClient client in NetworkClient.allClients) client.RegisterHandler(OwnerMessageId, OnOwnerMessage);
        _handlersRegistered = true;
    }

    // Clients started later need the handler too.
    private static void OnStartClient(On.RoR2.Networking.NetworkManagerSystem.orig_OnStartClient orig, RoR2.Networking.NetworkManagerSystem self, NetworkClient client)
    {
        orig(self, client);
        client?.RegisterHandler(OwnerMessageId, OnOwnerMessage);
    }

    // A player joining mid-run is sent the current owners.
    private static void OnUserAdded(On.RoR2.Run.orig_OnUserAdded orig, Run self, NetworkUser user)
    {
        orig(self, user);
        if (NetworkServer.active && user && user.connectionToClient != null)
            PublishOwners(user.connectionToClient.connectionId);
    }

    private static void PublishOwners(int? connectionId = null)
    {
        if (!NetworkServer.active) return;
        var message = new OwnerMessage();
        foreach (var pair in OwnerIds)
        {
            message.Items.Add((int) pair.Key);
            message.Owners.Add(pair.Value);
        }
        if (connectionId.HasValue) NetworkServer.SendToClient(connectionId.Value, OwnerMessageId, message);
        else NetworkServer.SendToAll(OwnerMessageId, message);
    }

    // Stored as network ids rather than masters since a master does not survive the round trip.
    private static void OnOwnerMessage(NetworkMessage message)
    {
        // The server keeps the authoritative map, so it ignores these messages.
        if (message == null || NetworkServer.active) return;
        var decoded = message.ReadMessage<OwnerMessage>();
        Owners.Clear();
        OwnerIds.Clear();
        // Each message replaces the whole map, and the shorter list bounds the loop in case the
        // two lengths differ.
        int count = Math.Min(decoded.Items.Count, decoded.Owners.Count);
        for (int i = 0; i < count; i++) OwnerIds[(ItemIndex) decoded.Items[i]] = decoded.Owners[i];
    }
}
