/*
 * Pays players gold over time while the Investment artifact is active on the server, and removes
 * the normal gold sources. FixedUpdateTick adds each fixed step to two timers. It pays
 * level-scaled income in whole seconds and a percent-of-held-gold interest every configured
 * interval. Both payments go through Grant, which clamps to the money limit and records the new
 * total in SnapTo. The MoneyText hook then reads SnapTo to jump the HUD figure instead of counting
 * up. Bind must run before RegisterSettings, because the sliders wrap the entries Bind creates.
 */
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using RiskOfOptions;
using RiskOfOptions.Options;
using RiskOfOptions.OptionConfigs;
using RoR2;
using RoR2.UI;
using UnityEngine;
using UnityEngine.Networking;

namespace GalvoLia;

internal static class InvestmentArtifact
{
    // Shape of payment, not a tunable: how often income is granted.
    private const float IncomeInterval = 1f;

    /// <summary>
    /// Created by Bind; every reader falls back to the defaults 1, 5 and 30 while these are still
    /// null.
    /// </summary>
    private static ConfigEntry<float> _perLevel;
    private static ConfigEntry<float> _interestPercent;
    private static ConfigEntry<float> _interestInterval;

    // Masters whose HUD gold display should jump straight to the granted total.
    private static readonly Dictionary<CharacterMaster, int> SnapTo = new Dictionary<CharacterMaster, int>();

    /// <summary>
    /// Handles to MoneyText's non-public displayAmount and updateTimer fields, looked up on first
    /// use by SetDisplay or DisplayOf and left null if the lookup finds nothing.
    /// </summary>
    private static FieldInfo _displayAmount;
    private static FieldInfo _updateTimer;

    /// <summary>
    /// Seconds banked toward the next income tick and the next interest payment; the fractional
    /// remainder carries across fixed steps until paid or reset.
    /// </summary>
    private static float _incomeTimer;
    private static float _interestTimer;

    /// <summary>
    /// The acceptable ranges keep gold per level and interest percent within 0–100 and the interval
    /// within 1–300 seconds, so the interval used as a divisor in FixedUpdateTick is at least 1.
    /// </summary>
    public static void Bind(ConfigFile config)
    {
        _perLevel = config.Bind("Investment", "GoldPerLevel", 1f,
            new ConfigDescription("Gold paid each second for each character level. Doubled artifacts double this.",
                new AcceptableValueRange<float>(0f, 100f)));
        _interestPercent = config.Bind("Investment", "InterestPercent", 5f,
            new ConfigDescription("Percent of held gold paid as interest. Doubled artifacts double this.",
                new AcceptableValueRange<float>(0f, 100f)));
        _interestInterval = config.Bind("Investment", "InterestInterval", 30f,
            new ConfigDescription("Seconds between interest payments.", new AcceptableValueRange<float>(1f, 300f)));
    }

    /// <summary>
    /// Slider bounds repeat the config ranges, so the menu offers only values the entries accept.
    /// </summary>
    public static void RegisterSettings()
    {
        ModSettingsManager.AddOption(new StepSliderOption(_perLevel,
            new StepSliderConfig
            {
                min = 0f, max = 100f, increment = 1f, FormatString = "{0:0}",
                name = "Gold per level",
                description = "Gold paid each second for each character level. Doubled artifacts double this.",
                category = "Investment"
            }));
        ModSettingsManager.AddOption(new StepSliderOption(_interestPercent,
            new StepSliderConfig
            {
                min = 0f, max = 100f, increment = 0.5f, FormatString = "{0:0.0}%",
                name = "Interest",
                description = "Percent of held gold paid as interest. Doubled artifacts double this.",
                category = "Investment"
            }));
        ModSettingsManager.AddOption(new StepSliderOption(_interestInterval,
            new StepSliderConfig
            {
                min = 1f, max = 300f, increment = 1f, FormatString = "{0:0}s",
                name = "Interest interval",
                description = "Seconds between interest payments.",
                category = "Investment"
            }));
    }

    public static void Hooks()
    {
        On.RoR2.DeathRewards.OnKilledServer += OnKilledServer;
        On.RoR2.ConvertPlayerMoneyToExperience.FixedUpdate += OnConvertMoney;
        On.RoR2.UI.MoneyText.Update += OnMoneyText;
    }

    /// <summary>
    /// Besides removing the hooks, timers and pending snaps are reset so a later Hooks starts with
    /// no banked time.
    /// </summary>
    public static void Unhooks()
    {
        On.RoR2.DeathRewards.OnKilledServer -= OnKilledServer;
        On.RoR2.ConvertPlayerMoneyToExperience.FixedUpdate -= OnConvertMoney;
        On.RoR2.UI.MoneyText.Update -= OnMoneyText;
        _incomeTimer = 0f;
        _interestTimer = 0f;
        SnapTo.Clear();
    }

    /// <summary>
    /// Each call adds Time.fixedDeltaTime to both timers, so each call stands for one fixed step;
    /// clients return at once and never pay.
    /// </summary>
    public static void FixedUpdateTick()
    {
        if (!NetworkServer.active) return;
        int effectLevel = ArtifactRegistry.GetEffectLevel(ArtifactRegistry.Investment);
        if (effectLevel <= 0)
        {
            // Dropping to zero would otherwise bank a partial tick for the next one.
            _incomeTimer = 0f;
            _interestTimer = 0f;
            SnapTo.Clear();
            return;
        }
        float step = Time.fixedDeltaTime;
        _incomeTimer += step;
        _interestTimer += step;

        // Whole ticks only, paying the accumulated remainder matches the gold/sec within one second.
        if (_incomeTimer >= IncomeInterval)
        {
            // Example: a timer of 2.3 pays 2 seconds in one call and keeps 0.3 toward the next
            // tick.
            int seconds = Mathf.FloorToInt(_incomeTimer / IncomeInterval);
            _incomeTimer -= seconds * IncomeInterval;
            PayIncome(effectLevel, seconds);
        }
        // Null only if Bind has not run, in which case the default of 30 seconds applies.
        float interestInterval = _interestInterval != null ? _interestInterval.Value : 30f;
        if (_interestTimer >= interestInterval)
        {
            // Example: 65 banked seconds with a 30 second interval gives 2 separate payments, each
            // taken on the balance left by the previous one, and 5 seconds carry over.
            int payments = Mathf.FloorToInt(_interestTimer / interestInterval);
            _interestTimer -= payments * interestInterval;
            for (int i = 0; i < payments; i++) PayInterest(effectLevel);
        }
    }

    /// <summary>
    /// For kills of non-player bodies on the server while the artifact is active, goldReward is
    /// zeroed before the original runs, so those kills pay no gold; every other case calls the
    /// original unchanged.
    /// </summary>
    private static void OnKilledServer(On.RoR2.DeathRewards.orig_OnKilledServer orig, DeathRewards self, DamageReport damageReport)
    {
        if (ArtifactRegistry.GetEffectLevel(ArtifactRegistry.Investment) <= 0 || !NetworkServer.active || !self)
        {
            orig(self, damageReport);
            return;
        }
        // Falls back to looking up the body component when the cached characterBody reference is
        // missing.
        CharacterBody body = self.characterBody ? self.characterBody : self.GetComponent<CharacterBody>();
        if (!body || body.isPlayerControlled)
        {
            // Leave player rewards intact.
            orig(self, damageReport);
            return;
        }
        if (self.goldReward != 0) self.goldReward = 0; // mutate rather than skip so nothing downstream sees a pending reward
        orig(self, damageReport);
    }

    /// <summary>
    /// While the artifact is active on the server, the converter component is destroyed on its
    /// first update instead of running, so it never acts on the player's money.
    /// </summary>
    private static void OnConvertMoney(On.RoR2.ConvertPlayerMoneyToExperience.orig_FixedUpdate orig, ConvertPlayerMoneyToExperience self)
    {
        if (ArtifactRegistry.GetEffectLevel(ArtifactRegistry.Investment) > 0 && NetworkServer.active && self)
        {
            UnityEngine.Object.Destroy(self);
            return;
        }
        orig(self);
    }

    /// <summary>
    /// Only players with a living body are paid. Example: body level 5.7 floors to 5, and with 1
    /// gold per level, effect level 2 and 1 second this pays 10.
    /// </summary>
    private static void PayIncome(int effectLevel, int seconds)
    {
        if (seconds <= 0) return;
        foreach (PlayerCharacterMasterController player in PlayerCharacterMasterController.instances)
        {
            CharacterMaster master = player ? player.master : null;
            if (!master || !master.hasBody) continue;
            CharacterBody body = master.GetBody();
            // A dead player gets nothing until they respawn.
            if (!body || !body.healthComponent || !body.healthComponent.alive) continue;
            int level = Mathf.FloorToInt(body.level);
            if (level < 1) level = 1;
            float perLevel = _perLevel != null ? _perLevel.Value : 1f;
            // Multiplying by seconds lets one call pay for several missed ticks at once.
            long amount = Mathf.FloorToInt(level * perLevel * effectLevel * seconds);
            Grant(master, amount);
        }
    }

    /// <summary>
    /// Example: 5 percent at effect level 1 gives 0.05, so 1000 held gold earns 50. Unlike income,
    /// no body or alive check applies, but players holding zero gold are skipped.
    /// </summary>
    private static void PayInterest(int effectLevel)
    {
        float percent = (_interestPercent != null ? _interestPercent.Value : 5f) / 100f * effectLevel;
        foreach (PlayerCharacterMasterController player in PlayerCharacterMasterController.instances)
        {
            CharacterMaster master = player ? player.master : null;
            if (!master || master.money == 0u) continue;
            Grant(master, Mathf.FloorToInt(master.money * percent));
        }
    }

    /// <summary>
    /// Example: with money 5 below the uint maximum, a grant of 10 is cut to 5; a grant of zero or
    /// less, or no room left, gives nothing.
    /// </summary>
    private static void Grant(CharacterMaster master, long amount)
    {
        if (!master || amount <= 0) return;
        // Clamp so the total never goes past what the money counter can hold.
        long room = (long)uint.MaxValue - master.money;
        if (amount > room) amount = room;
        if (amount <= 0) return;
        master.GiveMoney((uint)amount, false);
        // The post-grant total tells the HUD hook which value to snap to once the displayed target
        // reaches it.
        SnapTo[master] = (int)master.money;
    }

    // On the server a granted master's display jumps to the new total once it arrives; on clients
    // any rise is shown at once. The vanilla Update then runs as usual.
    private static void OnMoneyText(On.RoR2.UI.MoneyText.orig_Update orig, MoneyText self)
    {
        if (self && ArtifactRegistry.GetEffectLevel(ArtifactRegistry.Investment) > 0)
        {
            if (NetworkServer.active)
            {
                CharacterMaster master = MasterFor(self);
                // The snap waits until targetValue has reached the recorded total; the entry is
                // then removed, so later rises animate normally.
                if (master && SnapTo.TryGetValue(master, out int grantedTotal) && self.targetValue >= grantedTotal)
                {
                    SetDisplay(self, self.targetValue);
                    SnapTo.Remove(master);
                }
            }
            else if (self.targetValue > DisplayOf(self))
            {
                // Covers spawn refresh and resync too, whichever way targetValue got there.
                SetDisplay(self, self.targetValue);
            }
        }
        orig(self);
    }

    /// <summary>
    /// Linear scan of live HUDs; returns null when no HUD shows this text, and the server branch
    /// then does nothing.
    /// </summary>
    private static CharacterMaster MasterFor(MoneyText text)
    {
        foreach (HUD hud in HUD.readOnlyInstanceList)
        {
            if (hud && hud.moneyText == text)
                return hud.targetMaster;
        }
        return null;
    }

    /// <summary>
    /// Resetting updateTimer along with displayAmount; either field is skipped if its lookup
    /// failed.
    /// </summary>
    private static void SetDisplay(MoneyText text, int value)
    {
        if (_displayAmount == null)
        {
            BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic;
            _displayAmount = typeof(MoneyText).GetField("displayAmount", flags);
            _updateTimer = typeof(MoneyText).GetField("updateTimer", flags);
        }
        _displayAmount?.SetValue(text, value);
        _updateTimer?.SetValue(text, 0f);
    }

    /// <summary>
    /// When the field is missing this returns targetValue, so the client comparison in OnMoneyText
    /// is false and nothing snaps.
    /// </summary>
    private static int DisplayOf(MoneyText text)
    {
        if (_displayAmount == null)
        {
            BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic;
            _displayAmount = typeof(MoneyText).GetField("displayAmount", flags);
            _updateTimer = typeof(MoneyText).GetField("updateTimer", flags);
        }
        return _displayAmount != null ? (int)_displayAmount.GetValue(text) : text.targetValue;
    }
}
