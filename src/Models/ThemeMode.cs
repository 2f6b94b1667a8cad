/*
 * App theme choice, System, Light or Dark, serialized to JSON by name.
 */
using System.Text.Json.Serialization;

namespace MeetingScribe.Models;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum ThemeMode { System, Light, Dark }
