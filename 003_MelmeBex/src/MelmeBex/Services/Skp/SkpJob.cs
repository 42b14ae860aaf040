/*
 * One SketchUp-to-family conversion waiting for Revit's thread: the .skp file (or the model already
 * read from it), the family's name and category, and the callbacks that report the saved .rfa path
 * or the failure.
 */
using System;
using MelmeBex.Models.Skp;

namespace MelmeBex.Services.Skp
{
    public class SkpJob
    {
        public string SkpPath { get; set; } = string.Empty;
        public string FamilyName { get; set; } = string.Empty;
        public SkpFamilyCategoryItem? Category { get; set; }
        /// <summary>The model the window already read for its preview; null reads SkpPath again.</summary>
        public SkpFile? Preloaded { get; set; }
        public Action<string>? OnSuccess { get; set; }
        public Action<SkpJob, Exception>? OnError { get; set; }
    }
}
