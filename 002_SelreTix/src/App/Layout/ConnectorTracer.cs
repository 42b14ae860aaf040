/*
 * Follows a fixture's drain path through Revit connectors. It records the visited points in meters
 * and the elements it crosses, so the run's shape can be measured. The helpers read connectors
 * from family instances or MEP curves, and they absorb exceptions from Revit calls.
 */
#nullable enable
using System;
using System.Collections.Generic;
using App.Text;
using Autodesk.Revit.DB;
using DrainVent;

namespace App.Layout
{
    public static partial class ConnectorTracer
    {
        private const string MODULO = "SelreTix";
        private const double SELLO_SOLIDO_MAX_M = 0.3;

        public static readonly BuiltInCategory[] Categorias = new BuiltInCategory[] { BuiltInCategory.OST_PlumbingFixtures };

        /// <summary>
        /// Each step enters the next element through NextConnector, leaves it by the opposite
        /// connector, and adds both origins to recorrido. Only the distance across each element
        /// counts toward largo. The walk stops after 60 steps, at a dead end, or once largo reaches
        /// recorridoMaxM.
        /// </summary>
        private static void Walk(Document doc, Connector inicio, double recorridoMaxM, HashSet<long> visitados, List<Point3> recorrido, List<Element> elementos)
        {
            Connector actual = inicio;
            double largo = 0d;
            recorrido.Add(ToPoint(actual.Origin));
            for (int paso = 0; paso < 60; paso++)
            {
                Connector siguiente = NextConnector(actual, visitados);
                if (siguiente == null) return;
                Element dueno = siguiente.Owner;
                if (dueno == null) return;
                elementos.Add(dueno);
                Connector salida = OppositeConnector(dueno, siguiente);
                if (salida == null) return;
                largo += ToMeters(siguiente.Origin.DistanceTo(salida.Origin));
                recorrido.Add(ToPoint(siguiente.Origin));
                recorrido.Add(ToPoint(salida.Origin));
                if (largo >= recorridoMaxM) return;
                actual = salida;
            }
        }

        /// <summary>
        /// The connector joined to actual that belongs to an element not yet walked (its owner is
        /// then marked as walked); null at a dead end.
        /// </summary>
        private static Connector? NextConnector(Connector actual, HashSet<long> visitados)
        {
            if (!IsConnected(actual)) return null;
            foreach (Connector otro in actual.AllRefs)
            {
                Element? dueno = otro.Owner;
                if (dueno == null || dueno.Id == actual.Owner?.Id) continue;
                if (!visitados.Add(dueno.Id.Value)) continue;
                return otro;
            }
            return null;
        }

        /// <summary>The element's connector farthest from the one it was entered by; null if it has no other.</summary>
        private static Connector? OppositeConnector(Element elemento, Connector entrada)
        {
            Connector? salida = null;
            double lejos = -1;
            foreach (Connector c in Connectors(elemento))
            {
                if (ReferenceEquals(c, entrada)) continue;
                double d = c.Origin.DistanceTo(entrada.Origin);
                if (d > lejos) { lejos = d; salida = c; }
            }
            return salida;
        }

        /// <summary>
        /// El punto de desagüe de un aparato: si tiene conector de tubería y si ese conector está
        /// conectado a algo.
        /// </summary>
        public static PlumbingConnection Read(Document doc, Element aparato)
        {
            Connector? desague = DrainConnector(aparato);
            return new PlumbingConnection
            {
                Id = aparato.Id.Value,
                Nombre = aparato.Name,
                Tipo = doc.GetElement(aparato.GetTypeId())?.Name ?? aparato.Name,
                Categoria = aparato.Category?.Name ?? StringTable.GetString56(),
                Nivel = LevelName(doc, aparato),
                TieneDesague = desague != null,
                Conectado = desague != null && IsConnected(desague)
            };
        }

        /// <summary>
        /// La evidencia del sello: se recorre el desagüe desde el aparato hasta recorridoMaxM y se
        /// mide cuánto sube tras su punto más bajo; el primer elemento del recorrido con nombre de
        /// trampa queda como referencia.
        /// </summary>
        public static SealRecord Trace(Document doc, Element aparato, double recorridoMaxM)
        {
            var evidencia = new SealRecord();
            Connector? desague = DrainConnector(aparato);
            if (desague == null || !IsConnected(desague)) return evidencia;
            var recorrido = new List<Point3>();
            var elementos = new List<Element>();
            Walk(doc, desague, recorridoMaxM, new HashSet<long> { aparato.Id.Value }, recorrido, elementos);
            Element? trampa = elementos.Find(e => Inspector.ContainsTrapWord(e.Name));
            if (trampa != null) evidencia.Elemento = trampa.Name;
            double? subida = Inspector.MeasureRise(recorrido);
            if (subida.HasValue && subida.Value <= SELLO_SOLIDO_MAX_M)
            {
                evidencia.Nivel = ObstacleLevel.Recorrido;
                evidencia.SelloM = subida.Value;
            }
            return evidencia;
        }

        private static Connector? DrainConnector(Element aparato)
        {
            foreach (Connector c in Connectors(aparato))
                if (c.Domain == Domain.DomainPiping) return c;
            return null;
        }

        internal static IEnumerable<Connector> Connectors(Element? elemento)
        {
            // Family instances expose their connectors through their MEP model, and MEP curves
            // through their own manager. Any other element yields no connectors.
            ConnectorManager? gestor = (elemento as FamilyInstance)?.MEPModel?.ConnectorManager
                                       ?? (elemento as MEPCurve)?.ConnectorManager;
            if (gestor?.Connectors == null) yield break;
            foreach (Connector conector in gestor.Connectors)
                yield return conector;
        }

        private static bool IsConnected(Connector conector)
        {
            try
            {
                return conector.IsConnected;
            }
            catch (Exception)
            {
                // If Revit throws while this is read, the connector is treated as not connected.
                return false;
            }
        }

        private static string LevelName(Document doc, Element elemento)
        {
            try
            {
                // Falls back to the same StringTable text when the element has no level or the
                // lookup throws.
                return (doc.GetElement(elemento.LevelId) as Level)?.Name ?? StringTable.GetString56();
            }
            catch (Exception)
            {
                return StringTable.GetString56();
            }
        }

        private static Point3 ToPoint(XYZ punto) => new Point3(ToMeters(punto.X), ToMeters(punto.Y), ToMeters(punto.Z));

        /// <summary>
        /// Revit keeps lengths in feet internally, so 1.0 becomes 0.3048 m.
        /// </summary>
        private static double ToMeters(double valor) => UnitUtils.ConvertFromInternalUnits(valor, UnitTypeId.Meters);
    }
}
