/*
 * Exercises the MCP server's rule layer without starting the server. It covers organisation
 * policies read through a replaceable value source, the privacy helpers applied to error text and
 * paths, and the code guard run on a compiled script. ConPoliticas installs a dictionary as the
 * policy source for one callback and clears it in finally, so later tests see no policy. The Mcp
 * collection keeps these tests from running alongside the server tests, which set the same static
 * source.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelmeBex.Mcp;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.Text;
using Xunit;

namespace Evvilin.Tests.MelmeBex.Chat
{
    // The rules the MCP server rests on: organisation policies, the privacy filter on what leaves
    // the add-in, and the guard on scripts sent to revit_execute_code.
    [Collection("Mcp")]
    public class McpRulesTests
    {
        private static T ConPoliticas<T>(Dictionary<string, object> valores, Func<T> prueba)
        {
            // A name missing from the dictionary gives null, the same as an unset policy.
            McpPoliticas.Fuente = n => valores.TryGetValue(n, out var v) ? v : null;
            try { return prueba(); }
            finally { McpPoliticas.Fuente = null; }
        }

        [Fact]
        public void PoliciesBlockCodeAndListedToolsAndForceWriting()
        {
            // Values come in mixed forms: an int 0, a tool list with mixed case split on commas,
            // semicolons and line breaks, and the string false.
            var valores = new Dictionary<string, object>
            {
                ["PermitirCodigo"] = 0,
                ["HerramientasBloqueadas"] = "revit_render, Revit_Delete_Elements;\r\nrevit_warnings",
                ["PermitirEscritura"] = "false",
            };
            ConPoliticas(valores, () =>
            {
                Assert.Equal("Su organización no permite que la IA ejecute código en Revit.", McpPoliticas.Bloqueo("revit_execute_code"));
                Assert.NotNull(McpPoliticas.Bloqueo("revit_delete_elements"));
                Assert.NotNull(McpPoliticas.Bloqueo("revit_warnings"));
                Assert.Null(McpPoliticas.Bloqueo("revit_list_levels"));
                // Writing is off in effect because PermitirEscritura is false.
                Assert.False(McpService.EscrituraEfectiva);

                // The provider leaves out blocked tools, and write tools while writing is off.
                var nombres = new RevitToolProvider(new RevitDispatcher(), () => false).ListTools().Select(t => t.Name).ToList();
                Assert.Contains("revit_list_levels", nombres);
                Assert.DoesNotContain("revit_render", nombres);
                Assert.DoesNotContain("revit_create_walls", nombres);
                return 0;
            });
            // With no values at all, the write policy is null, meaning unset rather than false.
            Assert.Null(ConPoliticas(new Dictionary<string, object>(), () => McpPoliticas.Escritura));
        }

        [Fact]
        public void PrivacyFilterMasksTheUserProfileAndInternalTypeNames()
        {
            string perfil = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            // The message holds a path inside the user profile and a dotted type name under
            // Evvilin.Core. The profile part becomes ~ and the type name is removed.
            string limpio = McpPrivacidad.LimpiarError("falló en " + System.IO.Path.Combine(perfil, "proyecto.rvt") + " (Evvilin.Core.Services.Cosa.Hacer)");
            Assert.DoesNotContain(perfil, limpio);
            Assert.Contains("~", limpio);
            Assert.DoesNotContain("Evvilin.Core", limpio);
            // A null message gives an empty string rather than throwing.
            Assert.Equal(string.Empty, McpPrivacidad.LimpiarError(null));
            Assert.Equal("a/b/c.txt", ConPoliticas(new Dictionary<string, object>(), () => McpPrivacidad.Ruta("a/b/c.txt")));
            // Ruta keeps the whole path while OcultarRutas is unset and reduces it to the file
            // name when it is 1.
            Assert.Equal("c.txt", ConPoliticas(new Dictionary<string, object> { ["OcultarRutas"] = 1 }, () => McpPrivacidad.Ruta("a/b/c.txt")));
        }

        private static List<(int pos, string motivo)> Revisar(string cuerpo)
        {
            // The body is wrapped in a static method of class S with System and System.IO
            // imported, so File binds to System.IO.File.
            string fuente = "using System;\nusing System.IO;\npublic static class S\n{\n    public static object Run()\n    {\n" + cuerpo + "\n    }\n}\n";
            SyntaxTree arbol = CSharpSyntaxTree.ParseText(fuente);
            var compilacion = CSharpCompilation.Create("s", new[] { arbol },
                new[] { MetadataReference.CreateFromFile(typeof(object).Assembly.Location) },
                new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary));
            // The span covers exactly the body's text, so the guard checks only the script and not
            // the wrapper around it.
            int inicio = fuente.IndexOf(cuerpo, StringComparison.Ordinal);
            return McpGuardiaCodigo.Revisar(compilacion, arbol, new[] { new TextSpan(inicio, cuerpo.Length) });
        }

        [Fact]
        public void CodeGuardRefusesFilesAndReflectionButLetsPlainCodeThrough()
        {
            // A loop and a string conversion produce no findings. A File call and a reflection
            // call to GetMethods each produce at least one.
            Assert.Empty(Revisar("int n = 0; for (int i = 0; i < 3; i++) n += i; return n.ToString();"));
            Assert.NotEmpty(Revisar("File.Delete(\"x\"); return null;"));
            Assert.NotEmpty(Revisar("return typeof(string).GetMethods();"));
        }
    }
}
