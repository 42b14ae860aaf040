/*
 * Wraps plain .NET objects so that late-bound calls on them are resolved through one public
 * interface the object implements. Envolver picks that interface; each member access or call is
 * then looked up by reflection on it and on its base interfaces, with the arguments converted by
 * Convertir. Returned values whose declared type is an interface are wrapped again, so chained
 * calls keep working, and ref or out values are written back into the caller's argument array.
 * Method candidates are cached in a static dictionary that all wrappers of the same interface
 * share.
 */
using System;
using System.Collections.Concurrent;
using System.Dynamic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;

namespace MelmeBex.Services.RevitETABS;

/// <summary>Envuelve un objeto y expone, como <c>DynamicObject</c>, las propiedades y métodos
/// de la interfaz pública que implementa. Los miembros y parámetros se resuelven por reflexión
/// sobre esa interfaz y sus bases, convirtiendo enums, números y arrays entre sí.</summary>
internal sealed class CsiDinamico : DynamicObject
{
    /// <summary>Candidatos por interfaz, nombre y comparación.</summary>
    private static readonly ConcurrentDictionary<(Type, string, bool), MethodInfo[]> Metodos = new();

    /// <summary>
    /// The wrapped instance; members are invoked on it, while lookup uses only _interfaz.
    /// </summary>
    private readonly object _objeto;
    private readonly Type _interfaz;

    private CsiDinamico(object objeto, Type interfaz)
    {
        _objeto = objeto;
        _interfaz = interfaz;
    }

    /// <summary>
    /// Null, already wrapped, COM and core-library values are returned as they are; otherwise the
    /// first public interface declared in the value's own assembly is used, and a value without one
    /// also comes back unwrapped.
    /// </summary>
    public static object? Envolver(object? valor)
    {
        if (valor == null || valor is CsiDinamico || Marshal.IsComObject(valor)) return valor;
        var tipo = valor.GetType();
        if (tipo.Assembly == typeof(object).Assembly) return valor;
        var iface = tipo.GetInterfaces().FirstOrDefault(i => i.IsPublic && i.Assembly == tipo.Assembly);
        return iface == null ? valor : new CsiDinamico(valor, iface);
    }

    /// <summary>
    /// Lets a wrapped object passed back as an argument reach the target method as the underlying
    /// instance.
    /// </summary>
    public static object? Desenvolver(object? valor) => valor is CsiDinamico csi ? csi._objeto : valor;

    public override bool TryGetMember(GetMemberBinder binder, out object? result)
    {
        var prop = Propiedad(binder.Name, binder.IgnoreCase);
        // Returning false leaves the runtime binder to report the missing member.
        if (prop?.GetMethod == null) { result = null; return false; }
        result = Resultado(Invocar(prop.GetMethod, Array.Empty<object?>()), prop.PropertyType);
        return true;
    }

    public override bool TrySetMember(SetMemberBinder binder, object? value)
    {
        var prop = Propiedad(binder.Name, binder.IgnoreCase);
        // Fails when the property has no setter or the value cannot be converted to its type.
        if (prop?.SetMethod == null || !Convertir(value, prop.PropertyType, out var arg)) return false;
        Invocar(prop.SetMethod, new object?[] { arg });
        return true;
    }

    /// <summary>
    /// Overloads are tried with the fewest parameters first, and the first whose arguments convert
    /// wins; with Foo(int) and Foo(int, ref double) and a single argument, Foo(int) is called.
    /// </summary>
    public override bool TryInvokeMember(InvokeMemberBinder binder, object?[]? args, out object? result)
    {
        args ??= Array.Empty<object?>();
        // Solo se resuelven llamadas sin argumentos con nombre.
        if (binder.CallInfo.ArgumentNames.Count == 0)
            foreach (var m in Candidatos(binder.Name, binder.IgnoreCase))
            {
                var ps = m.GetParameters();
                if (!Preparar(ps, args, out var reales)) continue;
                var devuelto = Invocar(m, reales);
                // Los ByRef salen por el array, no por el retorno.
                for (var i = 0; i < args.Length; i++)
                {
                    // Only positions the caller supplied are written back; a ref parameter filled
                    // from a default is not returned.
                    if (!ps[i].ParameterType.IsByRef) continue;
                    // Converts back to the type of the caller's original value, so an int passed
                    // for a ref double comes back as an int; a null slot uses the parameter's
                    // element type, and a failed conversion stores the raw value.
                    var tipo = args[i]?.GetType() ?? ps[i].ParameterType.GetElementType()!;
                    args[i] = Convertir(reales[i], tipo, out var salida) ? salida : reales[i];
                }
                result = Resultado(devuelto, m.ReturnType);
                return true;
            }
        result = null;
        return false;
    }

    /// <summary>Las excepciones del método llegan envueltas por la reflexión: se relanza la
    /// original, con su traza.</summary>
    private object? Invocar(MethodInfo m, object?[] args)
    {
        // Capture keeps the inner exception's stack trace; the bare throw after it is never
        // reached.
        try { return m.Invoke(_objeto, args); }
        catch (TargetInvocationException e) when (e.InnerException != null)
        {
            ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            throw;
        }
    }

    /// <summary>Un valor devuelto que implementa la interfaz declarada, y no es COM, se envuelve
    /// para que las siguientes llamadas se resuelvan sobre esa interfaz.</summary>
    private static object? Resultado(object? valor, Type declarado) =>
        valor != null && declarado.IsInterface && declarado.IsInstanceOfType(valor) && !Marshal.IsComObject(valor)
            ? new CsiDinamico(valor, declarado) : valor;

    /// <summary>
    /// Searches the wrapped interface first, then its bases, and returns the first property found.
    /// </summary>
    private PropertyInfo? Propiedad(string nombre, bool ignorarMayusculas)
    {
        var flags = BindingFlags.Instance | BindingFlags.Public
            | (ignorarMayusculas ? BindingFlags.IgnoreCase : BindingFlags.Default);
        foreach (var t in Interfaces())
        {
            var p = t.GetProperty(nombre, flags);
            if (p != null) return p;
        }
        return null;
    }

    /// <summary>Las sobrecargas con ese nombre en la interfaz y sus bases, las que tienen menos
    /// parámetros antes.</summary>
    private MethodInfo[] Candidatos(string nombre, bool ignorarMayusculas) => Metodos.GetOrAdd((_interfaz, nombre, ignorarMayusculas), _ =>
        Interfaces()
            .SelectMany(t => t.GetMethods())
            .Where(m => string.Equals(m.Name, nombre,
                ignorarMayusculas ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
            .OrderBy(m => m.GetParameters().Length)
            .ToArray());

    /// <summary>
    /// For an interface, GetInterfaces returns every interface it inherits, so deep bases are
    /// searched too.
    /// </summary>
    private Type[] Interfaces() => new[] { _interfaz }.Concat(_interfaz.GetInterfaces()).ToArray();

    /// <summary>
    /// Builds the real argument array: too many arguments fail, and a missing argument needs an
    /// optional parameter, which gets Type.Missing if it has no usable default and its converted
    /// default otherwise. By-ref parameters are matched on their element type.
    /// </summary>
    private static bool Preparar(ParameterInfo[] ps, object?[] args, out object?[] reales)
    {
        reales = new object?[ps.Length];
        if (args.Length > ps.Length) return false;
        for (var i = 0; i < ps.Length; i++)
        {
            var tipo = ps[i].ParameterType.IsByRef ? ps[i].ParameterType.GetElementType()! : ps[i].ParameterType;
            if (i < args.Length) { if (!Convertir(args[i], tipo, out reales[i])) return false; }
            else if (!ps[i].IsOptional) return false;
            else if (!ps[i].HasDefaultValue || ps[i].DefaultValue is DBNull) reales[i] = Type.Missing;
            else if (!Convertir(ps[i].DefaultValue, tipo, out reales[i])) return false;
        }
        return true;
    }

    private static bool Convertir(object? valor, Type destino, out object? resultado)
    {
        valor = Desenvolver(valor);
        resultado = valor;
        // Null fits only reference types and nullable types.
        if (valor == null) return !destino.IsValueType || Nullable.GetUnderlyingType(destino) != null;
        if (destino.IsInstanceOfType(valor)) return true;
        // Integers and enums convert to an enum by value, e.g. 2 becomes the member with value 2
        // even when no member defines it.
        var origen = valor.GetType();
        try
        {
            // Un enum se convierte a o desde su subyacente y los numéricos entre sí.
            if (destino.IsEnum && (EsEntero(origen) || origen.IsEnum))
            { resultado = Enum.ToObject(destino, Convert.ChangeType(valor, Enum.GetUnderlyingType(destino), CultureInfo.InvariantCulture)); return true; }
            // An enum converts to a number through the enum's underlying type.
            if (origen.IsEnum && EsNumero(destino))
            { resultado = Convert.ChangeType(Convert.ChangeType(valor, Enum.GetUnderlyingType(origen), CultureInfo.InvariantCulture), destino, CultureInfo.InvariantCulture); return true; }
            // Numbers convert with Convert.ChangeType, which rounds, so 2.7 passed for an int
            // becomes 3; an overflow or a failed cast makes this candidate fail rather than throw.
            if (EsNumero(origen) && EsNumero(destino))
            { resultado = Convert.ChangeType(valor, destino, CultureInfo.InvariantCulture); return true; }
        }
        catch (Exception e) when (e is InvalidCastException or OverflowException or ArgumentException) { return false; }
        // Arrays convert element by element, e.g. object[] {1, 2} to double[] gives {1.0, 2.0};
        // one element that fails makes the whole array fail.
        if (destino.IsArray && valor is Array arr)
        {
            var elem = destino.GetElementType()!;
            var salida = Array.CreateInstance(elem, arr.Length);
            for (var i = 0; i < arr.Length; i++)
            { if (!Convertir(arr.GetValue(i), elem, out var x)) return false; salida.SetValue(x, i); }
            resultado = salida;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Char and bool are not integers here, so they never convert to enums or numbers.
    /// </summary>
    private static bool EsEntero(Type t) => t == typeof(int) || t == typeof(short) || t == typeof(long)
        || t == typeof(byte) || t == typeof(uint) || t == typeof(ushort) || t == typeof(ulong) || t == typeof(sbyte);

    private static bool EsNumero(Type t) => EsEntero(t) || t == typeof(double) || t == typeof(float) || t == typeof(decimal);
}
