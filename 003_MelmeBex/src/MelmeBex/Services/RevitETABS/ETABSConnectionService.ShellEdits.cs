/*
 * Edits area objects in the connected analysis model by label. ModifyShell turns each coordinate
 * triple into a point name and replaces the area's corner list. SetShellSection assigns a section
 * property, DeleteShell removes the area, and ShellExists probes it with a point query. Every
 * method checks the connection first and treats a return code of zero from the analysis API as
 * success. Exceptions inside the try blocks become false, and only ShellExists returns false
 * without logging them.
 */
using System;
using MelmeBex.Helpers.RevitETABS;

namespace MelmeBex.Services.RevitETABS
{
    public sealed partial class ETABSConnectionService : IETABSConnection, IDisposable
    {
        /// <summary>
        /// Modifica una malla existente por label. API: EditArea.ChangeConnectivity.
        /// Firma OAPI: ChangeConnectivity(Name, NumberPoints, PointNames())
        /// </summary>
        public bool ModifyShell(string label, double[] xCoords, double[] yCoords, double[] zCoords)
        {
            // Called outside the try, so an exception it raises reaches the caller instead of
            // becoming false.
            EnsureConnected();

            try
            {
                // Construir nombres de punto por coordenada.
                string[] pointNames = new string[xCoords.Length];
                // The loop bound comes from xCoords alone; if yCoords or zCoords is shorter, the
                // index exception is caught below and the method returns false.
                for (int i = 0; i < pointNames.Length; i++)
                {
                    pointNames[i] = Punto(xCoords[i], yCoords[i], zCoords[i]);
                    // An empty name from Punto stops the edit before ChangeConnectivity runs, so
                    // the area keeps its old corners.
                    if (pointNames[i].Length == 0)
                    {
                        return false;
                    }
                }

                // Corners follow the order of the coordinate arrays; for example, three triples
                // give three names and NumberPoints = 3.
                int ret = (int)_sapModel.EditArea.ChangeConnectivity(
                    label, pointNames.Length, ref pointNames);

                return ret == 0;
            }
            catch (Exception ex)
            {
                RevitETABSLogger.Error($"ModifyShell '{label}' error: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Establece la propiedad de seccion de una malla existente.
        /// API: AreaObj.SetProperty(Name, Property, ItemType)
        /// </summary>
        public bool SetShellSection(string label, string sectionName)
        {
            EnsureConnected();

            try
            {
                // AreaObj.SetProperty(Name, Property, ItemType)
                // ItemType = 0 (Object)
                int ret = (int)_sapModel.AreaObj.SetProperty(
                    label, sectionName, 0);

                return ret == 0;
            }
            catch (Exception ex)
            {
                RevitETABSLogger.Error($"SetShellSection '{label}' error: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Elimina un objeto area por su nombre (label).
        /// API: AreaObj.Delete(Name, ItemType)
        /// </summary>
        public bool DeleteShell(string label)
        {
            EnsureConnected();

            try
            {
                int ret = (int)_sapModel.AreaObj.Delete(label, 0);
                return ret == 0;
            }
            catch (Exception ex)
            {
                RevitETABSLogger.Error($"DeleteShell '{label}' error: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Verifica si existe un area/shell con el label dado ejecutando una consulta liviana.
        /// </summary>
        public bool ShellExists(string label)
        {
            EnsureConnected();
            try
            {
                int numPoints = 0;
                string[] pointNames = Array.Empty<string>();
                // GetPoints devuelve ret != 0 si el area no existe
                int ret = (int)_sapModel.AreaObj.GetPoints(label, ref numPoints, ref pointNames);
                return ret == 0;
            }
            catch
            {
                // Any exception is reported as a missing area and, unlike in the other methods, is
                // not logged.
                return false;
            }
        }
    }
}
