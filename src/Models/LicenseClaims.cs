/*
 * Holds license claims whose JSON keys are fixed by JsonPropertyName, so System.Text.Json maps
 * short keys like v and kid to Version and KeyId regardless of property names.
 */
using System;
using System.Text.Json.Serialization;

namespace Selvedor.Models;

public sealed record LicenseClaims(
    [property: JsonPropertyName("v")] int Version,
    [property: JsonPropertyName("kid")] string KeyId,
    [property: JsonPropertyName("licenseId")] string LicenseId,
    [property: JsonPropertyName("instanceId")] string InstanceId,
    [property: JsonPropertyName("deviceHash")] string DeviceHash,
    [property: JsonPropertyName("edition")] string Edition,
    [property: JsonPropertyName("issuedAt")] DateTimeOffset IssuedAt,
    [property: JsonPropertyName("updatesUntil")] DateTimeOffset UpdatesUntil);
