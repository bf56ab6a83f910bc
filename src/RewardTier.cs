namespace BRCGambling
{
    // Item rarity tiers. Special items come only from codes and are never rolled.
    public enum RewardTier
    {
        Common,
        Rare,
        Epic,
        Legendary,
        Mythic,
        Special
    }

    // Where a worn item sits: the head bone, or the body bone ("s2", falling back to "s1").
    public enum WearAnchor
    {
        Head,
        Body
    }

    // Wager lobby states, sent between players as their int values.
    public enum WagerLobbyState
    {
        Idle = 0,
        Open = 1,
        Locked = 2
    }
}
