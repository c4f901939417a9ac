/*
 * On the server, during the first stage and only within a short window after the run starts, each
 * participating player is matched to another player whose viewpoint they will watch. The resulting
 * viewer-to-target map is broadcast to clients in a custom network message, and each client
 * replaces its copy when the message arrives. Every late update, each local player's camera rig is
 * pointed at the assigned target's body, or at the last body seen for them, and spectate controls
 * are skipped while the camera is locked. The map and cached bodies are cleared when a run starts
 * or ends and on unhook. FixedUpdateTick and LateUpdateTick must be driven from outside each
 * frame.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using RoR2;
using RoR2.CameraModes;
using RoR2.Networking;
using UnityEngine;
using UnityEngine.Networking;

namespace GalvoLia;

internal static class CooperationArtifact
{
    /// <summary>
    /// Both the server and client handlers are registered under this id, so all peers must agree on
    /// it.
    /// </summary>
    private const short AssignMessageId = 24147;
    // Seconds after the run starts during which viewpoints can still be assigned.
    private const float AssignWindow = 20f;

    /// <summary>
    /// Maps each viewer's netId to the netId of the player they watch. On the server Assign fills
    /// it; on clients OnAssignMessage replaces it wholesale. LateUpdateTick does nothing while it
    /// is empty.
    /// </summary>
    private static readonly Dictionary<NetworkInstanceId, NetworkInstanceId> Assignment = new Dictionary<NetworkInstanceId, NetworkInstanceId>();
    /// <summary>
    /// Last body GameObject seen for each viewer's target, used as a fallback while the target has
    /// no body.
    /// </summary>
    private static readonly Dictionary<NetworkInstanceId, GameObject> Held = new Dictionary<NetworkInstanceId, GameObject>();
    /// <summary>
    /// Scratch lists reused on every call to avoid allocations; their contents are meaningless
    /// between calls.
    /// </summary>
    private static readonly List<NetworkUser> Players = new List<NetworkUser>();
    private static readonly List<NetworkInstanceId> Sources = new List<NetworkInstanceId>();
    private static readonly List<NetworkInstanceId> Targets = new List<NetworkInstanceId>();

    /// <summary>
    /// Never reset by Clear, so handlers are registered at most once however often RegisterHandlers
    /// runs.
    /// </summary>
    private static bool _handlersRegistered;
    /// <summary>
    /// Set once viewpoints are assigned or the window has passed, which stops FixedUpdateTick from
    /// assigning again during this run.
    /// </summary>
    private static bool _assigned;
    /// <summary>
    /// Time.time deadline for assignment, set in OnRunStart.
    /// </summary>
    private static float _giveUpAt;

    public static void Hooks()
    {
        On.RoR2.CameraRigControllerSpectateControls.Update += OnSpectateControls;
        On.RoR2.Run.OnUserAdded += OnUserAdded;
        On.RoR2.Networking.NetworkManagerSystem.OnStartClient += OnStartClient;

        Run.onRunStartGlobal += OnRunStart;
        Run.onRunDestroyGlobal += OnRunDestroy;

        RegisterHandlers();
    }

    public static void Unhooks()
    {
        On.RoR2.CameraRigControllerSpectateControls.Update -= OnSpectateControls;
        On.RoR2.Run.OnUserAdded -= OnUserAdded;
        On.RoR2.Networking.NetworkManagerSystem.OnStartClient -= OnStartClient;

        Run.onRunStartGlobal -= OnRunStart;
        Run.onRunDestroyGlobal -= OnRunDestroy;

        // Cameras are released before Clear, so rigs left with doNotOverrideCameraState set are
        // handed back first.
        ReleaseCameras();
        Clear();
    }

    public static void FixedUpdateTick()
    {
        // Only the server assigns; clients learn the result through the network message.
        if (!NetworkServer.active || _assigned)
        {
            return;
        }
        if (ArtifactRegistry.GetEffectLevel(ArtifactRegistry.Cooperation) <= 0)
        {
            return;
        }
        // Assignment only happens on the first stage, within the window after the run starts.
        if (!Run.instance || Run.instance.stageClearCount > 0 || Time.time > _giveUpAt)
        {
            // Marking the work done ends the checks, so a run that misses the window gets no
            // assignment at all.
            _assigned = true;
            return;
        }

        CollectPlayers();
        // One player cannot watch anyone else. The check repeats every tick until the window
        // closes, so a second player who becomes eligible in time still gets paired.
        if (Players.Count < 2)
        {
            return;
        }
        Assign();
    }

    public static void LateUpdateTick()
    {
        if (Assignment.Count == 0)
        {
            return;
        }
        // Only cameras of players local to this machine are touched.
        ReadOnlyCollection<NetworkUser> locals = NetworkUser.readOnlyLocalPlayersList;
        for (int i = 0; i < locals.Count; i++)
        {
            ApplyCamera(locals[i]);
        }
    }

    private static void OnRunStart(Run run)
    {
        Clear();
        _assigned = false;
        // For example, a run starting at Time.time 100 can assign viewpoints until 120.
        _giveUpAt = Time.time + AssignWindow;
        RegisterHandlers();
    }

    private static void OnRunDestroy(Run run)
    {
        ReleaseCameras();
        Clear();
    }

    private static void Clear()
    {
        Assignment.Clear();
        Held.Clear();
        _assigned = false;
    }

    private static void CollectPlayers()
    {
        Players.Clear();
        ReadOnlyCollection<NetworkUser> all = NetworkUser.readOnlyInstancesList;
        for (int i = 0; i < all.Count; i++)
        {
            NetworkUser user = all[i];
            // Only participating users with a master and a real network id can be paired or looked
            // up later.
            if (user && user.isParticipating && user.master && !user.netId.IsEmpty())
            {
                Players.Add(user);
            }
        }
    }

    // A random shuffle; anyone left watching themselves is swapped with the next slot,
    // so nobody ends up with their own viewpoint.
    private static void Assign()
    {
        Sources.Clear();
        Targets.Clear();
        for (int i = 0; i < Players.Count; i++)
        {
            NetworkInstanceId id = Players[i].netId;
            Sources.Add(id);
            Targets.Add(id);
        }

        // Fisher–Yates shuffle; the integer Random.Range excludes its upper bound, so j lies in
        // 0..i.
        for (int i = Targets.Count - 1; i > 0; i--)
        {
            int j = Random.Range(0, i + 1);
            NetworkInstanceId swap = Targets[i];
            Targets[i] = Targets[j];
            Targets[j] = swap;
        }

        // Example: Sources [A,B,C] and shuffled Targets [A,C,B]. At i=0, A watches A, so slots 0
        // and 1 swap to give [C,A,B]. Slots 1 and 2 then differ from their sources.
        for (int i = 0; i < Targets.Count; i++)
        {
            if (Targets[i] != Sources[i])
            {
                continue;
            }
            int other = (i + 1) % Targets.Count;
            NetworkInstanceId swap = Targets[i];
            Targets[i] = Targets[other];
            Targets[other] = swap;
        }

        Assignment.Clear();
        for (int i = 0; i < Sources.Count; i++)
        {
            Assignment[Sources[i]] = Targets[i];
        }

        _assigned = true;
        // A null connection id means the map goes to every client.
        SendAssignment(null);
        Chat.SendBroadcastChat(new Chat.SimpleChatMessage { baseToken = "<color=#59ccbf>Artifact of Cooperation</color> assigned viewpoints." });
    }

    private static void ApplyCamera(NetworkUser viewer)
    {
        NetworkInstanceId targetId;
        if (!viewer || viewer.netId.IsEmpty() || !Assignment.TryGetValue(viewer.netId, out targetId))
        {
            return;
        }

        CameraRigController rig = viewer.cameraRigController;
        if (!rig)
        {
            return;
        }

        NetworkUser target = FindUser(targetId);
        // Once both viewer and target are down, there is nothing to follow, so normal camera
        // control resumes and the cached body is dropped.
        if (IsDown(viewer) && IsDown(target))
        {
            rig.doNotOverrideCameraState = false;
            Held.Remove(viewer.netId);
            return;
        }

        GameObject body = BodyObject(target);
        if (body)
        {
            // Caching the body lets the camera keep following it if the target later loses its
            // body.
            Held[viewer.netId] = body;
            rig.doNotOverrideCameraState = false;
            rig.nextTarget = body;
            rig.cameraMode = CameraModePlayerBasic.playerBasic;
            return;
        }

        // Target has no body right now — keep watching the last body seen for them.
        GameObject lastBody;
        if (Held.TryGetValue(viewer.netId, out lastBody) && lastBody)
        {
            rig.doNotOverrideCameraState = false;
            rig.nextTarget = lastBody;
            rig.cameraMode = CameraModePlayerBasic.playerBasic;
            return;
        }

        // With neither a live nor a remembered body, the rig stays flagged until a body appears or
        // ReleaseCameras clears the flag.
        rig.doNotOverrideCameraState = true;
    }

    // Skip the spectate controls while the camera is locked to the assigned player.
    private static void OnSpectateControls(On.RoR2.CameraRigControllerSpectateControls.orig_Update orig, CameraRigControllerSpectateControls self)
    {
        // self may be null; a null rig is treated as not locked.
        CameraRigController rig = self ? self.GetComponent<CameraRigController>() : null;
        if (IsLocked(rig))
        {
            return;
        }
        orig(self);
    }

    /// <summary>
    /// Uses the same rule as ApplyCamera: locked unless both viewer and target are down. A target
    /// that has left gives a null FindUser result, which IsDown treats as down.
    /// </summary>
    private static bool IsLocked(CameraRigController rig)
    {
        NetworkUser viewer = rig ? rig.viewer : null;
        NetworkInstanceId targetId;
        if (!viewer || viewer.netId.IsEmpty() || !Assignment.TryGetValue(viewer.netId, out targetId))
        {
            return false;
        }
        return !IsDown(viewer) || !IsDown(FindUser(targetId));
    }

    private static void ReleaseCameras()
    {
        ReadOnlyCollection<NetworkUser> locals = NetworkUser.readOnlyLocalPlayersList;
        if (locals == null)
        {
            return;
        }
        for (int i = 0; i < locals.Count; i++)
        {
            CameraRigController rig = locals[i] ? locals[i].cameraRigController : null;
            if (rig)
            {
                rig.doNotOverrideCameraState = false;
            }
        }
    }

    private static GameObject BodyObject(NetworkUser user)
    {
        CharacterBody body = user && user.master ? user.master.GetBody() : null;
        return body ? body.gameObject : null;
    }

    /// <summary>
    /// A missing user, master, body or health component counts as down, as does a dead body.
    /// </summary>
    private static bool IsDown(NetworkUser user)
    {
        CharacterMaster master = user ? user.master : null;
        if (!master || !master.hasBody)
        {
            return true;
        }
        CharacterBody body = master.GetBody();
        return !body || !body.healthComponent || !body.healthComponent.alive;
    }

    /// <summary>
    /// Linear scan; returns null once the user has left.
    /// </summary>
    private static NetworkUser FindUser(NetworkInstanceId id)
    {
        ReadOnlyCollection<NetworkUser> all = NetworkUser.readOnlyInstancesList;
        for (int i = 0; i < all.Count; i++)
        {
            NetworkUser user = all[i];
            if (user && user.netId.Equals(id))
            {
                return user;
            }
        }
        return null;
    }

    private static void RegisterHandlers()
    {
        if (_handlersRegistered)
        {
            return;
        }
        NetworkServer.RegisterHandler(AssignMessageId, OnAssignMessage);
        // This covers clients that exist at the first registration; later clients are handled by
        // OnStartClient.
        if (NetworkClient.allClients != null)
        {
            foreach (NetworkClient client in NetworkClient.allClients)
            {
                client.RegisterHandler(AssignMessageId, OnAssignMessage);
            }
        }
        _handlersRegistered = true;
    }

    private static void OnStartClient(On.RoR2.Networking.NetworkManagerSystem.orig_OnStartClient orig, NetworkManagerSystem self, NetworkClient client)
    {
        orig(self, client);
        client?.RegisterHandler(AssignMessageId, OnAssignMessage);
    }

    // Players joining after the assignment receive the current one.
    private static void OnUserAdded(On.RoR2.Run.orig_OnUserAdded orig, Run self, NetworkUser user)
    {
        orig(self, user);
        // Only the server replies, and only after an assignment exists, sending the map to the new
        // user's connection alone.
        if (!NetworkServer.active || !user || user.connectionToClient == null || Assignment.Count == 0)
        {
            return;
        }
        SendAssignment(user.connectionToClient.connectionId);
    }

    private static void OnAssignMessage(NetworkMessage message)
    {
        // The server ignores the message so its authoritative map is not overwritten by its own
        // broadcast.
        if (message == null || NetworkServer.active)
        {
            return;
        }
        AssignMessage msg = message.ReadMessage<AssignMessage>();
        // The whole map is replaced rather than merged, so entries missing from the message are
        // dropped.
        Assignment.Clear();
        for (int i = 0; i < msg.Viewers.Count; i++)
        {
            Assignment[msg.Viewers[i]] = msg.Targets[i];
        }
    }

    private static void SendAssignment(int? connectionId)
    {
        if (!NetworkServer.active || Assignment.Count == 0)
        {
            return;
        }
        AssignMessage msg = new AssignMessage();
        // Viewers and Targets are filled in parallel, so index i in both lists forms one pair.
        foreach (KeyValuePair<NetworkInstanceId, NetworkInstanceId> pair in Assignment)
        {
            msg.Viewers.Add(pair.Key);
            msg.Targets.Add(pair.Value);
        }
        if (connectionId.HasValue)
        {
            NetworkServer.SendToClient(connectionId.Value, AssignMessageId, msg);
        }
        else
        {
            NetworkServer.SendToAll(AssignMessageId, msg);
        }
    }

    /// <summary>
    /// Wire format: an Int32 count followed by that many pairs of viewer id and target id.
    /// </summary>
    private sealed class AssignMessage : MessageBase
    {
        public readonly List<NetworkInstanceId> Viewers = new List<NetworkInstanceId>();
        public readonly List<NetworkInstanceId> Targets = new List<NetworkInstanceId>();

        public override void Serialize(NetworkWriter writer)
        {
            writer.Write(Viewers.Count);
            for (int i = 0; i < Viewers.Count; i++)
            {
                writer.Write(Viewers[i]);
                writer.Write(Targets[i]);
            }
        }

        public override void Deserialize(NetworkReader reader)
        {
            Viewers.Clear();
            Targets.Clear();
            int count = reader.ReadInt32();
            for (int i = 0; i < count; i++)
            {
                Viewers.Add(reader.ReadNetworkId());
                Targets.Add(reader.ReadNetworkId());
            }
        }
    }
}
