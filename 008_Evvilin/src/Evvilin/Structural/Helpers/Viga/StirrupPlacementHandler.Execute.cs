/*
 * Places the stirrups for every selected beam in one transaction, once SetParameters has run:
 * positions along each beam line come from CalcularPosicionesCorrectas, and one stirrup is built
 * at each. OnOperationComplete reports whether any stirrup was placed, with the count.
 */
using System;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Core;
using Evvilin.Structural.Models.Viga;

namespace Evvilin.Structural.Helpers.Viga
{
    public partial class StirrupPlacementHandler
    {
        public void Execute(UIApplication app)
        {
            if (parameters == null || parameters.TipoBarra == null || parameters.SelectedBeams.Count == 0)
            {
                OnOperationComplete?.Invoke(false, GetName());
                return;
            }

            int colocados = 0;
            try
            {
                double recubrimientoFt = parameters.Recubrimiento * Constants.METERS_TO_FEET;
                using (var tx = new Transaction(doc, GetName()))
                {
                    tx.Start();
                    foreach (FamilyInstance viga in parameters.SelectedBeams.OfType<FamilyInstance>())
                    {
                        if (!((viga.Location as LocationCurve)?.Curve is Line linea)) continue;
                        var seccion = ObtenerSeccionViga(viga);
                        var posiciones = CalcularPosicionesCorrectas(linea.Length, recubrimientoFt,
                            parameters.ZonasEspaciado, parameters.RestoEspaciado, parameters.AmbosSentidos);
                        foreach (double posicion in posiciones)
                        {
                            if (CrearEstriboEnPosicion(viga, linea, posicion, seccion, recubrimientoFt)) colocados++;
                        }
                    }
                    tx.Commit();
                }
                OnOperationComplete?.Invoke(colocados > 0, colocados.ToString());
            }
            catch (Exception ex)
            {
                Logger2.LogError(GetName(), ex);
                OnOperationComplete?.Invoke(false, ex.Message);
            }
        }
    }
}
