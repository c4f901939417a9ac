// Stand-in for the game's run: the one live run (stage count, run clock, drop lists), its
// start/destroy/game-over events, and the hooked AdvanceStage and OnUserAdded.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public class Run : MonoBehaviour
    {
        public static Run instance { get; private set; }

        public static event Action<Run> onRunStartGlobal;

        public static event Action<Run> onRunDestroyGlobal;

        public static event Action<Run, GameEndingDef> onServerGameOver;

        public static event Action<Run, RunReport> onClientGameOverGlobal;

        /// <summary>Stages cleared so far: 0 on the first stage.</summary>
        public int stageClearCount;

        /// <summary>Fixed-step time since the run began.</summary>
        public float fixedTime;

        /// <summary>While true the run stopwatch does not advance.</summary>
        public bool isRunStopwatchPaused;

        /// <summary>The scene the last AdvanceStage moved to.</summary>
        public SceneDef nextStageScene;

        public List<PickupIndex> availableTier1DropList = new List<PickupIndex>();

        public List<PickupIndex> availableTier2DropList = new List<PickupIndex>();

        public List<PickupIndex> availableTier3DropList = new List<PickupIndex>();

        public List<PickupIndex> availableBossDropList = new List<PickupIndex>();

        public List<PickupIndex> availableLunarItemDropList = new List<PickupIndex>();

        private float _runStopwatch;

        private bool _started;

        public bool isGameOverServer { get; private set; }

        public GameEndingDef gameOverEnding { get; private set; }

        public float GetRunStopwatch() => _runStopwatch;

        /// <summary>Moves the run on to the next stage (the game then loads that scene).</summary>
        public void AdvanceStage(SceneDef nextScene) => On.RoR2.Run.AdvanceStage_Chain(AdvanceStageOrig)(this, nextScene);

        private static void AdvanceStageOrig(Run self, SceneDef nextScene)
        {
            self.stageClearCount++;
            self.nextStageScene = nextScene;
        }

        /// <summary>Called for each network user that joins the run.</summary>
        public void OnUserAdded(NetworkUser user) => On.RoR2.Run.OnUserAdded_Chain(OnUserAddedOrig)(this, user);

        private static void OnUserAddedOrig(Run self, NetworkUser user)
        {
            if (user && !self._users.Contains(user))
            {
                self._users.Add(user);
            }
        }

        private readonly List<NetworkUser> _users = new List<NetworkUser>();

        private readonly HashSet<NetworkUser> _offeredUsers = new HashSet<NetworkUser>();

        /// <summary>The users added to this run, in order of joining.</summary>
        public IReadOnlyList<NetworkUser> users => _users;

        /// <summary>Players taking part: the users added to this run.</summary>
        public int participatingPlayerCount => _users.Count;

        /// <summary>Ends the run on the server: fires onServerGameOver, then the client-side game over.</summary>
        public void BeginGameOver(GameEndingDef gameEndingDef)
        {
            if (isGameOverServer)
            {
                return;
            }

            isGameOverServer = true;
            gameOverEnding = gameEndingDef;
            isRunStopwatchPaused = true;
            if (NetworkServer.active)
            {
                onServerGameOver?.Invoke(this, gameEndingDef);
            }

            if (NetworkClient.active || NetworkServer.active)
            {
                onClientGameOverGlobal?.Invoke(this, new RunReport { gameEnding = gameEndingDef, stageClearCount = stageClearCount });
            }
        }

        private void OnEnable()
        {
            instance = this;
        }

        private void Start()
        {
            if (_started)
            {
                return;
            }

            _started = true;
            BuildDropTable();
            AddNewUsers();
            onRunStartGlobal?.Invoke(this);
        }

        /// <summary>
        /// Fills the drop lists from the pickup catalog (droppable, not hidden items by tier),
        /// unless the host side filled them already.
        /// </summary>
        private void BuildDropTable()
        {
            if (availableTier1DropList.Count + availableTier2DropList.Count + availableTier3DropList.Count +
                availableBossDropList.Count + availableLunarItemDropList.Count > 0)
            {
                return;
            }

            foreach (PickupDef pickup in PickupCatalog.allPickups)
            {
                ItemDef item = pickup != null ? ItemCatalog.GetItemDef(pickup.itemIndex) : null;
                if (!item || item.hidden)
                {
                    continue;
                }

                switch (item.tier)
                {
                    case ItemTier.Tier1:
                        availableTier1DropList.Add(pickup.pickupIndex);
                        break;
                    case ItemTier.Tier2:
                        availableTier2DropList.Add(pickup.pickupIndex);
                        break;
                    case ItemTier.Tier3:
                        availableTier3DropList.Add(pickup.pickupIndex);
                        break;
                    case ItemTier.Boss:
                        availableBossDropList.Add(pickup.pickupIndex);
                        break;
                    case ItemTier.Lunar:
                        availableLunarItemDropList.Add(pickup.pickupIndex);
                        break;
                }
            }
        }

        /// <summary>On the server, every network user not yet in the run joins it through OnUserAdded.</summary>
        private void AddNewUsers()
        {
            if (!NetworkServer.active)
            {
                return;
            }

            foreach (NetworkUser user in NetworkUser.readOnlyInstancesList)
            {
                if (user && _offeredUsers.Add(user))
                {
                    OnUserAdded(user);
                }
            }
        }

        private void FixedUpdate()
        {
            if (_started)
            {
                AddNewUsers();
            }

            fixedTime += Time.fixedDeltaTime;
            if (!isRunStopwatchPaused)
            {
                _runStopwatch += Time.fixedDeltaTime;
            }
        }

        private void OnDisable()
        {
            if (instance == this)
            {
                instance = null;
            }
        }

        private void OnDestroy()
        {
            if (instance == this)
            {
                instance = null;
            }

            onRunDestroyGlobal?.Invoke(this);
        }

        /// <summary>A point on the run's fixed-time clock.</summary>
        public struct FixedTimeStamp
        {
            public readonly float t;

            public FixedTimeStamp(float t)
            {
                this.t = t;
            }

            public static FixedTimeStamp now => new FixedTimeStamp(instance ? instance.fixedTime : 0f);

            public float timeSince => (instance ? instance.fixedTime : 0f) - t;

        }
    }
}

namespace On.RoR2
{
    public static class Run
    {
        public delegate void orig_AdvanceStage(global::RoR2.Run self, global::RoR2.SceneDef nextScene);

        public delegate void hook_AdvanceStage(orig_AdvanceStage orig, global::RoR2.Run self, global::RoR2.SceneDef nextScene);

        public static event hook_AdvanceStage AdvanceStage;

        internal static orig_AdvanceStage AdvanceStage_Chain(orig_AdvanceStage orig) => HookChain.Build(AdvanceStage, orig);

        public delegate void orig_OnUserAdded(global::RoR2.Run self, global::RoR2.NetworkUser user);

        public delegate void hook_OnUserAdded(orig_OnUserAdded orig, global::RoR2.Run self, global::RoR2.NetworkUser user);

        public static event hook_OnUserAdded OnUserAdded;

        internal static orig_OnUserAdded OnUserAdded_Chain(orig_OnUserAdded orig) => HookChain.Build(OnUserAdded, orig);
    }
}
