/*
 * Places a run of stacked T-shaped columns the way LColumnRebarGenerator lays bars on a profile.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;
using RalnoVan.Models;

namespace RebarPlacement
{
    public class TColumnRebarGenerator
    {
        private readonly Document _doc;

        public TColumnRebarGenerator(Document doc)
        {
            _doc = doc;
        }

        public void Generate(List<Element> tramo, TColumnRebarConfig config)
        {
            // Each column goes through LColumnRebarGenerator.PorPerfil. Only the last column of
            // the run is marked top, and only when the config says the run tops its stack. That
            // column gets the 90° hook instead of the 40-diameter splice extension. The config
            // itself is never changed.
            for (int i = 0; i < tramo.Count; i++)
                LColumnRebarGenerator.PorPerfil(_doc, tramo[i], config.MainBarType, config.NumberOfBars, config.StirrupBarType, config.StirrupSpacing,
                    config.StirrupBothSides, config.Cover, config.IsTopColumn && i == tramo.Count - 1, config.ManualBarX, config.ManualBarY);
        }
    }
}
