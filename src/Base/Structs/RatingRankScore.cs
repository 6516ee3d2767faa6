namespace Sellerix.Redis.Rating.Base.Structs
{
    /// <summary>
    /// One player's zero-based rank and whole-number score on a board.
    /// </summary>
    public struct RatingRankScore
    {
        public int Score { get; set; }
        public int Rank { get; set; }
    }
}
