/*
 * Carries the meshes and volumes of one earthwork run and derives the reported quantities from
 * them. The calculator fills the meshes, the two LayerSplit volumes, the platform area, the base
 * thickness and the trench list; every total here is computed on read, so replacing an input never
 * leaves a stale figure. The balance methods take a SoilParameters so compaction and bulking are
 * applied only at report time.
 */
using System;
using System.Collections.Generic;

namespace Addin.BrickPlacement
{
    // Volúmenes de movimiento de tierras (m3).
    public sealed class EarthworkResult
    {
        /// <summary>
        /// Natural is the input terrain; Nivelado is the graded surface, or the terrain itself when
        /// there are no platforms; Excavado stays null unless at least one trench was added.
        /// </summary>
        private TriangleMesh2 natural = null;
        private TriangleMesh2 nivelado = null;
        private List<Vertex3D> puntosNivelado = new List<Vertex3D>();
        private TriangleMesh2 excavado;
        /// <summary>
        /// Holds only trenches whose surrounding ground rises above their floor.
        /// </summary>
        private readonly List<Platform> zanjas = new List<Platform>();
        /// <summary>
        /// Grading volumes of the graded surface against the natural terrain; keeps its initial
        /// value when there are no platforms.
        /// </summary>
        private LayerSplit explanacion = new LayerSplit();
        /// <summary>
        /// Trench volumes measured against the graded surface, not the natural terrain.
        /// </summary>
        private LayerSplit excavacion = new LayerSplit();
        private double areaPlataformas;
        private double espesorBase;
        /// <summary>
        /// Subtracted from trench excavation to give trench backfill.
        /// </summary>
        private double volumenEstructuraEnterrada;

        public TriangleMesh2 Natural
        {
            get
            {
                return this.natural;
            }

            set
            {
                this.natural = value;
            }
        }

        public TriangleMesh2 Nivelado
        {
            get
            {
                return this.nivelado;
            }

            set
            {
                this.nivelado = value;
            }
        }

        // Puntos de control del modelo nivelado.
        public List<Vertex3D> PuntosNivelado
        {
            get
            {
                return this.puntosNivelado;
            }

            set
            {
                this.puntosNivelado = value;
            }
        }

        public TriangleMesh2 Excavado
        {
            get
            {
                return this.excavado;
            }

            set
            {
                this.excavado = value;
            }
        }

        public List<Platform> Zanjas
        {
            get
            {
                return this.zanjas;
            }
        }

        public LayerSplit Explanacion
        {
            get
            {
                return this.explanacion;
            }

            set
            {
                this.explanacion = value;
            }
        }

        public LayerSplit Excavacion
        {
            get
            {
                return this.excavacion;
            }

            set
            {
                this.excavacion = value;
            }
        }

        public double AreaPlataformas
        {
            get
            {
                return this.areaPlataformas;
            }

            set
            {
                this.areaPlataformas = value;
            }
        }

        public double EspesorBase
        {
            get
            {
                return this.espesorBase;
            }

            set
            {
                this.espesorBase = value;
            }
        }

        public double VolumenEstructuraEnterrada
        {
            get
            {
                return this.volumenEstructuraEnterrada;
            }

            set
            {
                this.volumenEstructuraEnterrada = value;
            }
        }

        // Desmontes (volumen en banco: natural).
        public double CorteMasivo
        {
            get
            {
                return this.Explanacion.Encima;
            }
        }

        /// <summary>
        /// Fill is the Debajo side of the grading split, as cut is the Encima side.
        /// </summary>
        public double RellenoMasivo
        {
            get
            {
                return this.Explanacion.Debajo;
            }
        }

        public double ExcavacionZanjas
        {
            get
            {
                return this.Excavacion.Encima;
            }
        }

        /// <summary>
        /// Backfill is the trench excavation left after the buried structure, floored at zero: 40
        /// m3 dug around a 15 m3 structure gives 25 m3, and a 50 m3 structure gives 0.
        /// </summary>
        public double RellenoZanjas
        {
            get
            {
                return Math.Max(0.0, this.ExcavacionZanjas - this.VolumenEstructuraEnterrada);
            }
        }

        /// <summary>
        /// 800 m2 of platform at 0.1 m gives 80 m3 of gravel.
        /// </summary>
        public double BaseGranular
        {
            get
            {
                return this.AreaPlataformas * this.EspesorBase;
            }
        }

        public double ExcavadoTotal
        {
            get
            {
                return this.CorteMasivo + this.ExcavacionZanjas;
            }
        }

        public double RellenoTotal
        {
            get
            {
                return this.RellenoMasivo + this.RellenoZanjas;
            }
        }

        /// <summary>
        /// 200 m3 of fill with Compactacion 0.15 needs 230 m3 of material.
        /// </summary>
        public double CompactedFillVolume(ViewTemplateDefaults.SoilParameters soil)
        {
            return this.RellenoTotal * (1.0 + soil.Compactacion);
        }

        /// <summary>
        /// Positive means excavation exceeds compacted fill demand: 300 m3 dug against 230 m3
        /// needed gives +70; negative means material must be brought in.
        /// </summary>
        public double NetBalance(ViewTemplateDefaults.SoilParameters soil)
        {
            return this.ExcavadoTotal - this.CompactedFillVolume(soil);
        }

        /// <summary>
        /// Only a positive balance is bulked: +70 m3 with Esponjamiento 0.25 gives 87.5 m3 to haul;
        /// a negative balance gives 0.
        /// </summary>
        public double BulkedSurplus(ViewTemplateDefaults.SoilParameters soil)
        {
            return Math.Max(0.0, this.NetBalance(soil)) * (1.0 + soil.Esponjamiento);
        }

        /// <summary>
        /// The shortfall is the negated negative balance, not bulked: -30 gives 30, and any surplus
        /// gives 0.
        /// </summary>
        public double ShortfallVolume(ViewTemplateDefaults.SoilParameters soil)
        {
            return Math.Max(0.0, -this.NetBalance(soil));
        }
    }
}
