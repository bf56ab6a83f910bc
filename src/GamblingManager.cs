namespace BRCGambling
{
    public static class GamblingManager
    {
        public const int SpinCost = 100;

        /// <summary>
        /// Tags in the current graffiti race, added up as the race data arrives and reset when the
        /// race ends.
        /// </summary>
        public static int MaxPossibleScore;

        /// <summary>
        /// Grace races lost in a row since the last win; not saved.
        /// </summary>
        public static int ConsecutiveLosses;

        /// <summary>
        /// Lives in the save. Each set adds the gain to TotalRepEarned or the loss to
        /// TotalRepSpent, saves, and refreshes the app's REP line.
        /// </summary>
        public static int Rep
        {
            get => GamblingSaveData.Instance.Rep;
            set
            {
                GamblingSaveData save = GamblingSaveData.Instance;
                long change = (long)value - save.Rep;
                if (change > 0) save.TotalRepEarned += change;
                else save.TotalRepSpent -= change;
                save.Rep = value;
                save.Save();
                AppGambling.RefreshRepDisplay();
            }
        }

        /// <summary>
        /// Each tier is worth less than the next one in rarity rank.
        /// </summary>
        public static int GetSellValue(RewardTier tier)
        {
            switch (tier)
            {
                case RewardTier.Common: return 25;
                case RewardTier.Rare: return 60;
                case RewardTier.Epic: return 150;
                case RewardTier.Legendary: return 400;
                case RewardTier.Special: return 1000;
                case RewardTier.Mythic: return 2500;
                default: return 0;
            }
        }
    }
}
