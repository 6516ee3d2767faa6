/*
 * Extension methods on a StackExchange.Redis IDatabase that keep each rating board as one sorted
 * set, named by BaseRating.Key. Each member is a user id turned into a string, and its score is
 * that user's rating. Writes go through AddOrUpdateRating, which uses the board's Type to choose
 * min, max, increment or overwrite. Reads rank scores in descending order, so the highest score is
 * rank 0. The last region finds boards by scanning every server for keys under the shared prefix
 * and then deletes them or removes one member from each.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Sellerix.Redis.Rating.Base.Enums;
using Sellerix.Redis.Rating.Base.Structs;
using Sellerix.Redis.Rating.Models;
using StackExchange.Redis;

namespace Sellerix.Redis.Rating
{
    public static class RedisRatingExt
    {
        #region Helpers

        /// <summary>
        /// Formats the id with the invariant culture, which is also how the long-based readers
        /// below format it, so written and read members match.
        /// </summary>
        public static void AddOrUpdateRating(this IDatabase redisDb, BaseRating baseRating, long userId, double value, double? defaultValue = null)
        {
            redisDb.AddOrUpdateRating(baseRating, userId.ToString(CultureInfo.InvariantCulture), value, defaultValue);
        }

        /// <summary>
        /// Handles other numeric id types, such as int 42, which becomes member "42". That is the
        /// same member as long 42.
        /// </summary>
        public static void AddOrUpdateRating<T>(this IDatabase redisDb, BaseRating baseRating, T userId, double value, double? defaultValue = null) where T : struct, IConvertible
        {
            redisDb.AddOrUpdateRating(baseRating, userId.ToString(CultureInfo.InvariantCulture), value, defaultValue);
        }

        /// <summary>
        /// Unlike the sync overload, defaultValue is not nullable here and falls back to 0.0.
        /// </summary>
        public static Task AddOrUpdateRatingAsync<T>(this IDatabase redisDb, BaseRating baseRating, T userId, double value, double defaultValue = 0.0) where T : struct, IConvertible
        {
            return redisDb.AddOrUpdateRatingAsync(baseRating, userId.ToString(CultureInfo.InvariantCulture), value, defaultValue);
        }
    

        /// <summary>
        /// Only Increase uses defaultValue, and null becomes 0.0. Replace is a plain ZADD that
        /// overwrites any existing score. Property throws NotImplementedException, and any value
        /// outside the enum throws ArgumentOutOfRangeException.
        /// </summary>
        public static void AddOrUpdateRating(this IDatabase redisDb, BaseRating baseRating, string userId, double value, double? defaultValue = null)
        {
            switch (baseRating.Type)
            {
                case RatingType.Min:
                    redisDb.SetMinRating(baseRating.Key, userId, value);
                    break;
                case RatingType.Max:
                    redisDb.SetMaxRating(baseRating.Key, userId, value);
                    break;
                case RatingType.Increase:
                    redisDb.IncreaseRating(baseRating.Key, userId, value, defaultValue ?? 0.0);
                    break;
                case RatingType.Replace:
                    redisDb.SortedSetAdd(baseRating.Key, userId, value);
                    break;
                case RatingType.Property:
                    throw new NotImplementedException();
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// The method is not async, so the Property and out-of-range exceptions are thrown at the
        /// call itself rather than stored in a returned task.
        /// </summary>
        public static Task AddOrUpdateRatingAsync(this IDatabase redisDb, BaseRating baseRating, string userId, double value, double defaultValue = 0.0)
        {
            switch (baseRating.Type)
            {
                case RatingType.Min:
                    return redisDb.SetMinRatingAsync(baseRating.Key, userId, value);
                case RatingType.Max:
                    return redisDb.SetMaxRatingAsync(baseRating.Key, userId, value);
                case RatingType.Increase:
                    return redisDb.IncreaseRatingAsync(baseRating.Key, userId, value, defaultValue);
                case RatingType.Replace:
                    return redisDb.SortedSetAddAsync(baseRating.Key, userId, value);
                case RatingType.Property:
                    throw new NotImplementedException();
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        #endregion

        #region Increase value

        /// <summary>
        /// Seeds an absent member with defaultValue before incrementing, because ZINCRBY on its own
        /// would start from 0. For example, with no stored score, default 10 and increment 5 give
        /// 15. The seed uses When.NotExists, so it never overwrites a score that is already there.
        /// Returns the score after the increment.
        /// </summary>
        public static double IncreaseRating(this IDatabase redisDb, string sortedSetKey, string userId, double incrementBy, double defaultValue)
        {
            var val = redisDb.SortedSetScore(sortedSetKey, userId.ToString(CultureInfo.InvariantCulture));
            if (!val.HasValue)
            {
                redisDb.SortedSetAdd(sortedSetKey, userId.ToString(CultureInfo.InvariantCulture), defaultValue, When.NotExists);
            }

            return redisDb.SortedSetIncrement(sortedSetKey, userId.ToString(CultureInfo.InvariantCulture), incrementBy);
        }

        /// <summary>
        /// Same seed-then-increment sequence as IncreaseRating, awaited one step at a time so the
        /// seed lands before the increment.
        /// </summary>
        public static async Task<double> IncreaseRatingAsync(this IDatabase redisDb, string sortedSetKey, string userId, double incrementBy, double defaultValue)
        {
            var val = await redisDb.SortedSetScoreAsync(sortedSetKey, userId.ToString(CultureInfo.InvariantCulture));
            if (!val.HasValue)
            {
                await redisDb.SortedSetAddAsync(sortedSetKey, userId.ToString(CultureInfo.InvariantCulture), defaultValue, When.NotExists);
            }

            return await redisDb.SortedSetIncrementAsync(sortedSetKey, userId.ToString(CultureInfo.InvariantCulture), incrementBy);
        }

        #endregion

        #region Max value

        /// <summary>
        /// Writes only when the member is absent or score is strictly greater than the stored
        /// value, and returns whichever score is stored afterwards. For example, with 7 stored, a
        /// score of 5 returns 7 and writes nothing, while 9 is written and returned. Equal scores
        /// and NaN keep the stored value, because the comparison is then false.
        /// </summary>
        public static double SetMaxRating(this IDatabase redisDb, string sortedSetKey, string userId, double score)
        {
            double? ratingScore = redisDb.SortedSetScore(sortedSetKey, userId.ToString(CultureInfo.InvariantCulture));
            if (ratingScore.HasValue && !(score > ratingScore.Value))
            {
                return ratingScore.Value;
            }

            redisDb.SortedSetAdd(sortedSetKey, userId, score);
            return score;
        }

        /// <summary>
        /// Async twin of SetMaxRating with the same comparison and return value.
        /// </summary>
        public static async Task<double> SetMaxRatingAsync(this IDatabase redisDb, string sortedSetKey, string userId, double score)
        {
            double? ratingScore = await redisDb.SortedSetScoreAsync(sortedSetKey, userId.ToString(CultureInfo.InvariantCulture));
            if (ratingScore.HasValue && !(score > ratingScore.Value))
            {
                return ratingScore.Value;
            }

            await redisDb.SortedSetAddAsync(sortedSetKey, userId, score);
            return score;
        }
        #endregion

        #region Min value

        /// <summary>
        /// Mirror of SetMaxRating that keeps the lower score. With 7 stored, a score of 5 is
        /// written and returned, while 9 returns 7 unchanged.
        /// </summary>
        public static double SetMinRating(this IDatabase redisDb, string sortedSetKey, string userId, double score)
        {
            double? ratingScore = redisDb.SortedSetScore(sortedSetKey, userId.ToString(CultureInfo.InvariantCulture));
            if (ratingScore.HasValue && !(score < ratingScore.Value))
            {
                return ratingScore.Value;
            }

            redisDb.SortedSetAdd(sortedSetKey, userId, score);
            return score;
        }

        /// <summary>
        /// Async twin of SetMinRating.
        /// </summary>
        public static async Task<double> SetMinRatingAsync(this IDatabase redisDb, string sortedSetKey, string userId, double score)
        {
            double? ratingScore = await redisDb.SortedSetScoreAsync(sortedSetKey, userId.ToString(CultureInfo.InvariantCulture));
            if (ratingScore.HasValue && !(score < ratingScore.Value))
            {
                return ratingScore.Value;
            }

            await redisDb.SortedSetAddAsync(sortedSetKey, userId, score);
            return score;
        }

        #endregion

        #region Get Data

        /// <summary>
        /// Rank 0 is the highest score. A user missing from the board also yields 0, the same value
        /// as the top rank.
        /// </summary>
        public static long GetRatingRank(this IDatabase redisDb, BaseRating baseRating, long userId)
        {
            return redisDb.SortedSetRank(baseRating.Key, userId.ToString(CultureInfo.InvariantCulture), Order.Descending) ?? 0L;
        }

        /// <summary>
        /// Leaves null for a missing user instead of turning it into 0.
        /// </summary>
        public static Task<long?> GetRatingRankAsync(this IDatabase redisDb, BaseRating baseRating, long userId)
        {
            return redisDb.SortedSetRankAsync(baseRating.Key, userId.ToString(CultureInfo.InvariantCulture), Order.Descending);
        }

        /// <summary>
        /// A missing user reads as 0.0.
        /// </summary>
        public static double GetRatingScore(this IDatabase redisDb, BaseRating baseRating, long userId)
        {
            return redisDb.SortedSetScore(baseRating.Key, userId.ToString(CultureInfo.InvariantCulture)) ?? 0.0;
        }

        public static Task<double?> GetRatingScoreAsync(this IDatabase redisDb, BaseRating baseRating, long userId)
        {
            return redisDb.SortedSetScoreAsync(baseRating.Key, userId.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// The score is cut to an int, so 7.9 becomes 7. The rank is only fetched, as a second
        /// round trip, when that truncated score is above 0. Otherwise Rank keeps whatever value
        /// the new RatingRankScore started with.
        /// </summary>
        public static RatingRankScore GetRatingRankScore(this IDatabase redisDb, BaseRating baseRating, long userId)
        {
            var result = new RatingRankScore();

            result.Score = (int)(redisDb.SortedSetScore(baseRating.Key, userId.ToString(CultureInfo.InvariantCulture)) ?? 0.0);
            if (result.Score > 0)
            {
                result.Rank = (int)(redisDb.SortedSetRank(baseRating.Key, userId.ToString(CultureInfo.InvariantCulture), Order.Descending) ?? 0L);
            }
            return result;
        }

        /// <summary>
        /// fromRank and toRank are zero-based and inclusive over the descending order, so 0 and 9
        /// return the top ten. Negative values count from the lowest end, as in ZRANGE. Members of
        /// a sorted set are unique, so ToDictionary never meets a duplicate key.
        /// </summary>
        public static IDictionary<string, double> GetRatingTopWithScore(this IDatabase redisDb, BaseRating baseRating, int fromRank, int toRank)
        {
            return redisDb.SortedSetRangeByRankWithScores(baseRating.Key, fromRank, toRank, Order.Descending)
                .Select(x => new { Key = x.Element.ToString(), Score = x.Score }).ToDictionary(x => x.Key, x => x.Score);
        }


        /// <summary>
        /// Async twin of GetRatingTopWithScore.
        /// </summary>
        public static async Task<IDictionary<string, double>> GetRatingTopWithScoreAsync(this IDatabase redisDb, BaseRating baseRating, int fromRank, int toRank)
        {
            return (await redisDb.SortedSetRangeByRankWithScoresAsync(baseRating.Key, fromRank, toRank, Order.Descending))
                .Select(x => new {Key = x.Element.ToString(), Score = x.Score}).ToDictionary(x => x.Key, x => x.Score);
        }

        /// <summary>
        /// Same rank window as GetRatingTopWithScore, but returns only member ids, in a list that
        /// keeps the highest-first order.
        /// </summary>
        public static IList<string> GetRatingTop(this IDatabase redisDb, BaseRating baseRating, int fromRank, int toRank)
        {
            return redisDb.SortedSetRangeByRank(baseRating.Key, fromRank, toRank, Order.Descending)
                .Select(x => x.ToString())
                .ToList();
        }

        /// <summary>
        /// Async twin of GetRatingTop.
        /// </summary>
        public static async Task<IList<string>> GetRatingTopAsync(this IDatabase redisDb, BaseRating baseRating, int fromRank, int toRank)
        {
            return (await redisDb.SortedSetRangeByRankAsync(baseRating.Key, fromRank, toRank, Order.Descending))
                .Select(x => x.ToString())
                .ToList();
        }

        /// <summary>
        /// Library defaults are used here, which select the whole set in ascending order, not
        /// descending like the top-N readers.
        /// </summary>
        public static IDictionary<string, double> GetRating(this IDatabase redisDb, BaseRating baseRating)
        {
            return redisDb.SortedSetRangeByRankWithScores(baseRating.Key)
                .Select(x => new { Key = x.Element.ToString(), Score = x.Score }).ToDictionary(x => x.Key, x => x.Score);
        }

        /// <summary>
        /// Async twin of GetRating.
        /// </summary>
        public static async Task<IDictionary<string, double>> GetRatingAsync(this IDatabase redisDb, BaseRating baseRating)
        {
            return (await redisDb.SortedSetRangeByRankWithScoresAsync(baseRating.Key))
                .Select(x => new { Key = x.Element.ToString(), Score = x.Score }).ToDictionary(x => x.Key, x => x.Score);
        }

        /// <summary>
        /// Returns the number of members, which is 0 when the board key does not exist.
        /// </summary>
        public static long GetRatingCount(this IDatabase redisDb, BaseRating baseRating)
        {
            return redisDb.SortedSetLength(baseRating.Key);
        }

        public static Task<long> GetRatingCountAsync(this IDatabase redisDb, BaseRating baseRating)
        {
            return redisDb.SortedSetLengthAsync(baseRating.Key);
        }

        #endregion

        #region Clean

        /// <summary>
        /// Deletes the whole board key with its members and scores.
        /// </summary>
        public static void CleanRating(this IDatabase redisDb, BaseRating baseRating)
        {
            redisDb.KeyDelete(baseRating.Key);
        }

        public static Task CleanRatingAsync(this IDatabase redisDb, BaseRating baseRating)
        {
            return redisDb.KeyDeleteAsync(baseRating.Key);
        }
        #endregion

        #region Set operations

        /// <summary>
        /// Replaces the contents of baseRating's board with the members present in every board in
        /// sets. With the library's default aggregate, each member's scores are summed.
        /// </summary>
        public static void IntersectRating(this IDatabase redisDb, BaseRating baseRating, params BaseRating[] sets)
        {
            redisDb.IntersectRating(baseRating.Key, sets.Select(x => x.Key).ToArray());
        }

        /// <summary>
        /// Turns the key strings into RedisKey values for SortedSetCombineAndStore, which works
        /// like ZINTERSTORE.
        /// </summary>
        private static void IntersectRating(this IDatabase redisDb, string intoSetId, params string[] setIds)
        {
            redisDb.SortedSetCombineAndStore(SetOperation.Intersect, intoSetId, setIds.Select(x => new RedisKey(x)).ToArray());
        }
        #endregion

        #region Dangerous

        /// <summary>
        /// Deletes every board, that is every key under BaseRating's prefix, on the servers that
        /// redisDb talks to.
        /// </summary>
        public static void CleanRatings(this IDatabase redisDb)
        {
            // Deletes keys one by one, as the lazy enumeration from GetRatingKeys yields them.
            foreach (var key in redisDb.GetRatingKeys())
            {
                redisDb.KeyDelete(key);
            }
        }

        /// <summary>
        /// Removes one player from every board; the other players stay.
        /// </summary>
        public static void RemoveFromRatings(this IDatabase redisDb, long userId)
        {
            // The member is formatted with the invariant culture to match the ids written by the
            // long overloads.
            foreach (var key in redisDb.GetRatingKeys())
            {
                redisDb.SortedSetRemove(key, userId.ToString(CultureInfo.InvariantCulture));
            }
        }

        /// <summary>
        /// Lists keys in redisDb's database index from every server the multiplexer knows. The
        /// pattern is the bare prefix plus "*", so it also matches any key that merely starts with
        /// that text, even without a colon after it.
        /// </summary>
        private static IEnumerable<RedisKey> GetRatingKeys(this IDatabase redisDb)
        {
            return redisDb.Multiplexer.GetServers().SelectMany(x => x.Keys(redisDb.Database, BaseRating.RatingKey + "*"));
        }
        #endregion
    }
}
