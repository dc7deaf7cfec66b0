using System.Text.Json.Serialization;

namespace DalraVia.Protocol
{
    /// <summary>
    /// Межі треку в локальних координатах (X і Z).
    /// </summary>
    public sealed record TrackBounds
    {
        /// <summary>
        /// All four bounds default to 0, so a record with nothing set describes a zero-size area at
        /// the origin.
        /// </summary>
        [JsonPropertyName("minX")]
        public float MinX { get; init; }

        [JsonPropertyName("maxX")]
        public float MaxX { get; init; }

        [JsonPropertyName("minZ")]
        public float MinZ { get; init; }

        [JsonPropertyName("maxZ")]
        public float MaxZ { get; init; }
    }
}
