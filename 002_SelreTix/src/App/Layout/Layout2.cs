/*
 * Gathers one working layout: a Footprint, the wall runs, the solid outlines, the outlets, a
 * RoomKind defaulting to Generico, and two flags. The counting properties query Tomas with LINQ on
 * every read, so they always reflect the current list and each read costs a pass over it. Clone
 * produces the snapshot that UndoHistory stores. It copies the outlets and shares everything else.
 */
using System.Diagnostics;
using System.Linq;
using System.Collections.Generic;
using Electrical.Catalog;
namespace App.Layout
{
    public sealed class Layout2
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private Footprint contorno;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private List<Wall2> panos = new List<Wall2>();

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private List<Solid2> solidos = new List<Solid2>();

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private List<Outlet> tomas = new List<Outlet>();

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private RoomKind tipo = RoomKind.Generico;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private bool huboMobiliario;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private bool editado;

        public Footprint Contorno
        {
            get
            {
                return contorno;
            }
            set
            {
                contorno = value;
            }
        }

        public List<Wall2> Panos
        {
            get
            {
                return panos;
            }
            set
            {
                panos = value;
            }
        }

        public List<Solid2> Solidos
        {
            get
            {
                return solidos;
            }
            set
            {
                solidos = value;
            }
        }

        public List<Outlet> Tomas
        {
            get
            {
                return tomas;
            }
            set
            {
                tomas = value;
            }
        }

        public RoomKind Tipo
        {
            get
            {
                return tipo;
            }
            set
            {
                tipo = value;
            }
        }

        public bool HuboMobiliario
        {
            get
            {
                return huboMobiliario;
            }
            set
            {
                huboMobiliario = value;
            }
        }

        public bool SinMuros
        {
            get
            {
                return Panos.Count == 0;
            }
        }

        public bool Editado
        {
            get
            {
                return editado;
            }
            set
            {
                editado = value;
            }
        }

        /// <summary>
        /// Counts outlets whose SeColoca is true. Together with Bloqueadas it always sums to
        /// Tomas.Count, because SeColoca is false exactly for Bloqueada.
        /// </summary>
        public int Colocables
        {
            get
            {
                return Tomas.Count((Outlet a) => a.SeColoca);
            }
        }

        public int Bloqueadas
        {
            get
            {
                return Tomas.Count((Outlet a) => a.Estado == ItemState.Bloqueada);
            }
        }

        /// <summary>
        /// Counts by Motivo, not by Estado, so a blocked outlet with Motivo Meson is still
        /// included.
        /// </summary>
        public int SobreMeson
        {
            get
            {
                return Tomas.Count((Outlet a) => a.Motivo == FixtureKind.Meson);
            }
        }

        /// <summary>
        /// Requires at least one wall run and at least one outlet that is not Bloqueada. An empty
        /// Tomas, or one where every outlet is blocked, makes the layout invalid.
        /// </summary>
        public bool Valido
        {
            get
            {
                return !SinMuros && Colocables > 0;
            }
        }

        /// <summary>
        /// Only Tomas is copied, outlet by outlet. Panos, Solidos and Contorno are the same
        /// references as in the source. Editing a wall's Estorbos or a solid's points through
        /// either object therefore changes both the live layout and every snapshot taken from it.
        /// </summary>
        public Layout2 Clone()
        {
            return new Layout2
            {
                Contorno = Contorno,
                Panos = Panos,
                Solidos = Solidos,
                Tomas = (from a in Tomas
                         select a.Clone()).ToList(),
                Tipo = Tipo,
                HuboMobiliario = HuboMobiliario,
                Editado = Editado
            };
        }

        public Layout2()
        {
        }
    }
}
