using System.Text.Json.Serialization;

namespace RalsaDex.Infrastructure;

/// <summary>Source-generated JSON metadata for <see cref="AppSettings"/>.</summary>
[JsonSourceGenerationOptions(WriteIndented = true)]
[JsonSerializable(typeof(AppSettings))]
internal sealed partial class SettingsJson : JsonSerializerContext;
