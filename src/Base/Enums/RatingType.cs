namespace Sellerix.Redis.Rating.Base.Enums
{
    /// <summary>
    /// How a board merges a newly recorded value with the score it already holds.
    /// </summary>
    public enum RatingType
    {
        Min,
        Max,
        Increase,
        Replace,
        Property
    }
}
