/*
 * Immutable five-trait weight vector with the same normalize, spread and dot-product helpers as
 * IndexWeights, centered on an even share of 0.2 per trait.
 */
namespace CalradiaRoundtable.Models
{
    public struct TraitProfile
    {
        public float Valor { get; }
        public float Calculating { get; }
        public float Honor { get; }
        public float Mercy { get; }
        public float Generosity { get; }

        public TraitProfile(float valor, float calculating, float honor, float mercy, float generosity)
        {
            Valor = valor;
            Calculating = calculating;
            Honor = honor;
            Mercy = mercy;
            Generosity = generosity;
        }

        /// <summary>
        /// The even share for five traits; Normalize falls back to it, and Spread measures
        /// distances from it.
        /// </summary>
        public const float Neutral = 1f / 5f;

        public static TraitProfile Normalize(float valor, float calculating, float honor, float mercy, float generosity)
        {
            var sum = valor + calculating + honor + mercy + generosity;
            // A total of zero or less, such as all traits at zero, yields 0.2 each instead of
            // dividing by zero.
            if (sum <= 0f)
                return new TraitProfile(Neutral, Neutral, Neutral, Neutral, Neutral);
            return new TraitProfile(valor / sum, calculating / sum, honor / sum, mercy / sum, generosity / sum);
        }

        /// <summary>
        /// For example, factor 3 turns a Valor of 0.4 into 0.2 + 0.2*3 = 0.8, and a Mercy of 0.05
        /// into 0.2 - 0.15*3 = -0.25, which is clamped to 0. Renormalizing afterwards means
        /// clamping shifts the other traits' shares.
        /// </summary>
        public TraitProfile Spread(float factor)
        {
            if (factor <= 1f) return this;
            var valor = Neutral + (Valor - Neutral) * factor;
            var calculating = Neutral + (Calculating - Neutral) * factor;
            var honor = Neutral + (Honor - Neutral) * factor;
            var mercy = Neutral + (Mercy - Neutral) * factor;
            var generosity = Neutral + (Generosity - Neutral) * factor;
            if (valor < 0f) valor = 0f; else if (valor > 1f) valor = 1f;
            if (calculating < 0f) calculating = 0f; else if (calculating > 1f) calculating = 1f;
            if (honor < 0f) honor = 0f; else if (honor > 1f) honor = 1f;
            if (mercy < 0f) mercy = 0f; else if (mercy > 1f) mercy = 1f;
            if (generosity < 0f) generosity = 0f; else if (generosity > 1f) generosity = 1f;
            return Normalize(valor, calculating, honor, mercy, generosity);
        }

        /// <summary>
        /// For two profiles with non-negative parts summing to 1 the result lies between 0 and 1,
        /// and it is exactly 0.2 when either profile is the even split.
        /// </summary>
        public float Dot(TraitProfile other)
        {
            return Valor * other.Valor + Calculating * other.Calculating + Honor * other.Honor + Mercy * other.Mercy + Generosity * other.Generosity;
        }

        public override string ToString()
        {
            return $"(勇武 {Valor:F2} 算计 {Calculating:F2} 荣誉 {Honor:F2} 仁慈 {Mercy:F2} 慷慨 {Generosity:F2})";
        }
    }
}
