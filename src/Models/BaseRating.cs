/*
 * Builds the Redis key of one rating board. The key starts from the shared prefix, and each
 * AppendToKey call adds one colon-separated segment, so Key reads as prefix:a:b. Type decides how
 * writes to that board combine scores.
 */
using System.Text;
using Sellerix.Redis.Rating.Base.Enums;

namespace Sellerix.Redis.Rating.Models
{
    public abstract class BaseRating
    {
        internal const string RatingKey = "urn:Rating";

        public abstract RatingType Type { get; }
        public abstract string Item { get; }
        private StringBuilder KeySb { get; }
        public string Key => KeySb.ToString();

        protected BaseRating()
        {
            KeySb = new StringBuilder(RatingKey);
        }

        protected void AppendToKey(object value)
        {
            AppendToKey(value.ToString());
        }

        protected void AppendToKey(string value)
        {
            // Segments go in call order, so subclasses must append them in the same order every
            // time to reach the same key.
            KeySb.AppendFormat(":{0}", value);
        }
    }
}
