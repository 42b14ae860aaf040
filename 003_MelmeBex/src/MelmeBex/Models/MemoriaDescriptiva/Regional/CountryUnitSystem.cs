/*
 * Classifies a country code as imperial or metric against a fixed set of four codes.
 */
using System;
using System.Collections.Generic;

namespace MelmeBex.Models.MemoriaDescriptiva.Regional;

public static class CountryUnitSystem
{
    private static readonly HashSet<string> ImperialCountries =
        new(StringComparer.OrdinalIgnoreCase) { "US", "LR", "MM", "PR" };

    /// <summary>
    /// Null or blank codes count as metric; other codes are trimmed first, so " us " matches.
    /// </summary>
    public static bool IsImperial(string? countryCode) =>
        !string.IsNullOrWhiteSpace(countryCode) &&
        ImperialCountries.Contains(countryCode.Trim().ToUpperInvariant());

    public static bool IsMetric(string? countryCode) => !IsImperial(countryCode);
}
