/*
 * Declares the contract used to drive a model open in a structural analysis program. It covers
 * connecting and checking the session; creating and editing bars, shells, sections, materials and
 * storeys; applying loads and selections; and reading analysis results. Objects are addressed by
 * the string label that AddFrame and AddShell return, and later Modify, Set, Delete and Exists
 * calls take that label back. Parameters ending in M are in metres, stresses and moduli are in
 * kPa, and holders end the session with Dispose.
 */
using System;
using System.Collections.Generic;
using Evvilin.Bridge;
using MelmeBex.Models.RevitETABS;

namespace MelmeBex.Services.RevitETABS
{
    /// <summary>
    /// Capa común de los bridges a CSI (ETABS y SAP2000): barras, losas, secciones,
    /// materiales, selección, pisos, resultados y control del modelo abierto.
    /// </summary>
    public interface IETABSConnection : IDisposable
    {
        /// <summary>
        /// The same property appears on IRevitContext, so both sides of a link can be checked for
        /// the same CsiProducto.
        /// </summary>
        CsiProducto Producto { get; }

        /// <summary>
        /// Objeto de bloqueo para serializar el acceso al modelo.
        /// </summary>
        object Cerrojo { get; }

        bool IsConnected { get; }
        string VersionString { get; }
        string ModelPath { get; }
        /// <summary>
        /// LastError is the only member here that carries failure text. The bool results below say
        /// only whether a call worked.
        /// </summary>
        string LastError { get; }

        bool Connect();
        /// <summary>
        /// This overload takes an explicit program path and a nullable progress callback that
        /// receives text messages; pass null to skip progress.
        /// </summary>
        bool Connect(string etabsPath, Action<string>? onProgress);
        void Disconnect();
        /// <summary>
        /// Ping gives a bool check of the live session, separate from reading the IsConnected
        /// property.
        /// </summary>
        bool Ping();

        /// <summary>Ámbito de trabajo en unidades SI; se libera al salir.</summary>
        IDisposable UnidadesSI();
        /// <summary>
        /// ModeloBloqueado reports the lock state, and Desbloquear returns whether clearing the
        /// lock succeeded.
        /// </summary>
        bool AsegurarModelo();
        bool ModeloBloqueado { get; }
        bool Desbloquear();

        // ═══ BARRAS ══════════════════════════════════════════════════════════════════
        string AddFrame(double x1, double y1, double z1, double x2, double y2, double z2,
                        string sectionName, string userName);
        /// <summary>
        /// Moves both end points of an existing bar, given by its label. The coordinates are end 1
        /// then end 2, each as x, y, z.
        /// </summary>
        bool ModifyFrame(string label, double x1, double y1, double z1, double x2, double y2, double z2);
        bool SetFrameSection(string label, string sectionName);
        /// <summary>Ángulo de giro de la barra en grados.</summary>
        bool SetFrameAngle(string label, double grados);
        /// <summary>
        /// DeleteFrame, FrameExists and GetFrame take the label that AddFrame returned. GetFrame's
        /// return type allows null, so callers test it before use.
        /// </summary>
        bool DeleteFrame(string label);
        bool FrameExists(string label);
        CsiBarra? GetFrame(string label);
        /// <summary>
        /// LeerBarras returns full bar records as a read-only list, while GetAllFrameLabels returns
        /// only the labels.
        /// </summary>
        IReadOnlyList<CsiBarra> LeerBarras();
        string[] GetAllFrameLabels();

        // ═══ SHELLS ══════════════════════════════════════════════════════════════════
        string AddShell(double[] xCoords, double[] yCoords, double[] zCoords,
                        string sectionName, string userName);
        /// <summary>
        /// Takes three parallel arrays with one entry per corner, so xCoords[i], yCoords[i] and
        /// zCoords[i] form one point. A four-corner slab passes three arrays of length 4.
        /// </summary>
        bool ModifyShell(string label, double[] xCoords, double[] yCoords, double[] zCoords);
        bool SetShellSection(string label, string sectionName);
        bool DeleteShell(string label);
        bool ShellExists(string label);
        string[] GetAllShellLabels();

        /// <summary>
        /// Asigna apoyos y diafragmas a las losas dadas.
        /// Devuelve (apoyos aplicados, diafragmas asignados).
        /// </summary>
        (int apoyos, int diafragmas) AsignarApoyosYDiafragmas(IReadOnlyCollection<string> losas);

        /// <summary>
        /// Aplica un lote de cargas en el modelo, cada una sobre el objeto de su etiqueta.
        /// </summary>
        int AplicarCargas(IReadOnlyCollection<(string etiqueta, CargaPuente carga)> cargas);

        /// <summary>
        /// Selecciona en CSI las barras y áreas indicadas.
        /// </summary>
        void Seleccionar(IEnumerable<string> barras, IEnumerable<string> areas);

        /// <summary>Lee la selección actual del modelo.</summary>
        CsiSeleccion LeerSeleccion();

        // ═══ SECCIONES ═══════════════════════════════════════════════════════════════
        bool CreateRectangularSection(string name, double depthM, double widthM, string materialName);
        /// <summary>
        /// Takes a shape name instead of dimensions, unlike CreateRectangularSection, whose depth
        /// and width are in metres; a 0.60 by 0.30 m beam passes 0.60 and 0.30.
        /// </summary>
        bool CreateSteelSection(string name, string shapeName, string materialName);
        /// <summary>
        /// SectionExists checks bar sections and AreaSectionExists checks the wall and slab
        /// sections made by CreateAreaSection, so test the one that matches the create call.
        /// </summary>
        bool SectionExists(string name);
        bool AreaSectionExists(string name);

        /// <summary>
        /// Sección de área: muro o losa de espesor dado, con su material.
        /// </summary>
        bool CreateAreaSection(string name, bool muro, double espesorM, string materialName);

        // ═══ MATERIALES ══════════════════════════════════════════════════════════════
        /// <summary>Hormigón por fc (kPa), peso unitario (kN/m³), módulo (kPa) y Poisson.</summary>
        bool CreateConcreteMaterial(string name, double fcKPa, double unitWeightKNm3, double eKPa, double poisson);
        /// <summary>Acero por fy (kPa), peso unitario (kN/m³), módulo (kPa) y Poisson.</summary>
        bool CreateSteelMaterial(string name, double fyKPa, double unitWeightKNm3, double eKPa, double poisson);
        /// <summary>
        /// Lets a caller skip CreateConcreteMaterial or CreateSteelMaterial when the name already
        /// exists. Those calls take stresses in kPa, so a 28 MPa concrete passes 28000.
        /// </summary>
        bool MaterialExists(string name);
        /// <summary>Nombre del material que corresponde a un tipo dado.</summary>
        string MaterialDeTipo(int tipo);

        // ═══ PISOS ═══════════════════════════════════════════════════════════════════
        /// <summary>Pisos como (nombre, cota en metros).</summary>
        (string nombre, double cota)[] GetStories();
        /// <summary>
        /// Reemplaza los pisos del modelo por los nombres y cotas dados.
        /// </summary>
        bool SetStories(string[] names, double[] elevationsM);

        // ═══ RESULTADOS ══════════════════════════════════════════════════════════════
        bool HasResults { get; }
        /// <summary>
        /// Each result call takes a load case name, and GetLoadCaseNames lists the available names.
        /// HasResults tells whether there is analysis output to read.
        /// </summary>
        StoryForceResult[] GetStoryForces(string loadCase);
        StoryDriftResult[] GetStoryDrifts(string loadCase);
        BaseReaction[] GetBaseReactions(string loadCase);
        /// <summary>
        /// Reads one bar at a time, keyed by the same frame label that the bar members above use.
        /// </summary>
        MemberForceResult[] GetMemberForces(string frameLabel, string loadCase);
        string[] GetLoadCaseNames();
        string[] GetLoadCombinationNames();

        void RefreshView();
        /// <summary>
        /// Returns a bool outcome, and the result getters above read what an analysis produced.
        /// </summary>
        bool RunAnalysis();
    }
}
