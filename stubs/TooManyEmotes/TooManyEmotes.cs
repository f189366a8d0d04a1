// Stand-in for the TooManyEmotes mod: the emote table, the local player's emote controller
// (perform and stop) and the move-while-emoting switch, the members StrangeModel reaches by reflection.
using System.Collections.Generic;

namespace TooManyEmotes
{
    public class UnlockableEmote
    {
        public string emoteId;

        public UnlockableEmote(string id, string displayName = null) { emoteId = id; }
    }

    public static class EmotesManager
    {
        public static Dictionary<string, UnlockableEmote> allUnlockableEmotesDict = new Dictionary<string, UnlockableEmote>();

        public static bool IsKnown(UnlockableEmote emote)
        {
            UnlockableEmote stored;
            return emote != null && emote.emoteId != null && allUnlockableEmotesDict.TryGetValue(emote.emoteId, out stored) && ReferenceEquals(stored, emote);
        }
    }

    public class EmoteController
    {
        public bool isPerformingEmote;
        public UnlockableEmote performingEmote;

        protected virtual bool PerformEmote(UnlockableEmote emote)
        {
            if (!EmotesManager.IsKnown(emote)) return false;
            performingEmote = emote;
            isPerformingEmote = true;
            return true;
        }
        protected virtual void StopEmote()
        {
            isPerformingEmote = false;
            performingEmote = null;
        }
    }

    public class EmoteControllerPlayer : EmoteController
    {
        public static EmoteControllerPlayer emoteControllerLocal { get; set; }

        public bool TryPerformingEmoteLocal(UnlockableEmote emote, int overrideEmoteId = -1, EmoteControllerPlayer targetEmoteController = null)
        {
            return PerformEmote(emote);
        }
        // Ends the emote, as moving does while allowMovingWhileEmoting is off.
        public void StopPerformingEmote() { StopEmote(); }
    }
}

namespace TooManyEmotes.Patches
{
    public static class ThirdPersonEmoteController
    {
        public static bool allowMovingWhileEmoting { get; set; }
    }
}
