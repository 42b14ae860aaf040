/*
 * Holds the shared data for placing fixtures: a fixture type with its placement mode, the set of
 * ceilings found for a room, the per-point match against those ceilings, and the tally of a
 * placement run. CeilingSet stores each ceiling across four parallel lists. Add fills all four in
 * one step and SortByHeight reorders all four together, so one index always refers to the same
 * ceiling. PlacementResult keys its dictionaries by the point's index in the layout plan, and
 * those points can be matched against a CeilingSet's indices.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using SelreTix.Localization;

namespace Electrical.Catalog
{
    // Tipo de familia disponible y la forma en que se puede colocar:
    // - PorNivel:     sigue el nivel.
    // - PorCara:      se apoya sobre una cara.
    // - PorAnfitrion: se apoya sobre un elemento anfitrion.
    // - NoSoportado:  no se puede colocar.
    public sealed class PlacementSpec
    {
        /// <summary>
        /// Starts as InvalidElementId, so a spec that was never filled in points at no element.
        /// </summary>
        public ElementId Id { get; set; } = ElementId.InvalidElementId;
        public string Familia { get; set; } = "";
        public string Tipo { get; set; } = "";
        // Clasificacion lista para la UI y para el motor, segun el
        // placement de la familia.
        public PlacementMode Modo { get; set; } = PlacementMode.PorNivel;
        // Modo original de placement que informa Revit (por si la
        // interfaz quiere mostrar el detalle tecnico).
        public string ModoRevit { get; set; } = "";

        // Los modos por cara y por anfitrion necesitan localizar sobre
        // que techo cae cada punto.
        public bool NecesitaAnfitrion => Modo is PlacementMode.PorCara or PlacementMode.PorAnfitrion;
        /// <summary>
        /// True for every mode except NoSoportado, including PorNivel, which needs no host.
        /// </summary>
        public bool Soportada => Modo != PlacementMode.NoSoportado;

        public override string ToString()
        {
            // Joins family and type with " : ", so family "A" and type "B" show as "A : B".
            return Familia + " : " + Tipo;
        }
    }

    // Donde aloja cada punto: si se encontro su techo y, cuando
    // corresponde, la cara y el elemento anfitrion.
    public sealed class PlacementResult
    {
        /// <summary>
        /// Holds one entry per plan point, in point order, so entry i belongs to point i.
        /// </summary>
        public List<bool> Encontrado { get; } = new List<bool>();
        /// <summary>
        /// Only points that need a host and fell under a ceiling get a key, so readers must check
        /// for the key before using it.
        /// </summary>
        public Dictionary<int, Reference> Caras { get; } = new Dictionary<int, Reference>();
        /// <summary>
        /// Has the same keys as Caras, since both are written together.
        /// </summary>
        public Dictionary<int, ElementId> Hosts { get; } = new Dictionary<int, ElementId>();
        // Cota, en pies, del techo bajo el que cae cada punto.
        public Dictionary<int, double> Cotas { get; } = new Dictionary<int, double>();
    }

    // Resultado de detectar los techos de una sala: por cada uno se
    // guarda la ubicacion de la planta, su cota, la cara por la que se
    // colocan las luminarias y el elemento anfitrion.
    public sealed class CeilingSet
    {
        /// <summary>
        /// These four lists stay aligned by index; change them only through Add or SortByHeight.
        /// </summary>
        public List<Room2> Planta { get; } = new List<Room2>();
        public List<Reference> Caras { get; } = new List<Reference>();
        public List<ElementId> Elementos { get; } = new List<ElementId>();
        // Cota de cada techo en pies.
        public List<double> CotasPies { get; } = new List<double>();
        /// <summary>
        /// Counting Planta alone is enough because Add appends to all four lists at once.
        /// </summary>
        public int Cuantos => Planta.Count;

        /// <summary>
        /// Appending to one list alone would shift every later index out of step with the other
        /// three.
        /// </summary>
        public void Add(Room2 pos, Reference cara, ElementId elemento, double cotaPies)
        {
            Planta.Add(pos);
            Caras.Add(cara);
            Elementos.Add(elemento);
            CotasPies.Add(cotaPies);
        }

        // Ordena los techos de menor a mayor altura y deja la planta,
        // las caras, los elementos y las cotas alineados por indice.
        public void SortByHeight()
        {
            // Sorts indices rather than items so that one permutation can be applied to all four
            // lists. For heights 3.0, 2.5 and 2.8 the order is 1, 2, 0. OrderBy is stable, so
            // equal heights keep the order in which they were added.
            List<int> orden = System.Linq.Enumerable.ToList(System.Linq.Enumerable.OrderBy(
                System.Linq.Enumerable.Range(0, Planta.Count), i => Planta[i].AlturaM));
            // The new lists are fully built by ToList before any Clear runs, because the lambdas
            // read the old contents.
            List<Room2> planta = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(orden, i => Planta[i]));
            List<Reference> caras = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(orden, i => Caras[i]));
            List<ElementId> elementos = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(orden, i => Elementos[i]));
            List<double> cotas = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(orden, i => CotasPies[i]));
            Planta.Clear(); Planta.AddRange(planta);
            Caras.Clear(); Caras.AddRange(caras);
            Elementos.Clear(); Elementos.AddRange(elementos);
            CotasPies.Clear(); CotasPies.AddRange(cotas);
        }
    }

    // Resultado de colocar las luminarias: cuantas se colocaron, cuantas
    // no y el mensaje de error cuando corresponde.
    public sealed class PlacementReport
    {
        /// <summary>
        /// Together with Fallidas, this counts the attempted points.
        /// </summary>
        public int Colocadas { get; set; }
        public int Fallidas { get; set; }
        public string Error { get; set; } = "";
        // Ids de las instancias recien colocadas (para seleccionarlas y verlas).
        public List<ElementId> Nuevas { get; set; } = new List<ElementId>();
    }
}
