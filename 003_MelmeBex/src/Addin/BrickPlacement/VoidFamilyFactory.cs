/*
 * The families the add-in makes and manages itself (voids, bricks, spacers), told apart by name
 * so lists of the user's families can leave them out.
 */
using System;
using App.Resources;

namespace Addin.BrickPlacement
{
    public static partial class VoidFamilyFactory
    {
        /// <summary>True for a void family (its name carries the void tag), a brick family or a spacer family.</summary>
        public static bool IsManagedFamilyName(string nombre) =>
            !string.IsNullOrEmpty(nombre)
            && (nombre.IndexOf(StringTable.GetString5380(), StringComparison.OrdinalIgnoreCase) >= 0
                || BrickFamilyBuilder.IsPrefixedFamilyName(nombre)
                || CladdingDadoFamily.IsCladdingFamilyName(nombre));
    }
}
