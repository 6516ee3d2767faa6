/*
 * Integration tests that run the rating extension methods against the Redis server from TestRedis.
 * They check key building, how each RatingType merges a new value, the raw merge primitives, reads
 * of rank, score and top windows, and deleting and intersecting boards. Each test builds its own
 * board through the Board helpers, which clear the key first so data left by an earlier run can't
 * change a result. Sync and async forms of a call are checked side by side against the same
 * expected numbers, traced from the values each test writes.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Sellerix.Redis.Rating.Base.Enums;
using StackExchange.Redis;
using Xunit;

namespace Sellerix.Redis.Rating.Tests
{
    public class RedisRatingExtTests
    {
        /// <summary>
        /// Each access asks the shared lazy connection for a database handle, so every test uses
        /// one connection.
        /// </summary>
        private static IDatabase Db => TestRedis.Db;

        /// <summary>
        /// An empty board of its own for one test.
        /// </summary>
        private static TestRating Board(string name, RatingType type = RatingType.Replace)
        {
            var board = new TestRating(type, name);
            // Clearing the key before use makes each test start from an empty board even if a
            // previous run failed midway.
            Db.CleanRating(board);
            return board;
        }

        /// <summary>
        /// A Replace board of its own for one test, holding the given players.
        /// </summary>
        private static TestRating Board(string name, params (long UserId, double Score)[] players)
        {
            // Replace boards are used so that every player ends up with exactly the score given
            // here, whatever order players are listed in.
            var board = Board(name);
            foreach (var player in players)
            {
                Db.AddOrUpdateRating(board, player.UserId, player.Score);
            }
            return board;
        }

        #region Key

        [Fact]
        public void KeyJoinsSegmentsWithColons()
        {
            // WeekRating appends "week" then 5, and the expected key shows these segments
            // following a fixed "urn:Rating" prefix.
            Assert.Equal("urn:Rating:week:5", new WeekRating(5).Key);
        }

        #endregion

        #region Record

        /// <summary>
        /// Each type merges 4 into an existing 10: Min keeps 4, Max keeps 10, Increase adds to 14,
        /// Replace takes 4.
        /// </summary>
        [Theory]
        [InlineData(RatingType.Min, 4.0)]
        [InlineData(RatingType.Max, 10.0)]
        [InlineData(RatingType.Increase, 14.0)]
        [InlineData(RatingType.Replace, 4.0)]
        public async Task AddOrUpdateRatingMergesByType(RatingType type, double expected)
        {
            var board = Board("merge", type);

            // Player 7 is written with a long then an int id, player 8 with a string then the
            // async call, so both must land on the same member and show the same merged score.
            Db.AddOrUpdateRating(board, 7L, 10);
            Db.AddOrUpdateRating(board, 7, 4);
            Db.AddOrUpdateRating(board, "8", 10);
            await Db.AddOrUpdateRatingAsync(board, 8L, 4);

            Assert.Equal(expected, Db.GetRatingScore(board, 7));
            Assert.Equal(expected, Db.GetRatingScore(board, 8));
        }

        [Fact]
        public async Task IncreaseSeedsOnlyNewPlayersWithDefault()
        {
            var board = Board("seed", RatingType.Increase);

            // With a default of 10, the first write to a new player gives 10 + 5 = 15 and the
            // repeat adds 5 for 20; player 2 has no default and gets 5.
            Db.AddOrUpdateRating(board, 1L, 5, 10);
            Db.AddOrUpdateRating(board, 1L, 5, 10);
            Db.AddOrUpdateRating(board, 2L, 5);
            await Db.AddOrUpdateRatingAsync(board, 3L, 5, 10);

            Assert.Equal(20, Db.GetRatingScore(board, 1));
            Assert.Equal(5, Db.GetRatingScore(board, 2));
            Assert.Equal(15, Db.GetRatingScore(board, 3));
        }

        [Fact]
        public async Task PropertyIsNotImplemented()
        {
            var board = Board("property", RatingType.Property);

            // Property boards have no merge rule, so both the sync and async calls are expected to
            // throw.
            Assert.Throws<NotImplementedException>(() => Db.AddOrUpdateRating(board, 1L, 5));
            await Assert.ThrowsAsync<NotImplementedException>(() => Db.AddOrUpdateRatingAsync(board, 1L, 5));
        }

        #endregion

        #region Primitives

        [Fact]
        public async Task IncreaseRatingSeedsThenAdds()
        {
            var key = Board("raw-increase").Key;

            // The raw call returns the new score: the seed of 10 plus 5 on first use, then plus 5
            // again; with a seed of 0 only the value itself is stored.
            Assert.Equal(15, Db.IncreaseRating(key, "7", 5, 10));
            Assert.Equal(20, Db.IncreaseRating(key, "7", 5, 10));
            Assert.Equal(5, await Db.IncreaseRatingAsync(key, "8", 5, 0));
            Assert.Equal(20, Db.SortedSetScore(key, "7"));
        }

        [Fact]
        public async Task SetMaxRatingKeepsHigherAndReturnsScoreInEffect()
        {
            var key = Board("raw-max").Key;

            Assert.Equal(10, Db.SetMaxRating(key, "7", 10));
            Assert.Equal(10, Db.SetMaxRating(key, "7", 4));
            // A NaN value must leave the stored 10 untouched and return it, the same as a lower
            // value.
            Assert.Equal(10, Db.SetMaxRating(key, "7", double.NaN));
            Assert.Equal(20, Db.SetMaxRating(key, "7", 20));
            Assert.Equal(20, Db.SortedSetScore(key, "7"));
            Assert.Equal(30, await Db.SetMaxRatingAsync(key, "7", 30));
            Assert.Equal(30, Db.SortedSetScore(key, "7"));
        }

        [Fact]
        public async Task SetMinRatingKeepsLowerAndReturnsScoreInEffect()
        {
            var key = Board("raw-min").Key;

            Assert.Equal(10, Db.SetMinRating(key, "7", 10));
            Assert.Equal(10, Db.SetMinRating(key, "7", 20));
            // As in the Max test, NaN is ignored and the current lowest score comes back.
            Assert.Equal(10, Db.SetMinRating(key, "7", double.NaN));
            Assert.Equal(4, Db.SetMinRating(key, "7", 4));
            Assert.Equal(4, Db.SortedSetScore(key, "7"));
            Assert.Equal(2, await Db.SetMinRatingAsync(key, "7", 2));
            Assert.Equal(2, Db.SortedSetScore(key, "7"));
        }

        #endregion

        #region Read

        [Fact]
        public async Task RankAndScoreOfOnePlayer()
        {
            var board = Board("rank", (1, 30), (2, 20.9), (3, -5));

            // Ranks count from 0 at the highest score, so 30 is rank 0 and 20.9 is rank 1.
            Assert.Equal(0L, Db.GetRatingRank(board, 1));
            Assert.Equal(1L, Db.GetRatingRank(board, 2));
            // For an absent player the sync calls return 0 and the async calls return null, so
            // only the async form tells a missing player from a top rank or zero score.
            Assert.Equal(0L, Db.GetRatingRank(board, 9));
            Assert.Equal(1L, await Db.GetRatingRankAsync(board, 2));
            Assert.Null(await Db.GetRatingRankAsync(board, 9));
            Assert.Equal(20.9, Db.GetRatingScore(board, 2));
            Assert.Equal(0.0, Db.GetRatingScore(board, 9));
            Assert.Equal(20.9, await Db.GetRatingScoreAsync(board, 2));
            Assert.Null(await Db.GetRatingScoreAsync(board, 9));
        }

        [Fact]
        public void RankScoreCutsScoreAndRanksOnlyPositiveScores()
        {
            var board = Board("rank-score", (1, 30), (2, 20.9), (3, -5));

            var second = Db.GetRatingRankScore(board, 2);
            var negative = Db.GetRatingRankScore(board, 3);

            // The score 20.9 is cut to the whole number 20, while the rank stays 1.
            Assert.Equal(20, second.Score);
            Assert.Equal(1, second.Rank);
            Assert.Equal(-5, negative.Score);
            // Player 3 scores -5 and would be rank 2 by order, but the expected rank is 0 for a
            // non-positive score.
            Assert.Equal(0, negative.Rank);
        }

        [Fact]
        public async Task TopIsInclusiveRankWindowFromHighest()
        {
            var board = Board("top", (1, 10), (2, 40), (3, 30), (4, 20));

            // Ordered from highest, the board is 2:40, 3:30, 4:20, 1:10; both window ends are
            // inclusive, and -1 counts from the lowest end, picking player 1.
            Assert.Equal(new[] { "2", "3" }, Db.GetRatingTop(board, 0, 1));
            Assert.Equal(new[] { "3", "4" }, await Db.GetRatingTopAsync(board, 1, 2));
            Assert.Equal(new[] { "1" }, Db.GetRatingTop(board, -1, -1));
            Assert.Equal(new Dictionary<string, double> { ["2"] = 40, ["3"] = 30 }, Db.GetRatingTopWithScore(board, 0, 1));
            Assert.Equal(new Dictionary<string, double> { ["4"] = 20, ["1"] = 10 }, await Db.GetRatingTopWithScoreAsync(board, 2, 3));
        }

        [Fact]
        public async Task WholeBoardAndCount()
        {
            var board = Board("whole", (1, 10), (2, 20));

            Assert.Equal(new Dictionary<string, double> { ["1"] = 10, ["2"] = 20 }, Db.GetRating(board));
            Assert.Equal(new Dictionary<string, double> { ["1"] = 10, ["2"] = 20 }, await Db.GetRatingAsync(board));
            Assert.Equal(2, Db.GetRatingCount(board));
            Assert.Equal(2, await Db.GetRatingCountAsync(board));
            // A board that was just cleared and never written counts as 0 players.
            Assert.Equal(0, Db.GetRatingCount(Board("whole-missing")));
        }

        #endregion

        #region Clean and combine

        [Fact]
        public async Task CleanRatingDeletesOnlyThatBoard()
        {
            var first = Board("clean-first", (1, 10));
            var second = Board("clean-second", (1, 10));
            var other = Board("clean-other", (1, 10));

            Db.CleanRating(first);
            await Db.CleanRatingAsync(second);

            Assert.Equal(0, Db.GetRatingCount(first));
            Assert.Equal(0, Db.GetRatingCount(second));
            // Only the two named keys are cleared; the third board with the same player keeps its
            // one entry.
            Assert.Equal(1, Db.GetRatingCount(other));
        }

        [Fact]
        public void IntersectRatingKeepsCommonPlayersWithSummedScores()
        {
            // Player 9 is put in the target first and must be gone afterwards, so the result
            // replaces the target rather than merging into it.
            var target = Board("intersect-target", (9, 1));
            var first = Board("intersect-first", (1, 10), (2, 20));
            var second = Board("intersect-second", (2, 5), (3, 7));

            Db.IntersectRating(target, first, second);

            // Only player 2 is on both source boards, and its scores add up to 20 + 5 = 25.
            Assert.Equal(new Dictionary<string, double> { ["2"] = 25 }, Db.GetRating(target));
        }

        [Fact]
        public void CleanRatingsDeletesEveryBoardAndNoOtherKey()
        {
            var board = Board("clean-all", (1, 10));
            // This board is not cleared first, and as a Max board it holds 10 for player 1
            // whatever an earlier run left below that.
            var week = new WeekRating(51);
            Db.AddOrUpdateRating(week, 1L, 10);
            Db.StringSet("test:not-a-rating", "kept");

            Db.CleanRatings();

            Assert.Equal(0, Db.GetRatingCount(board));
            Assert.Equal(0, Db.GetRatingCount(week));
            // Reading with StringGetDelete both checks that the plain key survived and removes it
            // again.
            Assert.Equal("kept", Db.StringGetDelete("test:not-a-rating"));
        }

        [Fact]
        public void RemoveFromRatingsRemovesPlayerFromEveryBoard()
        {
            var board = Board("remove", (7, 10), (8, 20));
            var week = new WeekRating(52);
            // WeekRating boards don't go through the Board helper, so this one is cleared by hand
            // before filling.
            Db.CleanRating(week);
            Db.AddOrUpdateRating(week, 7L, 30);
            Db.AddOrUpdateRating(week, 8L, 40);

            Db.RemoveFromRatings(7);

            Assert.Equal(new Dictionary<string, double> { ["8"] = 20 }, Db.GetRating(board));
            Assert.Equal(new Dictionary<string, double> { ["8"] = 40 }, Db.GetRating(week));
        }

        #endregion
    }
}
