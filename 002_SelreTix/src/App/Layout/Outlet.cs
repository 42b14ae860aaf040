/*
 * Holds one outlet's placement data: Pano, Recorrido, a Position, a height, a type id, the
 * FixtureKind in Motivo, an ItemState, and whether it was set by hand. SeColoca turns the state
 * into the placeable-or-not decision that Layout2 counts. Clone gives a separate Outlet instance,
 * so layout snapshots do not share outlet objects with the live list.
 */
using System.Diagnostics;
using Electrical.Catalog;
namespace App.Layout
{
    public sealed class Outlet
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private int pano;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private double recorrido;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private Point2D position;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private double alturaM;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private long tipoId;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private FixtureKind motivo = FixtureKind.Muro;

        /// <summary>
        /// New outlets start as Enposicion, with Motivo Muro and Manual false, so an outlet counts
        /// as placeable until its state is set to Bloqueada.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private ItemState estado = ItemState.Enposicion;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private bool manual;

        public int Pano
        {
            get
            {
                return pano;
            }
            set
            {
                pano = value;
            }
        }

        public double Recorrido
        {
            get
            {
                return recorrido;
            }
            set
            {
                recorrido = value;
            }
        }

        public Point2D Position
        {
            get
            {
                return position;
            }
            set
            {
                position = value;
            }
        }

        public double AlturaM
        {
            get
            {
                return alturaM;
            }
            set
            {
                alturaM = value;
            }
        }

        public long TipoId
        {
            get
            {
                return tipoId;
            }
            set
            {
                tipoId = value;
            }
        }

        public FixtureKind Motivo
        {
            get
            {
                return motivo;
            }
            set
            {
                motivo = value;
            }
        }

        public ItemState Estado
        {
            get
            {
                return estado;
            }
            set
            {
                estado = value;
            }
        }

        public bool Manual
        {
            get
            {
                return manual;
            }
            set
            {
                manual = value;
            }
        }

        /// <summary>
        /// Every state other than Bloqueada counts as placeable, so this is the exact complement of
        /// the Bloqueadas count in Layout2.
        /// </summary>
        public bool SeColoca
        {
            get
            {
                return Estado != ItemState.Bloqueada;
            }
        }

        /// <summary>
        /// Copies all eight properties one by one into a new instance. A field added to Outlet must
        /// be added here too, or clones kept in undo snapshots will lose it.
        /// </summary>
        public Outlet Clone()
        {
            return new Outlet
            {
                Pano = Pano,
                Recorrido = Recorrido,
                Position = Position,
                AlturaM = AlturaM,
                TipoId = TipoId,
                Motivo = Motivo,
                Estado = Estado,
                Manual = Manual
            };
        }

        public Outlet()
        {
        }
    }
}
