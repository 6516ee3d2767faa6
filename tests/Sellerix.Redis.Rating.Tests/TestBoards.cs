using System;
using Sellerix.Redis.Rating.Base.Enums;
using Sellerix.Redis.Rating.Models;
using StackExchange.Redis;
using Xunit;

// Every test talks to one Redis server, and CleanRatings deletes every board on it.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Sellerix.Redis.Rating.Tests
{
    /// <summary>
    /// The Redis server under test, at the address in the REDIS environment variable.
    /// </summary>
    public static class TestRedis
    {
        private static readonly Lazy<ConnectionMultiplexer> Connection = new Lazy<ConnectionMultiplexer>(
            () => ConnectionMultiplexer.Connect(Environment.GetEnvironmentVariable("REDIS") ?? "localhost:6379"));

        public static IDatabase Db => Connection.Value.GetDatabase();
    }

    /// <summary>
    /// A board of one week, as a caller of the library would declare it.
    /// </summary>
    public class WeekRating : BaseRating
    {
        public WeekRating(int week)
        {
            AppendToKey("week");
            AppendToKey(week);
        }

        public override RatingType Type => RatingType.Max;
        public override string Item => "week";
    }

    /// <summary>
    /// A board of the given type, named by the test that uses it so that no two tests share a key.
    /// </summary>
    public class TestRating : BaseRating
    {
        public TestRating(RatingType type, string name)
        {
            Type = type;
            AppendToKey("test");
            AppendToKey(name);
        }

        public override RatingType Type { get; }
        public override string Item => "test";
    }
}
