using System.Text.Json.Serialization;

namespace DalraVia.Protocol
{
    /// <summary>Інформація про активне завдання/рейс у симуляторі.</summary>
    public sealed record TruckJobInfo
    {
        /// <summary>
        /// String fields default to empty rather than null, so every job field is always written. A
        /// job with Active false still carries zeroes and empty names.
        /// </summary>
        [JsonPropertyName("active")]
        public bool Active { get; init; }

        [JsonPropertyName("cargo")]
        public string Cargo { get; init; } = string.Empty;

        [JsonPropertyName("cargoMassKg")]
        public int CargoMassKg { get; init; }

        [JsonPropertyName("sourceCity")]
        public string SourceCity { get; init; } = string.Empty;

        [JsonPropertyName("destinationCity")]
        public string DestinationCity { get; init; } = string.Empty;

        /// <summary>
        /// Income is a long, so values beyond the int range still round-trip.
        /// </summary>
        [JsonPropertyName("income")]
        public long Income { get; init; }

        [JsonPropertyName("deadlineSec")]
        public int DeadlineSec { get; init; }
    }

    /// <summary>
    /// Інформація про сесію та гру.
    /// Містить дані про автомобіль, трек, двигун, паливо, завдання та мову гри.
    /// </summary>
    public sealed record SessionMetaMessage : ControlMessage
    {
        /// <summary>
        /// The engine, gear and fuel values are value types and are written as 0 when unset. Only
        /// TrackLengthM, Job and Language are left out of the JSON when null, so a client sees
        /// those keys missing rather than null.
        /// </summary>
        public override string Type => "session_meta";

        /// <summary>
        /// Назва гри або джерела даних.
        /// </summary>
        [JsonPropertyName("sim")]
        public string Sim { get; init; } = string.Empty;

        /// <summary>
        /// Назва автомобіля в поточній сесії.
        /// </summary>
        [JsonPropertyName("vehicleName")]
        public string VehicleName { get; init; } = string.Empty;

        /// <summary>
        /// Назва треку.
        /// </summary>
        [JsonPropertyName("trackName")]
        public string TrackName { get; init; } = string.Empty;

        /// <summary>
        /// Загальна довжина треку в метрах.
        /// </summary>
        [JsonPropertyName("trackLengthM")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public int? TrackLengthM { get; init; }

        /// <summary>
        /// Максимальні оберти двигуна (RPM).
        /// </summary>
        [JsonPropertyName("maxRpm")]
        public int MaxRpm { get; init; }

        /// <summary>
        /// Рекомендовані оберти для перемикання передач.
        /// </summary>
        [JsonPropertyName("shiftRpm")]
        public int ShiftRpm { get; init; }

        /// <summary>
        /// Загальна кількість передач у коробці передач.
        /// </summary>
        [JsonPropertyName("gearCount")]
        public int GearCount { get; init; }

        /// <summary>
        /// Місткість паливних баків у літрах.
        /// </summary>
        [JsonPropertyName("fuelCapacityL")]
        public float FuelCapacityL { get; init; }

        /// <summary>
        /// Інформація про активне транспортне завдання. Null, якщо завдання немає.
        /// </summary>
        [JsonPropertyName("job")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public TruckJobInfo? Job { get; init; }

        /// <summary>
        /// Код мови гри. Null, якщо не визначено.
        /// </summary>
        [JsonPropertyName("language")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? Language { get; init; }
    }
}
