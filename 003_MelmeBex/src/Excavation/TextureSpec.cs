/*
 * Holds texture data and derives a signature string from its colour, texture and rounded size.
 */
#nullable enable
using System;
using System.Linq;
using App.Resources;

namespace Excavation
{
    internal sealed class TextureSpec
    {
        public string? Textura;
        public string Nombre = StringTable.DecodedString195();
        public byte[] FillColor = new byte[]{200, 200, 200, 255};
        public string? TexturaFaltante;
        public double AnchoPulg;
        public double AltoPulg;
        public string Firma
        {
            get
            {
                // Nombre and TexturaFaltante stay out; a null Textura adds nothing; sizes round to
                // three places and print in the current culture.
                return string.Join<byte>(StringTable.GetString516(), FillColor) + StringTable.GetString547() + Textura + StringTable.GetString547() + Math.Round(AnchoPulg, 3).ToString() + StringTable.GetString547() + Math.Round(AltoPulg, 3).ToString();
            }
        }
    }
}
