/*
 * Prepares the materials used by metal formwork pieces. Each finish maps to a fixed definition of
 * name, colour, shininess, class and texture; painted frames take their colour from the chosen
 * panel colour, and aluminium panel families turn paint and sheet finishes into aluminium. De
 * resolves a finish to a material id and caches it by name, so each material is found or created
 * once per instance. Asegurar finds or creates the material by exact name and sets its properties,
 * and Vestir then adds textures, relief and gloss through an appearance asset edit scope. Failures
 * are logged and return InvalidElementId or leave the material untextured. These calls create and
 * change elements, so they need an open transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Visual;
using MelmeBex.Helpers.Encofra;
using MelmeBex.Models.EncofraMetal;

namespace MelmeBex.Helpers.EncofraMetal
{
    public sealed class MaterialesMetal
    {
        /// <summary>
        /// All material names share this prefix, and Vestir replaces part of it to build the
        /// appearance asset name.
        /// </summary>
        private const string Prefijo = "EVVILIN Encofrado metálico - ";
        private readonly Document _doc;
        private readonly ColorPanel _color;
        private readonly bool _aluminio;
        /// <summary>
        /// The cache also keeps InvalidElementId results, so a material that failed is not retried
        /// by the same instance.
        /// </summary>
        private readonly Dictionary<string, ElementId> _ids = new Dictionary<string, ElementId>(StringComparer.Ordinal);

        public MaterialesMetal(Document doc, FamiliaPanel familia, ColorPanel color)
        {
            _doc   = doc;
            _color = color;
            _aluminio = familia == MelmeBex.Models.EncofraMetal.FamiliaPanel.Aluminio;
        }

        /// <summary>
        /// Tipo de pieza -> material.
        /// </summary>
        public ElementId De(AcabadoMetal a)
        {
            // Example: for an aluminium family, Pintura and Chapa both become Aluminio, so the
            // frame and the contact sheet share one material and the panel colour is ignored.
            if (_aluminio && (a == AcabadoMetal.Pintura || a == AcabadoMetal.Chapa))
                a = AcabadoMetal.Aluminio;

            var d = Definir(a);
            // The cache is keyed by name, not by finish, because after the remapping several
            // finishes can resolve to the same definition.
            if (_ids.TryGetValue(d.Nombre, out var id)) return id;

            id = Asegurar(d);
            _ids[d.Nombre] = id;
            return id;
        }

        /// <summary>
        /// Fields not set here keep the defaults in Definicion. Riel, Pvc and the fallback are
        /// marked non-metal with their own class, and any unlisted finish gets the prop definition
        /// named "Puntal". TamanoM is later used as both the width and the height of each texture
        /// map.
        /// </summary>
        private Definicion Definir(AcabadoMetal a) => a switch
        {
            AcabadoMetal.Chapa       => new Definicion {Nombre = Prefijo + "Chapa de contacto",  Imagen = "chapa",       TamanoM = 1.0,  Red = 132, Green = 134, Blue = 134, Brillo = 0.45, Reflejo = 0.25, Relieve = 0.15},
            AcabadoMetal.Pintura     => Pintura(),
            AcabadoMetal.Aluminio    => new Definicion {Nombre = Prefijo + "Aluminio",           Imagen = "aluminio",    TamanoM = 0.6,  Red = 188, Green = 192, Blue = 196, Brillo = 0.55, Reflejo = 0.35, Relieve = 0.12},
            AcabadoMetal.Galvanizado => new Definicion {Nombre = Prefijo + "Acero galvanizado",  Imagen = "galvanizado", TamanoM = 0.5,  Red = 168, Green = 172, Blue = 174, Brillo = 0.5,  Reflejo = 0.30, Relieve = 0.1},
            AcabadoMetal.Barra       => new Definicion {Nombre = Prefijo + "Barra de anclaje",   Imagen = "barra",       TamanoM = 0.2,  Red = 60,  Green = 60,  Blue = 62,  Brillo = 0.30, Reflejo = 0.12, Relieve = 0.4},
            AcabadoMetal.Fundicion   => new Definicion {Nombre = Prefijo + "Fundición",          Imagen = "fundicion",   TamanoM = 0.15, Red = 72,  Green = 72,  Blue = 74,  Brillo = 0.25, Reflejo = 0.1,  Relieve = 0.35},
            AcabadoMetal.Riel        => new Definicion {Nombre = Prefijo + "Riel alineador",     Imagen = "negro",       TamanoM = 0.5,  Red = 34,  Green = 35,  Blue = 37,  Brillo = 0.3,  Reflejo = 0.1,  Metal = false, Relieve = 0.2, Clase = "Pintura"},
            AcabadoMetal.Bronce      => new Definicion {Nombre = Prefijo + "Tuerca mariposa",    Imagen = "bronce",      TamanoM = 0.12, Red = 152, Green = 112, Blue = 54,  Brillo = 0.45, Reflejo = 0.2,  Relieve = 0.35},
            AcabadoMetal.Pvc         => new Definicion {Nombre = Prefijo + "PVC",                Imagen = "pvc",         TamanoM = 0.3,  Red = 140, Green = 142, Blue = 144, Brillo = 0.30, Reflejo = 0.06, Metal = false, Relieve = 0.1, Clase = "Plástico"},
            _                        => new Definicion {Nombre = Prefijo + "Puntal",             Imagen = "puntal",      TamanoM = 0.4,  Red = 150, Green = 44,  Blue = 32,  Brillo = 0.35, Reflejo = 0.12, Metal = false, Relieve = 0.2, Clase = "Pintura"},
        };

        private Definicion Pintura()
        {
            // Any colour not listed falls back to the blue frame.
            var (nombre, imagen, r, g, b) = _color switch
            {
                ColorPanel.Rojo     => ("Bastidor rojo",     "rojo",     184, 32,  36),
                ColorPanel.Amarillo => ("Bastidor amarillo", "amarillo", 232, 178, 24),
                ColorPanel.Naranja  => ("Bastidor naranja",  "naranja",  226, 108, 26),
                ColorPanel.Gris     => ("Bastidor gris",     "gris",     104, 110, 116),
                _                   => ("Bastidor azul",     "azul",     24,  88,  168),
            };

            // Painted frames all share the same gloss, reflection and relief values and the
            // "Pintura" class, whatever their colour.
            return new Definicion
            {
                Nombre = Prefijo + nombre, Imagen = imagen, TamanoM = 0.8, Red = (byte)r, Green = (byte)g, Blue = (byte)b,
                Brillo = 0.4, Reflejo = 0.12, Metal = false, Relieve = 0.18, Clase = "Pintura",
            };
        }

        private ElementId Asegurar(Definicion d)
        {
            try
            {
                // A material with exactly this name is reused, so repeated runs and other
                // instances update one material instead of creating duplicates.
                var mat = new FilteredElementCollector(_doc).OfClass(typeof(Material)).Cast<Material>()
                              .FirstOrDefault(m => string.Equals(m.Name, d.Nombre, StringComparison.Ordinal))
                       ?? _doc.GetElement(Material.Create(_doc, d.Nombre)) as Material;
                if (mat == null) return ElementId.InvalidElementId;

                // Colour, class and shininess are applied again even to an existing material, so
                // any manual changes to them are overwritten.
                mat.Color         = new Color(d.Red, d.Green, d.Blue);
                mat.MaterialClass = d.Clase;
                // Brillo runs from 0 to 1 and is scaled to 0–128. For example, 0.45 gives 57.6,
                // which rounds to 58.
                mat.Shininess     = (int)Math.Round(d.Brillo * 128);
                Vestir(mat, d);

                return mat.Id;
            }
            catch (Exception ex)
            {
                EncofradoUtils.Log("MaterialesMetal", "No se pudo preparar '" + d.Nombre + "': " + ex.Message, EncofradoUtils.LogLevel.Warning);
                return ElementId.InvalidElementId;
            }
        }

        /// <summary>
        /// Aplica textura y acabado sólo sobre un asset de apariencia propio o nuevo.
        /// </summary>
        private void Vestir(Material mat, Definicion d)
        {
            // Example: "EVVILIN Encofrado metálico - Aluminio" gives the asset name "EVVILIN
            // Metal · Aluminio".
            var nombreActivo = d.Nombre.Replace("Encofrado metálico - ", "Metal · ");
            var existente = _doc.GetElement(mat.AppearanceAssetId) as AppearanceAssetElement;
            var activoPropio = existente != null && string.Equals(existente.Name, nombreActivo, StringComparison.Ordinal);
            // A material that already uses an appearance asset with a different name is left
            // untouched.
            if (existente != null && !activoPropio) return;

            var imagen = MaterialesEncofrado.Textura("evvilin_metal_" + d.Imagen + ".jpg");
            // If the texture image is not found, the appearance asset is not changed at all.
            if (imagen == null) return;
            // If this material's own asset already uses the same diffuse image, compared without
            // regard to case, the edit scope is skipped on repeat runs.
            if (activoPropio && string.Equals(MaterialesEncofrado.RutaDifusa(existente), imagen, StringComparison.OrdinalIgnoreCase)) return;

            try
            {
                // A material with no asset gets a new generic asset under the derived name. Its
                // own existing asset is edited in place.
                var activo = activoPropio
                    ? existente
                    : MaterialesEncofrado.Generica(_doc, nombreActivo);
                if (activo == null) return;

                using (var editor = new AppearanceAssetEditScope(_doc))
                {
                    var campos = editor.Start(activo.Id);

                    // If the diffuse map cannot be set, the edit is cancelled and the material's
                    // asset is not reassigned.
                    if (!MaterialesEncofrado.Mapa(campos, Autodesk.Revit.DB.Visual.Generic.GenericDiffuse, imagen, d.TamanoM, d.TamanoM))
                    { editor.Cancel(); return; }

                    var relieve = MaterialesEncofrado.Textura("evvilin_metal_" + d.Imagen + "_relieve.jpg");
                    // The relief map is optional, and the bump amount is set only when that map
                    // was applied.
                    if (relieve != null && MaterialesEncofrado.Mapa(campos, Autodesk.Revit.DB.Visual.Generic.GenericBumpMap, relieve, d.TamanoM, d.TamanoM))
                        MaterialesEncofrado.Numero(campos, Autodesk.Revit.DB.Visual.Generic.GenericBumpAmount, d.Relieve);

                    MaterialesEncofrado.Numero(campos, Autodesk.Revit.DB.Visual.Generic.GenericGlossiness,           d.Brillo);
                    MaterialesEncofrado.Numero(campos, Autodesk.Revit.DB.Visual.Generic.GenericReflectivityAt0deg,  d.Reflejo);
                    // Reflection at grazing angles is 0.4 above the facing value and capped at 1.
                    // For example, 0.25 gives 0.65, and 0.7 would give 1.0.
                    MaterialesEncofrado.Numero(campos, Autodesk.Revit.DB.Visual.Generic.GenericReflectivityAt90deg, Math.Min(1.0, d.Reflejo + 0.4));

                    // The metal flag is set only when the asset has that property and it is
                    // writable.
                    if (campos.FindByName("generic_is_metal") is AssetPropertyBoolean { IsReadOnly: false } metal)
                        metal.Value = d.Metal;

                    editor.Commit(true);
                }

                // The asset is assigned only after the scope commits, and shaded views then show
                // this render appearance.
                mat.AppearanceAssetId = activo.Id;
                mat.UseRenderAppearanceForShading = true;
            }
            catch (Exception ex)
            {
                EncofradoUtils.Log("MaterialesMetal", "Sin textura para '" + mat.Name + "': " + ex.Message, EncofradoUtils.LogLevel.Warning);
            }
        }

        /// <summary>
        /// Defaults apply to every definition that does not override them: metallic, relief 0.25
        /// and the "Metal" class.
        /// </summary>
        private sealed class Definicion
        {
            public double TamanoM;
            public byte Red;
            public byte Green;
            public byte Blue;
            public double Brillo;
            public double Reflejo;
            public string Nombre = string.Empty;
            public string Imagen = string.Empty;
            public bool Metal = true;
            public double Relieve = 0.25;
            public string Clase = "Metal";
        }
    }
}
