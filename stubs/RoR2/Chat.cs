// Stand-in for the game's chat: messages build their text and are kept, in order, in the local chat
// log (readOnlyLog), which is what a broadcast from the server ends in on every machine.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;

namespace RoR2
{
    /// <summary>
    /// Chat text is built when a message is added, so the log holds finished strings, and every add
    /// or clear raises onChatChanged. Each pickup overload passes its arguments through the
    /// matching event chain in On.RoR2.Chat to a private method, which builds a
    /// PlayerPickupChatMessage, sets the temporary flag or format on it and logs it.
    /// </summary>
    public abstract class ChatMessageBase
    {
        public abstract string ConstructChatString();
    }

    public class SubjectChatMessage : ChatMessageBase
    {
        public GameObject subjectAsCharacterBody;
        public string baseToken = "";

        protected string GetSubjectName() =>
            subjectAsCharacterBody ? Util.GetBestBodyName(subjectAsCharacterBody) : "???";

        public override string ConstructChatString() => GetSubjectName() + " " + Language.GetString(baseToken);
    }

    /// <summary>"Name picked up Item (n)" in the pickup's colour.</summary>
    public class PlayerPickupChatMessage : SubjectChatMessage
    {
        public string pickupToken = "";
        public Color32 pickupColor;
        public uint pickupQuantity = 1;
        public bool isTemporary;
        /// <summary>A format with {0} for the pickup name, else the plain "picked up" line.</summary>
        public string pickupFormat;

        public override string ConstructChatString()
        {
            string hex = pickupColor.r.ToString("X2") + pickupColor.g.ToString("X2") + pickupColor.b.ToString("X2");
            string name = "<color=#" + hex + ">" + Language.GetString(pickupToken) + "</color>";
            string what = string.IsNullOrEmpty(pickupFormat) ? name : string.Format(pickupFormat, name);
            string count = pickupQuantity != 1 ? " (" + pickupQuantity + ")" : "";
            string temporary = isTemporary ? " (temporary)" : "";
            return GetSubjectName() + " picked up " + what + count + temporary + ".";
        }
    }

    public static class Chat
    {
        private static readonly List<string> Log = new List<string>();

        public static readonly ReadOnlyCollection<string> readOnlyLog = Log.AsReadOnly();

        public static event Action onChatChanged;

        public class SimpleChatMessage : ChatMessageBase
        {
            public string baseToken = "";
            public string[] paramTokens;

            public override string ConstructChatString()
            {
                string text = Language.GetString(baseToken);
                if (paramTokens == null || paramTokens.Length == 0)
                {
                    return text;
                }

                var args = new object[paramTokens.Length];
                for (int i = 0; i < paramTokens.Length; i++)
                {
                    args[i] = Language.GetString(paramTokens[i]);
                }

                return string.Format(text, args);
            }
        }

        /// <summary>Sent by the server to everyone; in this one-process game it lands in the local log.</summary>
        public static void SendBroadcastChat(ChatMessageBase message) => AddMessage(message);

        public static void AddMessage(ChatMessageBase message)
        {
            if (message != null)
            {
                AddMessage(message.ConstructChatString());
            }
        }

        public static void AddMessage(string message)
        {
            Log.Add(message ?? "");
            onChatChanged?.Invoke();
        }

        public static void Clear()
        {
            Log.Clear();
            onChatChanged?.Invoke();
        }

        public static void AddPickupMessage(CharacterBody body, string pickupToken, Color32 pickupColor, uint pickupQuantity) =>
            On.RoR2.Chat.AddPickupMessage_CharacterBody_string_Color32_uint_Chain(AddPickupMessageOrig)(body, pickupToken, pickupColor, pickupQuantity);

        private static void AddPickupMessageOrig(CharacterBody body, string pickupToken, Color32 pickupColor, uint pickupQuantity) =>
            AddMessage(PickupMessage(body, pickupToken, pickupColor, pickupQuantity));

        public static void AddPickupMessage(CharacterBody body, string pickupToken, Color32 pickupColor, uint pickupQuantity, bool isTemporary) =>
            On.RoR2.Chat.AddPickupMessage_CharacterBody_string_Color32_uint_bool_Chain(AddPickupMessageTemporaryOrig)(body, pickupToken, pickupColor, pickupQuantity, isTemporary);

        private static void AddPickupMessageTemporaryOrig(CharacterBody body, string pickupToken, Color32 pickupColor, uint pickupQuantity, bool isTemporary)
        {
            PlayerPickupChatMessage message = PickupMessage(body, pickupToken, pickupColor, pickupQuantity);
            message.isTemporary = isTemporary;
            AddMessage(message);
        }

        public static void AddPickupMessage(CharacterBody body, string pickupToken, Color32 pickupColor, uint pickupQuantity, string pickupFormat) =>
            On.RoR2.Chat.AddPickupMessage_CharacterBody_string_Color32_uint_string_Chain(AddPickupMessageFormattedOrig)(body, pickupToken, pickupColor, pickupQuantity, pickupFormat);

        private static void AddPickupMessageFormattedOrig(CharacterBody body, string pickupToken, Color32 pickupColor, uint pickupQuantity, string pickupFormat)
        {
            PlayerPickupChatMessage message = PickupMessage(body, pickupToken, pickupColor, pickupQuantity);
            message.pickupFormat = pickupFormat;
            AddMessage(message);
        }

        private static PlayerPickupChatMessage PickupMessage(CharacterBody body, string pickupToken, Color32 pickupColor, uint pickupQuantity) =>
            new PlayerPickupChatMessage
            {
                subjectAsCharacterBody = body ? body.gameObject : null,
                pickupToken = pickupToken,
                pickupColor = pickupColor,
                pickupQuantity = pickupQuantity,
            };
    }
}

namespace On.RoR2
{
    public static class Chat
    {
        public delegate void orig_AddPickupMessage_CharacterBody_string_Color32_uint(global::RoR2.CharacterBody body, string pickupToken, global::UnityEngine.Color32 pickupColor, uint pickupQuantity);

        public delegate void hook_AddPickupMessage_CharacterBody_string_Color32_uint(orig_AddPickupMessage_CharacterBody_string_Color32_uint orig, global::RoR2.CharacterBody body, string pickupToken, global::UnityEngine.Color32 pickupColor, uint pickupQuantity);

        public static event hook_AddPickupMessage_CharacterBody_string_Color32_uint AddPickupMessage_CharacterBody_string_Color32_uint;

        internal static orig_AddPickupMessage_CharacterBody_string_Color32_uint AddPickupMessage_CharacterBody_string_Color32_uint_Chain(orig_AddPickupMessage_CharacterBody_string_Color32_uint orig) => HookChain.Build(AddPickupMessage_CharacterBody_string_Color32_uint, orig);

        public delegate void orig_AddPickupMessage_CharacterBody_string_Color32_uint_bool(global::RoR2.CharacterBody body, string pickupToken, global::UnityEngine.Color32 pickupColor, uint pickupQuantity, bool isTemporary);

        public delegate void hook_AddPickupMessage_CharacterBody_string_Color32_uint_bool(orig_AddPickupMessage_CharacterBody_string_Color32_uint_bool orig, global::RoR2.CharacterBody body, string pickupToken, global::UnityEngine.Color32 pickupColor, uint pickupQuantity, bool isTemporary);

        public static event hook_AddPickupMessage_CharacterBody_string_Color32_uint_bool AddPickupMessage_CharacterBody_string_Color32_uint_bool;

        internal static orig_AddPickupMessage_CharacterBody_string_Color32_uint_bool AddPickupMessage_CharacterBody_string_Color32_uint_bool_Chain(orig_AddPickupMessage_CharacterBody_string_Color32_uint_bool orig) => HookChain.Build(AddPickupMessage_CharacterBody_string_Color32_uint_bool, orig);

        public delegate void orig_AddPickupMessage_CharacterBody_string_Color32_uint_string(global::RoR2.CharacterBody body, string pickupToken, global::UnityEngine.Color32 pickupColor, uint pickupQuantity, string pickupFormat);

        public delegate void hook_AddPickupMessage_CharacterBody_string_Color32_uint_string(orig_AddPickupMessage_CharacterBody_string_Color32_uint_string orig, global::RoR2.CharacterBody body, string pickupToken, global::UnityEngine.Color32 pickupColor, uint pickupQuantity, string pickupFormat);

        public static event hook_AddPickupMessage_CharacterBody_string_Color32_uint_string AddPickupMessage_CharacterBody_string_Color32_uint_string;

        internal static orig_AddPickupMessage_CharacterBody_string_Color32_uint_string AddPickupMessage_CharacterBody_string_Color32_uint_string_Chain(orig_AddPickupMessage_CharacterBody_string_Color32_uint_string orig) => HookChain.Build(AddPickupMessage_CharacterBody_string_Color32_uint_string, orig);
    }
}
