/*
 * Records one named interval from Desde to Hasta, classified by an ObstacleKind that defaults to
 * Mobiliario. Wall2 keeps a list of these in Estorbos. The setters neither order nor check the two
 * bounds.
 */
using System.Diagnostics;
using System;
using App.Text;
namespace App.Layout
{
    public sealed class Zone
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private ObstacleKind clase = ObstacleKind.Mobiliario;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string nombre = StringTable.GetString56();

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private double desde;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private double hasta;

        public ObstacleKind Clase
        {
            get
            {
                return clase;
            }
            set
            {
                clase = value;
            }
        }

        public string Nombre
        {
            get
            {
                return nombre;
            }
            set
            {
                nombre = value;
            }
        }

        public double Desde
        {
            get
            {
                return desde;
            }
            set
            {
                desde = value;
            }
        }

        public double Hasta
        {
            get
            {
                return hasta;
            }
            set
            {
                hasta = value;
            }
        }

        /// <summary>
        /// Clamps at zero, so a reversed interval such as Desde 2.0 and Hasta 1.5 reports 0 rather
        /// than -0.5. Desde and Hasta themselves are left as they were set.
        /// </summary>
        public double Largo
        {
            get
            {
                return Math.Max(0, Hasta - Desde);
            }
        }

        public Zone()
        {
        }
    }
}
