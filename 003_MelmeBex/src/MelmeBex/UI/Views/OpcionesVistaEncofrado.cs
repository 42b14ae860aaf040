/*
 * Given a formwork module, reads its enable rules and its preset measures and wires both into a
 * WPF view by looking up elements by name. Each rule pairs a toggle button name, optionally
 * prefixed with "!", with target element names. A target is enabled while any of its toggles is
 * active, and this is recomputed on every check, uncheck and load. Choosing a preset in the combo
 * box fills the named text boxes, and typing in those boxes selects the matching preset or the
 * trailing custom entry. A shared busy flag stops each direction from retriggering the other.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using MelmeBex.Localization;
using MelmeBex.Models.Encofra.Diseno;

namespace MelmeBex.UI.Views
{
    /// <summary>
    /// Interactividad de las vistas del diseñador: bloquea las capas que no
    /// hacen nada (el módulo ya las dicta) y ofrece medidas tipo predefinidas.
    /// En un módulo sin reglas no cambia nada.
    /// </summary>
    internal static class OpcionesVistaEncofrado
    {
        /// <summary>Nombre con el que la cinta deja las medidas predefinidas.</summary>
        public const string NombreLista = "CmbMedidas";

        /// <summary>Aplica reglas y medidas del módulo recién elegido a la vista.</summary>
        public static void Aplicar(FrameworkElement vista, ModuloEncofrado modulo)
        {
            // Rules whose names don't resolve in the view are skipped, and the measure list is
            // wired only when the combo box exists.
            Bloquear(vista, MedidasEncofrado.Bloqueos(modulo));
            if (vista.FindName(NombreLista) is ComboBox lista)
                Medidas(vista, lista, MedidasEncofrado.PresetsForModule(modulo));
        }

        /// <summary>
        /// Enciende y apaga las capas mientras haya cambios: cada pasada turna
        /// todos los pares, y al estabilizarse se ha llegado al punto fijo.
        /// </summary>
        private static void Bloquear(FrameworkElement vista,
                                      IReadOnlyList<(string Disparador, string[] Objetivos)> reglas)
        {
            List<(ToggleButton Disparador, bool Invertida, UIElement Objetivo)> dependencias = [];
            foreach (var (disparador, objetivos) in reglas)
            {
                // A "!" prefix inverts the rule, so the target is enabled while the toggle is
                // unchecked.
                bool invertida = disparador.StartsWith("!");
                // Missing names, or names that are not toggle buttons, drop the rule without
                // error, and missing targets are dropped the same way.
                if (vista.FindName(disparador.TrimStart('!')) is not ToggleButton modo) continue;
                foreach (string nombre in objetivos)
                    if (vista.FindName(nombre) is UIElement objetivo)
                        dependencias.Add((modo, invertida, objetivo));
            }
            if (dependencias.Count == 0) return;

            void Turnar()
            {
                // Repeats until a pass changes nothing, capped at four passes. This is needed
                // because a target may itself be a trigger for another target, and a disabled
                // trigger counts as inactive.
                for (int pasada = 0; pasada < 4; pasada++)
                {
                    bool cambio = false;
                    // Targets with several triggers are combined with OR: one enabled, active
                    // trigger is enough.
                    foreach (var capa in dependencias.GroupBy(d => d.Objetivo))
                    {
                        // Example: an enabled, checked, non-inverted trigger gives (true !=
                        // false), which is true, so the target stays on.
                        bool debe = capa.Any(d => d.Disparador.IsEnabled
                                                 && (d.Disparador.IsChecked == true) != d.Invertida);
                        if (capa.Key.IsEnabled == debe) continue;
                        capa.Key.IsEnabled = debe;
                        cambio = true;
                    }
                    if (!cambio) return;
                }
            }

            // Distinct makes a toggle that drives several targets subscribe only once.
            foreach (var disparador in dependencias.Select(d => d.Disparador).Distinct())
            {
                disparador.Checked += (_, _) => Turnar();
                disparador.Unchecked += (_, _) => Turnar();
            }
            vista.Loaded += (_, _) => Turnar();
        }

        /// <summary>Carga las medidas y rellena los campos al elegir una.</summary>
        private static void Medidas(FrameworkElement vista, ComboBox lista,
                                    IReadOnlyList<MedidaPredefinida> medidas)
        {
            foreach (MedidaPredefinida medida in medidas)
                lista.Items.Add(Lang.Get(medida.Clave));
            lista.Items.Add(Lang.Get("Encofra_Medidas_Personalizado"));
            // The custom entry sits after the presets, so its index equals the preset count; with
            // 3 presets, custom is index 3.
            int personalizado = medidas.Count;

            // Only text boxes named by at least one preset, deduplicated, trigger recognition.
            List<TextBox> campos = medidas.SelectMany(m => m.Campos.Keys)
                                          .Distinct().Select(n => vista.FindName(n) as TextBox)
                                          .Where(t => t != null).ToList()!;
            // Set while this code itself writes the selection or the texts, so the handlers ignore
            // their own writes.
            bool ocupado = false;
            TextBox? Campo(string n) => vista.FindName(n) as TextBox;
            void Reconocer()
            {
                int i = 0;
                while (i < medidas.Count && !medidas[i].Coincide(n => Campo(n)?.Text)) i++;
                ocupado = true;
                lista.SelectedIndex = i;
                ocupado = false;
            }

            lista.SelectionChanged += (_, _) =>
            {
                int elegida = lista.SelectedIndex;
                // Choosing custom, or clearing the selection, leaves the fields untouched.
                if (ocupado || elegida < 0 || elegida >= personalizado) return;

                ocupado = true;
                foreach (KeyValuePair<string, string> par in medidas[elegida].Campos)
                    if (vista.FindName(par.Key) is TextBox campo) campo.Text = par.Value;
                ocupado = false;
            };
            foreach (TextBox campo in campos)
                campo!.TextChanged += (_, _) => { if (!ocupado) Reconocer(); };
            // On load, the selection reflects the texts the view starts with.
            vista.Loaded += (_, _) => Reconocer();
        }
    }
}
