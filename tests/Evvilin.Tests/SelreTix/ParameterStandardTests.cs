/*
 * Checks that SharedParameterManager.Analizar sorts project parameters bound to pipes by whether
 * any given element holds a value for them, and that Aplicar then acts only on the entries passed
 * in. Vincular binds a named definition to the pipe category as an instance parameter. The empty
 * binding comes back marked for removal and selected, while the one a pipe fills is only flagged
 * for review, left unselected and kept bound.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Electrical.Catalog;
using Xunit;

namespace Evvilin.Tests.SelreTix
{
    // Standardising MEP parameters (CmdEstandarizarParametros): project parameters outside the set are removed when empty, reviewed when they hold data.
    public class ParameterStandardTests
    {
        /// <summary>
        /// Binds a new definition to pipes only, and returns it so the test can later check whether
        /// the binding still exists.
        /// </summary>
        private static Definition Vincular(Document doc, string nombre)
        {
            var def = new ExternalDefinition { Name = nombre };
            var categorias = new CategorySet();
            categorias.Insert(doc.Settings.Categories.get_Item(BuiltInCategory.OST_PipeCurves));
            doc.ParameterBindings.Insert(def, new InstanceBinding { Categories = categorias });
            return def;
        }

        [Fact]
        public void AnEmptyParameterIsMarkedForRemovalAndRemovedWhileOneWithDataIsOnlyReviewed()
        {
            var doc = new Document();
            Definition vacio = Vincular(doc, "Viejo");
            Definition conDatos = Vincular(doc, "Lote");
            var tubo = doc.Add(new Pipe { Category = new Category { Id = new ElementId(BuiltInCategory.OST_PipeCurves) } });
            // The pipe carries a Lote value, so that binding counts one element with data.
            var valor = new Parameter("Lote", StorageType.String);
            valor.Set("L-7");
            tubo.Parameters.Add(valor);

            List<SharedParameterEntry> cambios = SharedParameterManager.Analizar(doc, new List<Element> { tubo });
            // Only entries with Aplicar set are passed, so the review entry never reaches Aplicar
            // and the result is one removed, none added, none failed.
            var (quitados, agregados, fallidos) = SharedParameterManager.Aplicar(new Application(), doc, cambios.Where(c => c.Aplicar).ToList());

            SharedParameterEntry quitar = cambios.Single(c => c.Nombre == "Viejo");
            SharedParameterEntry revisar = cambios.Single(c => c.Nombre == "Lote");
            Assert.Equal(ParameterAction.Quitar, quitar.Accion);
            Assert.True(quitar.Aplicar);
            Assert.Equal(ParameterAction.Revisar, revisar.Accion);
            Assert.False(revisar.Aplicar);
            Assert.Equal(1, revisar.ConValor);
            Assert.Equal((1, 0, 0), (quitados, agregados, fallidos));
            // Removal is checked on the bindings map itself: the empty definition is gone, the one
            // with data stays.
            Assert.False(doc.ParameterBindings.Contains(vacio));
            Assert.True(doc.ParameterBindings.Contains(conDatos));
        }
    }
}
