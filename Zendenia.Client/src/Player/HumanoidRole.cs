namespace Zendenia.Client.Player
{
    public enum HumanoidRole
    {
        /// <summary>
        /// Survivor is value zero, so an unset role defaults to it.
        /// </summary>
        Survivor,
        Warden,
        Scavenger,
        Supplier,
        // Faction NPCs: the base outfit is the default one, their gear is added by the caller.
        OrderGuard,
        Bandit
    }
}
