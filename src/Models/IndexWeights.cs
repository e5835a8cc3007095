/*
 * Immutable three-part weight vector (Id, Ego, Super). It can be normalized to sum 1, spread away
 * from the even split, and compared with another vector by dot product.
 */
namespace CalradiaRoundtable.Models
{
    public struct IndexWeights
    {
        public float Id { get; }
        public float Ego { get; }
        public float Super { get; }

        public IndexWeights(float id, float ego, float super)
        {
            Id = id;
            Ego = ego;
            Super = super;
        }

        public static IndexWeights Normalize(float id, float ego, float super)
        {
            var sum = id + ego + super;
            // A non-positive total, including all zeros, falls back to an even third each instead
            // of dividing by zero.
            if (sum <= 0f) return new IndexWeights(1f / 3f, 1f / 3f, 1f / 3f);
            return new IndexWeights(id / sum, ego / sum, super / sum);
        }

        /// <summary>
        /// Scales each component's distance from 1/3 by factor, clamps it to [0,1], then
        /// renormalizes; a factor of 1 or less returns the vector unchanged. For example, (0.5,
        /// 0.3, 0.2) with factor 2 becomes (0.667, 0.267, 0.067), which already sums to 1.
        /// </summary>
        public IndexWeights Spread(float factor)
        {
            if (factor <= 1f) return this;
            const float thirdConst = 1f / 3f;
            var id = thirdConst + (Id - thirdConst) * factor;
            var ego = thirdConst + (Ego - thirdConst) * factor;
            var super = thirdConst + (Super - thirdConst) * factor;
            if (id < 0f) id = 0f; else if (id > 1f) id = 1f;
            if (ego < 0f) ego = 0f; else if (ego > 1f) ego = 1f;
            if (super < 0f) super = 0f; else if (super > 1f) super = 1f;
            return Normalize(id, ego, super);
        }

        public float Dot(IndexWeights other)
        {
            return Id * other.Id + Ego * other.Ego + Super * other.Super;
        }

        public override string ToString()
        {
            return $"(本我 {Id:F2} 自我 {Ego:F2} 超我 {Super:F2})";
        }
    }
}
