/*
 * Collects proposed starting values for form controls into a dictionary keyed by control, each
 * value paired with a note saying where it comes from. Callers chain the group methods (bar type,
 * cover, beam, column, stirrups, mesh) on one instance. Each method reads a suggestion object,
 * builds its notes through TextosSugerencia and Lang, and passes every entry through Poner. Viga
 * and Columna hand their stirrups to Estribos. Nothing is written to the controls here; the caller
 * reads Resultado and decides how to apply each entry.
 */
using System.Collections.Generic;
using RalnoVan.Localization;
using RalnoVan.UI;
using RalnoVan.UI.Controls;

namespace RalnoVan.UI
{
    /// <summary>
    /// Propone valores INICIALES por GRUPO, a partir de los datos ya extraídos del elemento
    /// seleccionado y del contexto (diámetros disponibles, recubrimiento según la norma para la viga
    /// o columna). Es la misma lógica para las tres ventanas: cada una declara sus campos de
    /// una vez y llama a los métodos de grupo; la interfaz decide DÓNDE se escribe.
    ///
    /// Regla general: proponemos lo que podemos justificar y, cuando
    /// no, la propuesta más segura y la mejor VISIBLE para corregir (primera de la lista, cero si
    /// el campo es cantidad). La nota, por tanto, siempre dice DE DÓNDE sale el valor.
    /// </summary>
    internal sealed class MapaSugerencia
    {
        /// <summary>
        /// Returns the live dictionary, not a copy, so later calls on this instance still change
        /// what a caller already holds.
        /// </summary>
        public IDictionary<System.Windows.Controls.Control, Sugerido> Resultado => _mapa;

        public MapaSugerencia Poner(
            System.Windows.Controls.Control campo, object valor, string nota = null)
        {
            // A null control means the window has no such field, and a null value means there is
            // nothing to propose, so both are skipped without error. A second call for the same
            // control replaces the earlier entry, so the last group method to touch a control
            // wins.
            if (campo != null && valor != null) _mapa[campo] = new Sugerido(valor, nota);
            return this;
        }

        /// <summary>Tipo de barra: la primera de la lista disponible.</summary>
        public MapaSugerencia Tipo(System.Windows.Controls.ComboBox combo)
        {
            if (combo != null && combo.Items.Count > 0)
                Poner(combo, combo.Items[0]?.ToString(), Lang.Get("Sug_Tipo"));
            return this;
        }

        public MapaSugerencia Recubrimiento(
            System.Windows.Controls.Control campo, double valorMm, TipoElemento tipo, DatosBase datos)
            => Poner(campo, valorMm, TextosSugerencia.Recubrimiento(tipo, datos));

        public MapaSugerencia Viga(SugerenciaAcero s,
            System.Windows.Controls.Control superior, System.Windows.Controls.Control cantidadSuperior,
            System.Windows.Controls.Control bastonSuperior, System.Windows.Controls.Control cantidadBastonSuperior,
            System.Windows.Controls.Control inferior, System.Windows.Controls.Control cantidadInferior,
            System.Windows.Controls.Control bastonInferior, System.Windows.Controls.Control cantidadBastonInferior,
            System.Windows.Controls.Control estribo, System.Windows.Controls.Control distribucion,
            System.Windows.Controls.Control ambos, System.Windows.Controls.Control conPata,
            System.Windows.Controls.Control pata,
            System.Windows.Controls.Control lateral = null, System.Windows.Controls.Control cantidadLateral = null,
            System.Windows.Controls.Control separacionLateral = null)
        {
            // Main bars, extra bars and hooks are proposed only when both the top and bottom bars
            // are known; stirrups and side bars below are handled either way.
            if (s.Superior != null && s.Inferior != null)
            {
                string principal = TextosSugerencia.AceroViga(s);
                string bastones = Lang.Get("Sug_Bastones");
                string gancho = TextosSugerencia.Pata(s.PataMm);

                Poner(superior, s.Superior.Nombre, principal);
                Poner(cantidadSuperior, s.CantidadSuperior, principal);
                Poner(inferior, s.Inferior.Nombre, principal);
                Poner(cantidadInferior, s.CantidadInferior, principal);

                // Sin bastones adicionales, por defecto 0.
                Poner(bastonSuperior, s.Superior.Nombre, bastones);
                Poner(cantidadBastonSuperior, 0, bastones);
                Poner(bastonInferior, s.Inferior.Nombre, bastones);
                Poner(cantidadBastonInferior, 0, bastones);

                Poner(conPata, true, gancho);
                Poner(pata, s.PataMm, gancho);
            }

            // The top bar is passed as the longitudinal reference for the stirrup-diameter note.
            Estribos(s.Estribos, s.Superior, estribo, distribucion, ambos,
                TextosSugerencia.EstribosViga(s.Estribos));

            if (s.Lateral != null && s.LateralPorCara > 0)
            {
                string piel = string.Format(
                    Lang.Get("Sug_PielSi"), s.LateralPorCara, TextosSugerencia.Mm(s.LateralSeparacionMm));
                Poner(lateral, s.Lateral.Nombre, piel);
                // The field holds the total for both faces: 2 bars per face gives 4.
                Poner(cantidadLateral, 2 * s.LateralPorCara, piel);
                Poner(separacionLateral, s.LateralSeparacionMm, piel);
            }
            else
            {
                // Without side bars only the count gets an entry, set to 0; the bar and spacing
                // fields get no suggestion.
                Poner(cantidadLateral, 0, Lang.Get("Sug_Piel"));
            }

            return this;
        }

        public MapaSugerencia Columna(SugerenciaAceroColumna s,
            System.Windows.Controls.Control barra, System.Windows.Controls.Control cantidad,
            System.Windows.Controls.Control estribo, System.Windows.Controls.Control distribucion,
            System.Windows.Controls.Control ambos = null,
            System.Windows.Controls.Control gancho = null, System.Windows.Controls.Control pata = null)
        {
            if (s.Longitudinal != null)
            {
                string nota = TextosSugerencia.AceroColumna(s);
                Poner(barra, s.Longitudinal.Nombre, nota);
                Poner(cantidad, s.Cantidad, nota);

                string patac = TextosSugerencia.Pata(s.PataMm);
                Poner(gancho, true, patac);
                Poner(pata, s.PataMm, patac);
            }

            Estribos(s.Estribos, s.Longitudinal, estribo, distribucion, ambos,
                TextosSugerencia.EstribosColumna(s.Estribos));
            return this;
        }

        public MapaSugerencia Estribos(SugerenciaEstribos e, BarraRebar longitudinal,
            System.Windows.Controls.Control estribo, System.Windows.Controls.Control distribucion,
            System.Windows.Controls.Control ambos, string notaDistribucion)
        {
            // Without a stirrup bar nothing is proposed, not even the distribution or the
            // both-ends flag.
            if (e.Barra == null) return this;

            Poner(estribo, e.Barra.Nombre, TextosSugerencia.DiametroEstribo(longitudinal, e));
            Poner(distribucion, e.Distribucion, notaDistribucion);
            // Whenever a stirrup bar exists, the both-ends option is proposed as true.
            Poner(ambos, true, Lang.Get("Sug_Extremos"));
            return this;
        }

        public MapaSugerencia Malla(SugerenciaMalla m,
            System.Windows.Controls.Control barra, System.Windows.Controls.Control separacion,
            string nota = null)
        {
            if (m.Barra == null) return this;

            // A note supplied by the caller takes precedence over the generated mesh note.
            nota = nota ?? TextosSugerencia.Malla(m);
            Poner(barra, m.Barra.Nombre, nota);
            Poner(separacion, m.SeparacionMm, nota);
            return this;
        }

        /// <summary>
        /// Keyed by control instance, so each field holds at most one suggestion.
        /// </summary>
        private readonly Dictionary<System.Windows.Controls.Control, Sugerido> _mapa =
            new Dictionary<System.Windows.Controls.Control, Sugerido>();
    }
}
