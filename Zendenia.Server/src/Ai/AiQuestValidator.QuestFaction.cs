using Zendenia.Core.Services;

namespace Zendenia.Server.Ai
{
    public static partial class AiQuestValidator
    {
        /// <summary>
        /// Reads the eliminate target faction of the quest JSON: "order" or "bandits", case and
        /// surrounding spaces ignored. Anything else fails with FactionId.None.
        /// </summary>
        public static bool TryParseQuestFaction(string text, out FactionId faction)
        {
            switch ((text ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "order":
                    faction = FactionId.Order;
                    return true;
                case "bandits":
                    faction = FactionId.Bandits;
                    return true;
                default:
                    faction = FactionId.None;
                    return false;
            }
        }
    }
}
