/*
 * Builds a per-week board whose scores merge by maximum, then runs a short demo against a Redis
 * server. Main connects, empties the board, records repeated scores for three players, and prints
 * the leaders, player 3's rank and score, and the player count.
 */
using System;
using Sellerix.Redis.Rating.Base.Enums;
using Sellerix.Redis.Rating.Models;
using StackExchange.Redis;

namespace Sellerix.Redis.Rating.Example
{
    /// <summary>
    /// The best score of each player in one week.
    /// </summary>
    public class WeeklyBestRating : BaseRating
    {
        public WeeklyBestRating(int week)
        {
            // The two parts together make the key, so each week number gets its own board.
            AppendToKey("weekly-best");
            AppendToKey(week);
        }

        public override RatingType Type => RatingType.Max;
        public override string Item => "score";
    }

    public static class Program
    {
        /// <summary>
        /// Records a few scores on one board at the Redis of the first argument and prints what the board holds.
        /// </summary>
        public static void Main(string[] args)
        {
            using (var redis = ConnectionMultiplexer.Connect(args.Length > 0 ? args[0] : "localhost:6379"))
            {
                var db = redis.GetDatabase();
                var board = new WeeklyBestRating(5);
                // The key for week 5 is the same on every run, so clearing it first keeps earlier
                // runs' scores out of the results.
                db.CleanRating(board);

                db.AddOrUpdateRating(board, 1L, 120);
                db.AddOrUpdateRating(board, 2L, 340);
                db.AddOrUpdateRating(board, 3L, 210);
                // Because the board merges by maximum, 400 supersedes player 1's 120, while the
                // later 100 leaves player 2 at 340.
                db.AddOrUpdateRating(board, 1L, 400);
                db.AddOrUpdateRating(board, 2L, 100);

                Console.WriteLine($"Top of {board.Key}:");
                foreach (var entry in db.GetRatingTopWithScore(board, 0, 2))
                {
                    Console.WriteLine($"  player {entry.Key}: {entry.Value}");
                }

                var player = db.GetRatingRankScore(board, 3);
                Console.WriteLine($"Player 3: rank {player.Rank}, score {player.Score}");
                Console.WriteLine($"Players on the board: {db.GetRatingCount(board)}");
            }
        }
    }
}
