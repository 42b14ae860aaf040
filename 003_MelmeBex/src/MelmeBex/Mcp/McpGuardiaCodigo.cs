/*
 * Checks a compiled script with the Roslyn semantic model and reports each forbidden construct
 * found inside the given script spans. Revisar first scans tokens for forbidden keywords, then
 * resolves every expression and attribute to its symbol, its candidate symbols, its type and its
 * converted type. MotivoSimbolo dispatches by symbol kind to MotivoMiembro and MotivoTipo, which
 * check type arguments, base types, listed type names and namespaces. Symbols from the script's
 * own assembly are exempt throughout, so script-defined types are judged only by what they use.
 * Each helper returns a reason string or null, and the first non-null reason wins.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace MelmeBex.Mcp
{
    /// <summary>
    /// Revisa que un script de execute_code solo use la API de Revit y .NET
    /// básico. Así nada sale al sistema operativo (System.IO, System.Net,
    /// System.Diagnostics), no se toca la cinta ni los comandos de Revit, y no
    /// se usan reflexión, eventos, hilos, punteros ni dynamic.
    /// </summary>
    public static class McpGuardiaCodigo
    {
        // Espacios de nombres que los scripts no pueden usar; para guardar datos
        // está Guardar.
        private static readonly string[] EspaciosProhibidos =
        {
            "System.Diagnostics", // procesos; también el atajo para saltarse la guarda
            "System.Reflection",  // la reflexión esconde cualquier llamada
            "System.Threading",   // hilos que siguen corriendo al terminar el script
            "System.Runtime",     // interoperación y códigos de máquina
            "System.Net",          // todo (sockets, HTTP, WebRequest, DNS)
            "System.IO",            // borrar, leer o sobreescribir archivos
            "System.Management",      // consultas WMI y control en máquinas
            "System.ServiceProcess",  // servicios de Windows
            "System.Security",        // cifrado, permisos y certificados
            "System.Collections.Concurrent",
        };

        // Tipos cuyo solo uso desde un script queda bloqueado, aunque sea en un
        // genérico. Cubre también la interoperación con bibliotecas nativas, el
        // registro y la generación de código en tiempo de ejecución, que burlarían
        // la guarda por completo.
        private static readonly HashSet<string> TiposProhibidos = new()
        {
            "System.Reflection.MemberInfo",
            "System.Runtime.InteropServices.Marshal",
            "System.CodeDom.Compiler.CodeCompiler",
            "System.CodeDom.Compiler.CodeDomProvider",
            "Microsoft.CSharp.CSharpCodeProvider",
            "Microsoft.VisualBasic.VBCodeProvider",
            "Microsoft.Win32.Registry",
            "Microsoft.Win32.RegistryKey",
            "System.Runtime.CompilerServices.CallSite",
            "System.Type",
            "System.Activator",
            "System.AppDomain",
        };

        // Miembros de Type y MemberInfo que sí se admiten: solo leen el nombre o
        // comparan. Cualquier otro miembro de esos tipos se rechaza.
        private static readonly HashSet<string> MiembrosDeType = new()
        {
            "Name", "FullName", "Namespace", "ToString", "Equals", "GetHashCode",
        };

        // Miembros de Delegate que llevan a ejecutar o combinar delegados arbitrarios.
        private static readonly HashSet<string> MiembrosDeDelegado = new()
        {
            "DynamicInvoke", "CreateDelegate", "Combine",
        };

        // Miembros de la API de Revit que tocan la cinta o lanzan comandos.
        private static readonly HashSet<string> MiembrosDeRevit = new()
        {
            "PostCommand",
            "CreateRibbonTab",
            "CreateRibbonPanel",
            "AddItem",
            "AddStackedItems",
        };

        // Palabras clave que permiten saltarse el sistema de tipos.
        private static readonly SyntaxKind[] PalabrasProhibidas =
        {
            SyntaxKind.UnsafeKeyword,
            SyntaxKind.FixedKeyword,
            SyntaxKind.StackAllocKeyword,
            SyntaxKind.ArgListKeyword,
            SyntaxKind.MakeRefKeyword,
            SyntaxKind.RefTypeKeyword,
            SyntaxKind.RefValueKeyword,
        };

        /// <summary>Criterio de la guarda; se incluye en el mensaje que ve el agente.</summary>
        public const string Explicacion =
            "Los scripts solo pueden usar la API de Revit y .NET básico (System, System.Linq, "
            + "System.Collections, System.Text, System.Text.Json, System.Globalization); "
            + "archivos, red, procesos, registro, reflexión, hilos, eventos y la cinta están "
            + "bloqueados. Para guardar datos use Guardar(nombre, texto).";

        /// <summary>
        /// Devuelve la posición y el motivo de cada uso prohibido dentro de los tramos
        /// del script; cada motivo aparece una sola vez.
        /// </summary>
        public static List<(int pos, string motivo)> Revisar(CSharpCompilation compilacion, SyntaxTree arbol,
            IReadOnlyList<Microsoft.CodeAnalysis.Text.TextSpan> tramos)
        {
            // The compilation must contain arbol, or GetSemanticModel fails.
            var modelo = compilacion.GetSemanticModel(arbol);
            var raiz = arbol.GetRoot();
            var hallados = new List<(int, string)>();
            var vistos = new HashSet<string>(StringComparer.Ordinal);
            // Text outside every span is ignored. A node that crosses a span boundary is ignored
            // too, because Contains requires full containment.
            bool EnScript(Microsoft.CodeAnalysis.Text.TextSpan s) => tramos.Any(t => t.Contains(s));

            // Reasons are deduplicated by text, keeping the first position. Two uses of
            // System.IO.File give one entry at the first use, and null reasons are dropped.
            void Anotar(int pos, string motivo)
            {
                if (motivo != null && vistos.Add(motivo)) hallados.Add((pos, motivo));
            }

            // For keywords the reported reason is the keyword's own text, such as "unsafe".
            foreach (var t in raiz.DescendantTokens())
            {
                if (!EnScript(t.Span) || !PalabrasProhibidas.Contains(t.Kind())) continue;
                Anotar(t.SpanStart, t.Text);
            }

            foreach (var nodo in raiz.DescendantNodes())
            {
                if (!EnScript(nodo.Span)) continue;
                // extern is caught by its modifier, because a declaration has no expression whose
                // symbol could be resolved.
                if (nodo is MethodDeclarationSyntax m && m.Modifiers.Any(SyntaxKind.ExternKeyword))
                    Anotar(nodo.SpanStart, "métodos extern");
                else if (nodo is LocalFunctionStatementSyntax lf && lf.Modifiers.Any(SyntaxKind.ExternKeyword))
                    Anotar(nodo.SpanStart, "métodos extern");
                // Un atributo no es una expresión: se revisa el constructor al que apunta.
                else if (nodo is AttributeSyntax attr)
                {
                    // Resolving the attribute yields its constructor, which MotivoSimbolo judges
                    // as a method of the attribute type.
                    Anotar(nodo.SpanStart, MotivoSimbolo(modelo.GetSymbolInfo(attr).Symbol, compilacion));
                }

                // Statements and declarations stop here. Their expression parts are visited on
                // their own, since DescendantNodes walks the whole tree.
                if (nodo is not ExpressionSyntax expr) continue;

                var info = modelo.GetSymbolInfo(expr);
                // Candidate symbols come back when binding fails or is ambiguous, so a forbidden
                // member cannot slip through behind a binding error.
                Anotar(nodo.SpanStart, MotivoSimbolo(info.Symbol, compilacion));
                // Si la resolución es ambigua, se revisan también los candidatos.
                foreach (var candidato in info.CandidateSymbols)
                    Anotar(nodo.SpanStart, MotivoSimbolo(candidato, compilacion));

                // El tipo de la expresión y el tipo al que se convierte.
                var tipoInfo = modelo.GetTypeInfo(expr);
                // The type and the converted type catch forbidden types that are reached without
                // being named, for example through var or an implicit conversion.
                if (tipoInfo.Type != null) Anotar(nodo.SpanStart, MotivoTipo(tipoInfo.Type, compilacion));
                if (tipoInfo.ConvertedType != null) Anotar(nodo.SpanStart, MotivoTipo(tipoInfo.ConvertedType, compilacion));
            }

            return hallados;
        }

        private static string MotivoSimbolo(ISymbol s, CSharpCompilation c)
        {
            switch (s)
            {
                // An alias is judged by its target, so `using X = System.IO.File` reports
                // System.IO.File.
                case IAliasSymbol a: return MotivoSimbolo(a.Target, c);
                case INamespaceSymbol n:
                    // Un espacio de nombres solo cuenta si es uno prohibido.
                    var texto = n.ToDisplayString();
                    // The namespace name itself is the reason; allowed namespaces give null.
                    return EspacioProhibido(texto) ? texto : null;
                case ITypeSymbol t: return MotivoTipo(t, c);
                // Los eventos de fuera del script se rechazan siempre.
                case IEventSymbol e:
                    return DelScript(e, c) ? null : "eventos (" + e.Name + ")";
                case IMethodSymbol m:
                    // ReducedFrom maps an extension call in instance form back to its declaring
                    // static class, and the return type is checked after that. Example:
                    // x.GetType() passes the member check on object, and its System.Type return
                    // type passes MotivoTipo. Only the listed members of that Type value are then
                    // allowed.
                    return MotivoMiembro((m.ReducedFrom ?? m).ContainingType, m.Name, c)
                        ?? MotivoTipo(m.ReturnType, c);
                case IPropertySymbol p:
                    return MotivoMiembro(p.ContainingType, p.Name, c) ?? MotivoTipo(p.Type, c);
                case IFieldSymbol f:
                    return MotivoMiembro(f.ContainingType, f.Name, c) ?? MotivoTipo(f.Type, c);
                // Las variables locales y los parámetros cuentan por su tipo.
                case ILocalSymbol l:
                    return MotivoTipo(l.Type, c);
                case IParameterSymbol pa:
                    return MotivoTipo(pa.Type, c);
            }
            return null;
        }

        /// <summary>Un miembro se rechaza por su tipo; además, los de Type y MemberInfo
        /// fuera de los admitidos, y ciertos miembros de Delegate y de la API de Revit.</summary>
        private static string MotivoMiembro(INamedTypeSymbol tipo, string nombre, CSharpCompilation c)
        {
            // A member without a containing type, or one declared in the script, is never rejected
            // here.
            if (tipo == null || DelScript(tipo, c)) return null;
            string limpio = NombreCompleto(tipo);
            // This runs before MotivoTipo because MemberInfo is itself in TiposProhibidos, so
            // every member declared on it would otherwise be rejected. The reason looks like
            // "System.Type.GetMethods".
            if (limpio == "System.Type" || limpio == "System.Reflection.MemberInfo")
                return MiembrosDeType.Contains(nombre) ? null : limpio + "." + nombre;
            string porTipo = MotivoTipo(tipo, c);
            if (porTipo != null) return porTipo;
            // Matched only when the member is declared on Delegate or MulticastDelegate.
            if ((limpio == "System.Delegate" || limpio == "System.MulticastDelegate") && MiembrosDeDelegado.Contains(nombre))
                return limpio + "." + nombre;
            // Matched by name on any type whose full name starts with Autodesk., so a member
            // called AddItem on any such type is rejected.
            if (limpio.StartsWith("Autodesk.", StringComparison.Ordinal) && MiembrosDeRevit.Contains(nombre))
                return limpio + "." + nombre;
            return null;
        }

        /// <summary>Por tipo: sus argumentos, sus tipos base, o su espacio de nombres.</summary>
        private static string MotivoTipo(ITypeSymbol t, CSharpCompilation c)
        {
            switch (t)
            {
                case null: return null;
                // An array is judged by its element type, so FileInfo[] reports
                // System.IO.FileInfo.
                case IArrayTypeSymbol a: return MotivoTipo(a.ElementType, c);
                case IPointerTypeSymbol:
                case IFunctionPointerTypeSymbol: return "punteros";
                // Type parameters pass; the actual types a script supplies are checked through
                // TypeArguments wherever the generic is used.
                case ITypeParameterSymbol: return null;
            }
            if (t.TypeKind == TypeKind.Dynamic) return "dynamic";
            if (t is not INamedTypeSymbol n || DelScript(n, c)) return null;

            // Type arguments are checked first, so List<System.IO.FileInfo> reports
            // System.IO.FileInfo rather than List.
            foreach (var arg in n.TypeArguments)
            {
                var porArg = MotivoTipo(arg, c);
                if (porArg != null) return porArg;
            }
            // Walks from the type itself up its base types and reports the first listed or
            // namespace-blocked type, so deriving from a blocked type does not hide it.
            for (var b = n; b != null; b = b.BaseType)
            {
                string nombre = NombreCompleto(b);
                // System.Type se revisa por miembro, en MotivoMiembro.
                if (nombre == "System.Type") break;
                if (TiposProhibidos.Contains(nombre)
                    || EspacioProhibido(b.ContainingNamespace?.ToDisplayString() ?? string.Empty)) return nombre;
            }
            return null;
        }

        private static bool DelScript(ISymbol s, CSharpCompilation c)
            => SymbolEqualityComparer.Default.Equals(s.ContainingAssembly, c.Assembly);

        /// <summary>
        /// The prefix ends at a dot, so System.IO.Compression and System.Net.Http are blocked as
        /// well.
        /// </summary>
        private static bool EspacioProhibido(string ns)
            => EspaciosProhibidos.Any(p => ns == p || ns.StartsWith(p + ".", StringComparison.Ordinal));

        /// <summary>Nombre calificado del tipo, con sus tipos contenedores y sin
        /// argumentos genéricos.</summary>
        private static string NombreCompleto(INamedTypeSymbol t)
        {
            var nombres = new Stack<string>();
            // Names are pushed from the innermost type outward, so a nested type gives
            // "Ns.Outer.Inner". OriginalDefinition and Name drop generic arguments, so List<int>
            // gives "System.Collections.Generic.List".
            for (ISymbol parent = t.OriginalDefinition; parent is INamedTypeSymbol tt; parent = tt.ContainingSymbol)
                nombres.Push(tt.Name);
            // A type in the global namespace gets no prefix.
            string ns = t.ContainingNamespace != null && !t.ContainingNamespace.IsGlobalNamespace
                ? t.ContainingNamespace.ToDisplayString() + "."
                : string.Empty;
            return ns + string.Join(".", nombres);
        }
    }
}
