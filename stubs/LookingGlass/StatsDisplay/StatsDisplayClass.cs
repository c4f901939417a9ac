// Stand-in for the LookingGlass overlay's stats panel: builds the viewed body's stat lines as rich text.
// Host side: set cachedUserBody (and scoreBoardOpen), then call RefreshStatsText() as the panel would.
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using RoR2;

namespace LookingGlass.StatsDisplay
{
    public class StatsDisplayClass
    {
        /// <summary>True while the scoreboard is held open; the panel then lists more stats.</summary>
        public static bool scoreBoardOpen;

        /// <summary>The body whose stats the panel shows (the local player's).</summary>
        public static CharacterBody cachedUserBody;

        /// <summary>The text the panel currently shows.</summary>
        public static string statsText = "";

        /// <summary>Rebuilds the panel's text, as the overlay does each time it refreshes.</summary>
        public static string RefreshStatsText()
        {
            statsText = GenerateStatsText();
            return statsText;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string GenerateStatsText()
        {
            CharacterBody body = cachedUserBody;
            if (!body)
            {
                return "";
            }

            StringBuilder text = new StringBuilder("<size=115%>Stats</size>");
            Line(text, "Damage", Number(body.damage), "cIsDamage");
            Line(text, "Attack Speed", Number(body.attackSpeed), "cIsDamage");
            Line(text, "Crit Chance", Number(body.crit) + "%", "cIsDamage");
            Line(text, "Armor", Number(body.armor), "cIsHealing");
            Line(text, "Regen", Number(body.regen), "cIsHealing");
            Line(text, "Speed", Number(body.moveSpeed), "cIsUtility");
            Line(text, "Jumps", Number(body.maxJumpCount), "cIsUtility");
            if (scoreBoardOpen)
            {
                Line(text, "Health", Number(body.maxHealth), "cIsHealing");
                Line(text, "Shield", Number(body.maxShield), "cIsHealing");
                Line(text, "Bleed Chance", Number(body.bleedChance) + "%", "cIsDamage");
                Line(text, "Jump Power", Number(body.jumpPower), "cIsUtility");
                Line(text, "Luck", Number(body.master ? body.master.luck : 0f), "cIsUtility");
            }

            return text.ToString();
        }

        private static void Line(StringBuilder text, string name, string value, string style)
            => text.Append('\n').Append(name).Append(": <style=").Append(style).Append('>').Append(value).Append("</style>");

        private static string Number(float value) => value.ToString("0.##", CultureInfo.InvariantCulture);
    }
}
