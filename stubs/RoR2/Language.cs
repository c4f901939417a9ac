// Stand-in for the game's localisation: a language is a plain token table the host side fills;
// GetLocalizedStringByToken (hooked) looks a token up, and an unknown token comes back as itself.
using System.Collections.Generic;

namespace RoR2
{
    public class Language
    {
        public Language(string name)
        {
            this.name = name;
        }

        /// <summary>The language strings resolve in; English unless the host side sets another.</summary>
        public static Language currentLanguage { get; set; } = new Language("en");

        public string name { get; }

        /// <summary>The token table (token -> text), filled by the host side as the game loads its language files.</summary>
        public Dictionary<string, string> stringsByToken { get; } = new Dictionary<string, string>();

        public string GetLocalizedStringByToken(string token) =>
            On.RoR2.Language.GetLocalizedStringByToken_Chain(GetLocalizedStringByTokenOrig)(this, token);

        private static string GetLocalizedStringByTokenOrig(Language self, string token)
        {
            if (token != null && self.stringsByToken.TryGetValue(token, out string value))
            {
                return value;
            }

            return token;
        }

        public static string GetString(string token) =>
            currentLanguage != null ? currentLanguage.GetLocalizedStringByToken(token) : token;
    }
}

namespace On.RoR2
{
    public static class Language
    {
        public delegate string orig_GetLocalizedStringByToken(global::RoR2.Language self, string token);

        public delegate string hook_GetLocalizedStringByToken(orig_GetLocalizedStringByToken orig, global::RoR2.Language self, string token);

        public static event hook_GetLocalizedStringByToken GetLocalizedStringByToken;

        internal static orig_GetLocalizedStringByToken GetLocalizedStringByToken_Chain(orig_GetLocalizedStringByToken orig) => HookChain.Build(GetLocalizedStringByToken, orig);
    }
}
