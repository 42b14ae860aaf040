/*
 * Writes the measures, mark and comment of each element the slab layout places, and holds the
 * material the layout was asked for by name (MaterialPropio when the document has it).
 * CollectBrickElements finds what the layouts placed: pieces of the brick families, spacers, and
 * the tagged direct shapes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Resources;
using Autodesk.Revit.DB;
using MelmeBex.Models.Ladrillo;

namespace Addin.BrickPlacement
{
    internal sealed class BrickElementWriter
    {
        private readonly Document _doc;
        private readonly TipoLadrillo _tipo;
        private readonly string _etiqueta;

        private readonly string _materialName;

        public BrickElementWriter(Document doc, TipoLadrillo tipo, string etiqueta, string materialName)
        {
            _doc = doc;
            _tipo = tipo;
            _etiqueta = etiqueta;
            _materialName = materialName;
        }

        /// <summary>The material asked for by name; invalid until ResolveMaterial finds or makes it.</summary>
        public ElementId Material { get; private set; } = ElementId.InvalidElementId;

        /// <summary>
        /// Finds the material asked for by name, or makes it in the open transaction in the brick
        /// type's colour. With no name asked for, the writer has no material of its own.
        /// </summary>
        public void ResolveMaterial()
        {
            Material = ElementId.InvalidElementId;
            if (string.IsNullOrWhiteSpace(_materialName) || _doc == null) return;
            Material = new FilteredElementCollector(_doc).OfClass(typeof(Material)).Cast<Material>()
                .FirstOrDefault(m => string.Equals(m.Name, _materialName, StringComparison.OrdinalIgnoreCase))?.Id
                ?? ElementId.InvalidElementId;
            if (Material != ElementId.InvalidElementId) return;
            Material = Autodesk.Revit.DB.Material.Create(_doc, _materialName);
            if (_tipo != null && _doc.GetElement(Material) is Material nuevo)
                nuevo.Color = new Color((byte)_tipo.ColorR, (byte)_tipo.ColorG, (byte)_tipo.ColorB);
        }

        public bool MaterialPropio => Material != ElementId.InvalidElementId;

        /// <summary>
        /// Writes length and width under the parameter names the layout uses, the slab label as
        /// mark and the comment with its two notes as instance comment. Height and volume have
        /// no parameter the callers name, so they are not written.
        /// </summary>
        public void WriteParameters(FamilyInstance instancia, double largo, double ancho, double alto, double volumen,
            string comentario, string nota1, string nota2)
        {
            if (instancia == null) return;
            SetIfWritable(instancia.LookupParameter(StringTable.GetString5369()), largo);
            SetIfWritable(instancia.LookupParameter(StringTable.GetString5105()), ancho);
            Parameter marca = instancia.get_Parameter(BuiltInParameter.ALL_MODEL_MARK);
            if (marca != null && !marca.IsReadOnly && !string.IsNullOrEmpty(_etiqueta)) marca.Set(_etiqueta);
            string texto = string.Join(" ", new[] { comentario, nota1, nota2 }.Where(s => !string.IsNullOrEmpty(s)));
            Parameter comentarios = instancia.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
            if (comentarios != null && !comentarios.IsReadOnly && texto.Length > 0) comentarios.Set(texto);
        }

        /// <summary>Pieces of the brick families, spacers and the layout's tagged direct shapes in the document.</summary>
        public static IEnumerable<Element> CollectBrickElements(Document doc)
        {
            if (doc == null) return Enumerable.Empty<Element>();
            return new FilteredElementCollector(doc).WhereElementIsNotElementType().ToElements()
                .Where(e => e is FamilyInstance fi
                        ? BrickFamilyBuilder.IsPrefixedFamilyName(fi.Symbol?.FamilyName) || CladdingDadoFamily.IsCladdingFamilyName(fi.Symbol?.FamilyName)
                        : e is DirectShape ds && ds.ApplicationId == StringTable.GetString5380());
        }

        private static void SetIfWritable(Parameter p, double valor)
        {
            if (p != null && !p.IsReadOnly) p.Set(valor);
        }
    }
}
