namespace Zendenia.Server.Ai
{
    /// <summary>Kind of a daily NPC quest. Values match Messages.QuestType on the wire.</summary>
    public enum DailyQuestType : byte
    {
        Deliver = 0,
        Collect = 1,
        Eliminate = 2,
    }
}
