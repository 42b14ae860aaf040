/*
 * Carries what a placement needs: RfaPath and a family name, plus optional success and error
 * callbacks that each take a string.
 */
using System;

#nullable enable

namespace MelmeBex.Services.Skp
{
    public class PlacementRequest
    {
        public string RfaPath { get; set; } = string.Empty;
        public string FamilyName { get; set; } = string.Empty;
        public Action<string>? OnSuccess { get; set; }
        public Action<string>? OnError { get; set; }
    }
}
