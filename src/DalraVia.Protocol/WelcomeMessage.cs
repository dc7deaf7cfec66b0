using System;
using System.Text.Json.Serialization;

namespace DalraVia.Protocol
{
    /// <summary>
    /// Вітальний пакет від програмного мосту до клієнта після успішного рукостискання.
    /// Повідомляє клієнту про версію протоколу, транспорт, порт і доступні групи телеметрії.
    /// </summary>
    public sealed record WelcomeMessage : ControlMessage
    {
        /// <summary>
        /// Get-only, so every welcome reports this type. The defaults below fill any property an
        /// initializer leaves out, and HostName is read from Environment.MachineName each time one
        /// is built. SupportedGroups defaults to All, binary 11111, so the lowest five group bits
        /// are set.
        /// </summary>
        public override string Type => "welcome";

        /// <summary>
        /// Версія мережевого протоколу DalraVia, яку підтримує програма-міст.
        /// </summary>
        [JsonPropertyName("protocolVersion")]
        public int ProtocolVersion { get; init; } = ProtocolConstants.ProtocolVersion;

        /// <summary>
        /// Семантична версія програмного мосту DalraVia.
        /// </summary>
        [JsonPropertyName("bridgeVersion")]
        public string BridgeVersion { get; init; } = "1.0.0";

        /// <summary>
        /// Ім’я комп’ютера, на якому працює міст.
        /// </summary>
        [JsonPropertyName("hostName")]
        public string HostName { get; init; } = Environment.MachineName;

        /// <summary>
        /// Обраний транспортний канал для телеметрії.
        /// </summary>
        [JsonPropertyName("activeTransport")]
        public string ActiveTransport { get; init; } = "udp";

        /// <summary>
        /// UDP-порт для обміну телеметрією.
        /// </summary>
        [JsonPropertyName("udpPort")]
        public int UdpPort { get; init; } = ProtocolConstants.DefaultUdpPort;

        /// <summary>
        /// Бітова маска груп телеметрії, доступних у поточній інтеграції.
        /// </summary>
        [JsonPropertyName("supportedGroups")]
        public uint SupportedGroups { get; init; } = (uint)TelemetryGroupMask.All;

        /// <summary>
        /// Максимальна частота відправки телеметрії, Гц.
        /// </summary>
        [JsonPropertyName("maxRateHz")]
        public int MaxRateHz { get; init; } = 60;

        /// <summary>
        /// Чи активна ігрова сесія.
        /// </summary>
        [JsonPropertyName("sessionActive")]
        public bool SessionActive { get; init; }
    }
}
