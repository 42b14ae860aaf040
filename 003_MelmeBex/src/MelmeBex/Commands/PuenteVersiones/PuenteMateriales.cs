/*
 * Carries a Revit material's look from one document to another as DTOs: Leer reads the surface and
 * cut pattern keys, their colours and the appearance tree, and Escribir writes them onto a
 * material in the target document. Leer fills the shared `patrones` dictionary keyed by target
 * prefix and name, so Escribir can only resolve keys that Leer registered. Escribir sets the
 * patterns through PatronEn and then tries a full clone by schema (EscribirCompleta,
 * DeLaBiblioteca, AplicarProps). If that fails, it falls back to a named appearance with only
 * colour, transparency and texture. The library asset list and the created-pattern map are static
 * and last for the whole process, and every step logs its exception and carries on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Visual;
using Diagnostics2;

namespace MelmeBex.Commands.PuenteVersiones {

/// <summary>Puente de materiales 2024 ↔ 2026 — apariencias, texturas y patrones.</summary>
internal static class PuenteMateriales {

    /// <summary>
    /// Builds the DTO in two independent try blocks, so a failure reading patterns still lets the
    /// appearance be read, and the reverse. A failed block leaves its fields at their defaults.
    /// </summary>
    public static AparienciaDto Leer(Document doc, Material m, Dictionary<string, PatronDto> patrones) {
        var a = new AparienciaDto();
        // Color y patrones de SUPERFICIE y de CORTE: los que pinta el modelado.
        try {
            a.UsarRenderEnSombreado = m.UseRenderAppearanceForShading;
            // Patron stores each pattern's geometry in `patrones` once and returns only its key.
            // Rgb turns an invalid colour into null, which Escribir later treats as "leave the
            // colour alone".
            a.SupFrente = Patron(doc, m.SurfaceForegroundPatternId, patrones); a.SupFrenteColor = Rgb(m.SurfaceForegroundPatternColor);
            a.SupFondo = Patron(doc, m.SurfaceBackgroundPatternId, patrones); a.SupFondoColor = Rgb(m.SurfaceBackgroundPatternColor);
            a.CorteFrente = Patron(doc, m.CutForegroundPatternId, patrones); a.CorteFrenteColor = Rgb(m.CutForegroundPatternColor);
            a.CorteFondo = Patron(doc, m.CutBackgroundPatternId, patrones); a.CorteFondoColor = Rgb(m.CutBackgroundPatternColor);
        } catch (Exception ex) { ErrorLogger.LogException("MelmeBex", "PuenteMateriales.Graficos", ex); }
        // Apariencia = nombre + esquema. Se lee el ÁRBOL COMPLETO de props (recursivo por
        // conexiones) para recrearlo entero — texturas, bump, brillo, reflejo.
        try {
            // A material with no appearance element gives null here, so the DTO keeps Asset,
            // Esquema and Props unset and Escribir only applies the graphics.
            var ap = doc.GetElement(m.AppearanceAssetId) as AppearanceAssetElement;
            if (ap != null) {
                a.NombreElemento = ap.Name;
                var asset = ap.GetRenderingAsset();
                a.Asset = asset.Name;
                a.Esquema = EsquemaDe(asset);
                // The root call records non-string values and follows each connection one level
                // down, for example a bitmap under a colour.
                a.Props = LeerProps(asset, true);

                // Apoyo para el renderer: el color RGB del generic_diffuse y, si lleva
                // bitmap conectado, su ruta y su escala REAL de textura.
                if (((AssetProperties)asset).FindByName("generic_diffuse") is AssetPropertyDoubleArray4d diff) {
                    // Duplicates data already inside Props, so the fallback path in Escribir can
                    // work without the full tree. Only the first connected asset of
                    // generic_diffuse is examined.
                    var col = diff.GetValueAsColor(); a.ColorRender = new[] { col.Red, col.Green, col.Blue };
                    var bmp = diff.GetSingleConnectedAsset();
                    // When no asset is connected, bmp is null; the cast and `?.` then yield null
                    // and the texture fields stay unset.
                    if (((AssetProperties)bmp)?.FindByName(UnifiedBitmap.UnifiedbitmapBitmap) is AssetPropertyString p) {
                        a.Textura = p.Value;
                        if (((AssetProperties)bmp).FindByName(UnifiedBitmap.TextureRealWorldScaleX) is AssetPropertyDistance sx) a.EscalaX = sx.Value;
                        if (((AssetProperties)bmp).FindByName(UnifiedBitmap.TextureRealWorldScaleY) is AssetPropertyDistance sy) a.EscalaY = sy.Value;
                    }
                }
            }
        } catch (Exception ex) { ErrorLogger.LogException("MelmeBex", "PuenteMateriales.Apariencia", ex); }
        return a;
    }

    /// <summary>Esquema del activo: la prop BaseSchema; sin ella, el nombre del activo.</summary>
    private static string EsquemaDe(Asset asset) {
        var bs = ((AssetProperties)asset).FindByName("BaseSchema") as AssetPropertyString;
        // A missing or empty BaseSchema falls back to the asset's own name, so the lookups by
        // schema in DeLaBiblioteca and EscribirCompleta still have a key.
        return string.IsNullOrEmpty(bs?.Value) ? asset.Name : bs.Value;
    }

    /// <summary>Propiedades INTERNAS del activo: las pone Revit al crearlo y no admiten set.</summary>
    private static readonly HashSet<string> PropsInternas = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
        "BaseSchema", "UIName", "VersionGUID", "ExchangeGUID", "AssetLibID",
        "SchemaVersion", "Hidden", "revision", "version", "assettype", "category",
        "description", "keyword", "localname", "localtype", "thumbnail", "swatch"
    };

    /// <summary>Propiedades de un activo REVIT: su valor y, si vienen conectadas a OTRO
    /// activo (un bitmap bajo el color), ése entero y el suyo.
    /// <paramref name="raiz"/>: en la raíz no se copian las props de texto; sólo en ella se
    /// siguen las conexiones.</summary>
    private static List<PropAparienciaDto> LeerProps(Asset asset, bool raiz) {
        var lista = new List<PropAparienciaDto>();
        // Properties are read by index, and each one sits in its own try, so one unreadable
        // property is logged and skipped without losing the rest.
        for (int i = 0; i < asset.Size; i++) {
            try {
                AssetProperty? p = asset.Get(i);
                // The internal names are matched ignoring case, so "swatch" and "Swatch" are both
                // dropped.
                if (p == null || string.IsNullOrEmpty(p.Name) || PropsInternas.Contains(p.Name)) continue;
                var pad = new PropAparienciaDto { PropName = p.Name };
                switch (p) {
                    // Every numeric kind is stored as doubles with a one-letter code, and
                    // AplicarProps needs that same code to write it back. Booleans become 1.0 or
                    // 0.0, and integers and enums are widened to double.
                    case AssetPropertyDouble d: pad.PropType = "D"; pad.Values = new[] { d.Value }; break;
                    case AssetPropertyFloat f: pad.PropType = "F"; pad.Values = new[] { (double)f.Value }; break;
                    case AssetPropertyInteger n: pad.PropType = "I"; pad.Values = new[] { (double)n.Value }; break;
                    case AssetPropertyBoolean b: pad.PropType = "B"; pad.Values = new[] { b.Value ? 1.0 : 0.0 }; break;
                    case AssetPropertyEnum e: pad.PropType = "E"; pad.Values = new[] { (double)e.Value }; break;
                    case AssetPropertyDistance di: pad.PropType = "L"; pad.Values = new[] { di.Value }; break;
                    // Colours keep all four components and 3d arrays keep three. AplicarProps
                    // checks exactly those lengths before writing.
                    case AssetPropertyDoubleArray4d c4: pad.PropType = "4"; pad.Values = c4.GetValueAsDoubles().ToArray(); break;
                    case AssetPropertyDoubleArray3d c3: pad.PropType = "3"; pad.Values = c3.GetValueAsDoubles().ToArray(); break;
                    // Text properties are kept only inside a connected asset, for example a
                    // bitmap's file path, and are dropped at the root.
                    case AssetPropertyString s: if (!raiz) { pad.PropType = "S"; pad.Style = s.Value; } break;
                }
                // Only the root follows connections, and only one connected asset per property, so
                // the tree stored is at most two levels deep.
                if (raiz && p.NumberOfConnectedProperties > 0) {
                    Asset? conectado = p.GetSingleConnectedAsset();
                    if (conectado != null) { pad.ConEsquema = EsquemaDe(conectado); pad.Con = LeerProps(conectado, false); }
                }
                // An entry with no recorded type and no connected list is discarded. A root string
                // property therefore survives only when it leads to a connected asset.
                if (pad.PropType.Length > 0 || pad.Con != null) lista.Add(pad);
            } catch (Exception ex) { ErrorLogger.LogException("MelmeBex", "PuenteMateriales.LeerProp", ex); }
        }
        return lista;
    }

    /// <summary>Aplica las props a un activo ya recreado del destino: valor o activo conectado.
    /// <paramref name="raiz"/>: sólo en la raíz se rehacen o quitan las conexiones.</summary>
    private static void AplicarProps(Asset destino, List<PropAparienciaDto> props, bool raiz) {
        foreach (var pad in props) {
            try {
                // Properties are matched by name, and a name missing from the target asset is
                // silently skipped.
                AssetProperty? p = ((AssetProperties)destino).FindByName(pad.PropName);
                if (p == null) continue;
                double[]? v = pad.Values;
                // A value is written only when the stored code matches the target property's
                // class. For example, a value stored as "F" is not written to a property that is a
                // double in the target version. Read-only properties and empty value arrays are
                // skipped.
                if (!p.IsReadOnly && v != null && v.Length > 0) {
                    switch (p) {
                        case AssetPropertyDouble d: if (pad.PropType == "D") d.Value = v[0]; break;
                        case AssetPropertyFloat f: if (pad.PropType == "F") f.Value = (float)v[0]; break;
                        case AssetPropertyInteger n: if (pad.PropType == "I") n.Value = (int)v[0]; break;
                        case AssetPropertyBoolean b: if (pad.PropType == "B") b.Value = v[0] != 0; break;
                        case AssetPropertyEnum e: if (pad.PropType == "E") e.Value = (int)v[0]; break;
                        case AssetPropertyDistance di: if (pad.PropType == "L") di.Value = v[0]; break;
                        case AssetPropertyDoubleArray4d c4: if (pad.PropType == "4" && v.Length == 4) c4.SetValueAsDoubles(v.ToList()); break;
                        // Three-component values go through an XYZ, built from v[0], v[1] and v[2]
                        // in order.
                        case AssetPropertyDoubleArray3d c3: if (pad.PropType == "3" && v.Length == 3) c3.SetValueAsXYZ(new XYZ(v[0], v[1], v[2])); break;
                    }
                }
                // Strings only ever carry the "S" code when they come from a connected asset, so
                // in practice this fires inside the recursive call, for example to set a bitmap
                // path. IsValidValue rejects values the target will not accept.
                if (!p.IsReadOnly && pad.PropType == "S" && pad.Style != null && p is AssetPropertyString ps && ps.IsValidValue(pad.Style)) ps.Value = pad.Style;
                // The recursive calls stop here, so connections below the connected asset are
                // never rebuilt.
                if (!raiz) continue; // de aquí en adelante — las conexiones — son de la raíz
                // Activo conectado: sólo se rehace BITMAP; cualquier otra conexión se quita.
                bool conectar = pad.Con != null && pad.ConEsquema != null &&
                    pad.ConEsquema.StartsWith("UnifiedBitmap", StringComparison.OrdinalIgnoreCase);
                // Only a bitmap connection is rebuilt. When there is nothing to rebuild, any
                // connection already on the target property is removed, so a connection the source
                // did not carry does not stay on the property.
                if (conectar) {
                    // An existing connection is kept only if its schema equals the stored one
                    // exactly. Otherwise it is removed and replaced by a fresh UnifiedBitmapSchema
                    // asset, whose properties are then filled recursively.
                    Asset? existente = p.NumberOfConnectedProperties > 0 ? p.GetSingleConnectedAsset() : null;
                    if (existente != null && !string.Equals(EsquemaDe(existente), pad.ConEsquema, StringComparison.OrdinalIgnoreCase)) { p.RemoveConnectedAsset(); existente = null; }
                    if (existente == null) { p.AddConnectedAsset("UnifiedBitmapSchema"); existente = p.GetSingleConnectedAsset(); }
                    if (existente != null) AplicarProps(existente, pad.Con!, false);
                } else if (p.NumberOfConnectedProperties > 0) p.RemoveConnectedAsset();
            } catch (Exception ex) { ErrorLogger.LogException("MelmeBex", "PuenteMateriales.AplicarProp", ex); }
        }
    }

    private static string? Patron(Document doc, ElementId id, Dictionary<string, PatronDto> patrones) {
        // An unset or invalid id, or an element that is not a fill pattern, gives null, and
        // Escribir then leaves that pattern slot untouched.
        if (id == null || id == ElementId.InvalidElementId || !(doc.GetElement(id) is FillPatternElement fp)) return null;
        FillPattern fpat = fp.GetFillPattern();
        // The prefix separates model patterns from drafting patterns with the same name, for
        // example "M:Brick" and "D:Brick".
        string clave = (fpat.Target == FillPatternTarget.Model ? "M:" : "D:") + fp.Name;
        // The geometry is captured only the first time a key is seen, so later materials that
        // share a pattern reuse the stored entry.
        if (!patrones.ContainsKey(clave)) {
            var p = new PatronDto { Nombre = fp.Name, Modelo = fpat.Target == FillPatternTarget.Model, Solido = fpat.IsSolidFill };
            if (!fpat.IsSolidFill) foreach (FillGrid g in fpat.GetFillGrids()) {
                // Each grid is flattened to angle, origin U, origin V, offset and shift, followed
                // by its dash segments. A grid with segments 0.5 and 0.25 becomes seven numbers,
                // and PatronEn reads back the first five and treats the rest as segments.
                var datos = new List<double> { g.Angle, g.Origin.U, g.Origin.V, g.Offset, g.Shift };
                datos.AddRange(g.GetSegments());
                p.Lineas.Add(datos.ToArray());
            }
            patrones[clave] = p;
        }
        return clave;
    }

    /// <summary>
    /// Returns null for a missing or invalid colour, otherwise three bytes in red, green, blue
    /// order.
    /// </summary>
    private static byte[]? Rgb(Color? c) => c != null && c.IsValid ? new[] { c.Red, c.Green, c.Blue } : null;

    /// <summary>La apariencia completa de la «Biblioteca Revit» instalada en ESTE proceso
    /// (ruta por defecto de Revit): la única fuente del activo entero — esquema y árbol de
    /// props.</summary>
    private static List<Asset>? _biblioteca;
    private static Dictionary<string, Asset>? _porEsquema;
    private static Asset? DeLaBiblioteca(Application app, string? esquema) {
        // The library is read once per process and shared with the fallback path in Escribir.
        _biblioteca ??= app.GetAssets(AssetType.Appearance).ToList();
        if (_porEsquema == null) {
            _porEsquema = new Dictionary<string, Asset>(StringComparer.OrdinalIgnoreCase);
            foreach (Asset a in _biblioteca) {
                // When several library assets share a schema, the first one in library order wins.
                // An asset whose schema cannot be read is logged and left out.
                try { string e = EsquemaDe(a); if (!_porEsquema.ContainsKey(e)) _porEsquema[e] = a; } catch (Exception ex) { ErrorLogger.LogException("MelmeBex", "PuenteMateriales.Biblioteca", ex); }
            }
        }
        // A null or unknown schema gives null, which makes EscribirCompleta return false.
        return esquema != null && _porEsquema.TryGetValue(esquema, out Asset? a2) ? a2 : null;
    }

    /// <summary>Recrea una apariencia COMPLETA en el modelo destino, propiedad por propiedad:
    /// si ya EXISTE una con ese nombre y el mismo esquema se EDITA; si no, se crea sobre la
    /// de la «Biblioteca Revit» con ese esquema y se le aplican las props.</summary>
    private static bool EscribirCompleta(Document doc, Application app, Material mat, AparienciaDto a) {
        // Returning false sends Escribir to its fallback path, which also happens when the schema
        // is missing from the installed library.
        if (a.Props == null || a.Props.Count == 0 || string.IsNullOrEmpty(a.Esquema)) return false;
        Asset? asset = DeLaBiblioteca(app, a.Esquema);
        if (asset == null) return false;
        string nombre = Nombres.Limpio(a.NombreElemento ?? mat.Name);
        AppearanceAssetElement? ae = null;
        // Hasta 50 nombres clonados antes de rendirse — nunca se «rompe» un activo ajeno.
        for (int i = 1; i < 50 && ae == null; i++) {
            // Tries "Name", then "Name (2)" through "Name (49)". A free name creates a new element
            // from the library asset. A taken name is reused only if its schema matches; otherwise
            // the next suffix is tried.
            string intento = i == 1 ? nombre : $"{nombre} ({i})";
            AppearanceAssetElement? existente = AppearanceAssetElement.GetAppearanceAssetElementByName(doc, intento);
            if (existente == null) ae = AppearanceAssetElement.Create(doc, intento, asset);
            else if (string.Equals(EsquemaDe(existente.GetRenderingAsset()), a.Esquema, StringComparison.OrdinalIgnoreCase)) ae = existente;
        }
        if (ae == null) return false;
        // The stored props are written over the library defaults or over the existing element's
        // values. Connections present only in the target are removed at the root.
        using (var scope = new AppearanceAssetEditScope(doc)) {
            Asset activo = scope.Start(ae.Id);
            AplicarProps(activo, a.Props!, true);
            scope.Commit(true);
        }
        // The material switches appearance only after the edit has been committed.
        mat.AppearanceAssetId = ae.Id;
        return true;
    }

    /// <summary>Aplica la apariencia del origen al destino:
    /// primero trata de dar CLON COMPLETO por esquema (texturas, bump, brillo, reflejo);
    /// si no cuela, usa la apariencia del destino por nombre y le pone color, transparencia
    /// y textura.</summary>
    public static void Escribir(Document doc, Application app, Material mat, AparienciaDto a, Dictionary<string, PatronDto> patrones, Color? colorSombreado = null, int transparencia = 0) {
        // A key missing from `patrones` resolves to InvalidElementId, and assigning that clears
        // the slot. PatronEn can also return InvalidElementId.
        ElementId ResolvePattern(string? clave) =>
            clave != null && patrones.TryGetValue(clave, out PatronDto? pd) ? PatronEn(doc, pd) : ElementId.InvalidElementId;

        try {
            // Each slot is set through Poner, so a null key leaves the target's pattern as it is,
            // and a failed pattern still lets its colour be applied.
            Poner(a.SupFrente, () => mat.SurfaceForegroundPatternId = ResolvePattern(a.SupFrente), a.SupFrenteColor, c => mat.SurfaceForegroundPatternColor = c);
            Poner(a.SupFondo, () => mat.SurfaceBackgroundPatternId = ResolvePattern(a.SupFondo), a.SupFondoColor, c => mat.SurfaceBackgroundPatternColor = c);
            Poner(a.CorteFrente, () => mat.CutForegroundPatternId = ResolvePattern(a.CorteFrente), a.CorteFrenteColor, c => mat.CutForegroundPatternColor = c);
            Poner(a.CorteFondo, () => mat.CutBackgroundPatternId = ResolvePattern(a.CorteFondo), a.CorteFondoColor, c => mat.CutBackgroundPatternColor = c);
            mat.UseRenderAppearanceForShading = a.UsarRenderEnSombreado;
        } catch (Exception ex) { ErrorLogger.LogException("MelmeBex", "PuenteMateriales.EscribirGraficos", ex); }

        // With no asset name and no texture, only the graphics are applied.
        if (a.Asset == null && a.Textura == null) return;
        // An exception in the full clone is logged and treated like a false return, so the
        // fallback runs.
        try { if (EscribirCompleta(doc, app, mat, a)) return; } catch (Exception ex) { ErrorLogger.LogException("MelmeBex", "PuenteMateriales.EscribirCompleta", ex); }

        try {
            // The fallback reuses any element with this cleaned name whatever its schema, and
            // edits it in place.
            string nombre = Nombres.Limpio(a.NombreElemento ?? mat.Name);
            AppearanceAssetElement? ae = AppearanceAssetElement.GetAppearanceAssetElementByName(doc, nombre);
            ElementId apId;
            if (ae != null) apId = ae.Id;
            else {
                // Activo nuevo: el de la biblioteca con el mismo nombre; si no, el primero con generic_diffuse.
                if (_biblioteca == null) _biblioteca = app.GetAssets(AssetType.Appearance).ToList();
                // Prefers a library asset with the same name, then the first one that has
                // generic_diffuse. Without either, the material keeps its current appearance.
                Asset? fuente = _biblioteca.FirstOrDefault(x => x.Name == a.Asset)
                                ?? _biblioteca.FirstOrDefault(x => x.FindByName("generic_diffuse") != null);
                if (fuente == null) return;
                apId = AppearanceAssetElement.Create(doc, nombre, fuente).Id;
            }
            // The material points at the element before the edit, so it stays assigned even if the
            // edit below throws.
            mat.AppearanceAssetId = apId;

            // The using declaration disposes the scope when the try block ends, including when an
            // exception skips Commit.
            using var scope = new AppearanceAssetEditScope(doc);
            Asset ape = scope.Start(apId);

            if (ape.FindByName("generic_diffuse") is AssetPropertyDoubleArray4d dif) {
                // The source render colour takes precedence; the shading colour passed in is used
                // only when none was read.
                Color? color = a.ColorRender is { Length: 3 } rgb ? new Color(rgb[0], rgb[1], rgb[2]) : colorSombreado;
                if (color != null && color.IsValid && dif.IsValidValue(color)) dif.SetValueAsColor(color);
                // Without a texture, any bitmap under the diffuse colour is removed so the plain
                // colour shows.
                if (string.IsNullOrEmpty(a.Textura) && dif.NumberOfConnectedProperties > 0) dif.RemoveConnectedAsset();
                // Transparency arrives as a percentage and is clamped to the 0–1 range: 30 gives
                // 0.3, 150 gives 1 and -5 gives 0. Any map connected to it is removed first.
                if (ape.FindByName("generic_transparency") is AssetPropertyDouble tr && !tr.IsReadOnly) { if (tr.NumberOfConnectedProperties > 0) tr.RemoveConnectedAsset(); tr.Value = Math.Max(0, Math.Min(1, transparencia / 100.0)); }
                if (!string.IsNullOrEmpty(a.Textura)) {
                    // A bitmap is added only when nothing is connected yet; an existing connection
                    // is reused as it is.
                    if (dif.NumberOfConnectedProperties == 0) dif.AddConnectedAsset("UnifiedBitmapSchema");
                    Asset? bmp = dif.GetSingleConnectedAsset();
                    if (((AssetProperties)bmp)?.FindByName(UnifiedBitmap.UnifiedbitmapBitmap) is AssetPropertyString p && p.IsValidValue(a.Textura))
                        p.Value = a.Textura;
                    // Scales of zero or less are skipped, so the bitmap keeps its own scale when
                    // the source had none.
                    if (a.EscalaX > 0 && ((AssetProperties)bmp)?.FindByName(UnifiedBitmap.TextureRealWorldScaleX) is AssetPropertyDistance sx && sx.IsValidValue(a.EscalaX)) sx.Value = a.EscalaX;
                    if (a.EscalaY > 0 && ((AssetProperties)bmp)?.FindByName(UnifiedBitmap.TextureRealWorldScaleY) is AssetPropertyDistance sy && sy.IsValidValue(a.EscalaY)) sy.Value = a.EscalaY;
                }
            }
            // Everything set above inside the diffuse branch is committed together. An appearance
            // without generic_diffuse commits with no changes.
            scope.Commit(true);
        } catch (Exception ex) { ErrorLogger.LogException("MelmeBex", "PuenteMateriales.EscribirApariencia", ex); }
    }

    /// <summary>Aplica un patrón guardado por su clave y ganchos de color; tolerante por
    /// campo — un patrón que falle no impide aplicar su color.</summary>
    private static void Poner(string? clave, System.Action patron, byte[]? color, System.Action<Color> ponerColor) {
        // Each hook runs in its own try, so the pattern and the colour fail independently. A
        // colour array of any length other than three is ignored.
        if (clave != null) { try { patron(); } catch (Exception ex) { ErrorLogger.LogException("MelmeBex", "PuenteMateriales.Patron", ex); } }
        if (color != null && color.Length == 3) { try { ponerColor(new Color(color[0], color[1], color[2])); } catch (Exception ex) { ErrorLogger.LogException("MelmeBex", "PuenteMateriales.Color", ex); } }
    }

    /// <summary>FillPatternElement de la clave — RECICLADO por nombre/sólido en el destino; si no
    /// existe y tiene rayas, se crea. En 2024 CreateHosted NO vale: valida rotación ≥90° o base
    /// de dibujo no (0,0) → «parámetros erróneos».</summary>
    internal static ElementId PatronEn(Document doc, PatronDto p) {
        // Uses the same prefix-plus-name form as Patron, paired with the document, so the same key
        // in two projects maps to separate ids.
        var clave = (doc, (p.Modelo ? "M:" : "D:") + p.Nombre);
        // If the cached element has been deleted, GetElement returns null and the pattern is
        // looked up or rebuilt again.
        if (_creados.TryGetValue(clave, out ElementId? previo) && doc.GetElement(previo) != null) return previo;
        FillPatternTarget destino = p.Modelo ? FillPatternTarget.Model : FillPatternTarget.Drafting;
        // RECICLADO por nombre + sólido.
        FillPatternElement? existente = new FilteredElementCollector(doc).OfClass(typeof(FillPatternElement)).Cast<FillPatternElement>().FirstOrDefault(f => f.GetFillPattern().Target == destino && (p.Solido ? f.GetFillPattern().IsSolidFill : string.Equals(f.Name, p.Nombre, StringComparison.OrdinalIgnoreCase)));
        if (existente != null) return _creados[clave] = existente.Id;
        // A solid pattern with no solid fill in the target, or a pattern with no stored grids, is
        // not created. The caller then assigns InvalidElementId.
        if (p.Solido || p.Lineas.Count == 0) return ElementId.InvalidElementId;
        var pattern = new FillPattern(Nombres.Limpio(p.Nombre), destino, FillPatternHostOrientation.ToView);
        var rayas = new List<FillGrid>();
        foreach (double[] datos in p.Lineas) {
            // Rows with fewer than five numbers are skipped. From the sixth number on, the values
            // are dash segments.
            if (datos.Length < 5) continue;
            var g = new FillGrid { Angle = datos[0], Origin = new UV(datos[1], datos[2]), Offset = datos[3], Shift = datos[4] };
            if (datos.Length > 5) g.SetSegments(datos.Skip(5).ToList());
            rayas.Add(g);
        }
        pattern.SetFillGrids(rayas);
        // The new id is cached under the same key, so the next material that uses this pattern
        // reuses it instead of creating a duplicate.
        return _creados[clave] = FillPatternElement.Create(doc, pattern).Id;
    }

    /// <summary>Patrones recreados en este proceso, por (documento, clave): el mismo patrón
    /// de origen reutiliza el ya creado en el destino. El documento distingue proyectos —
    /// un elemento de otro documento no sirve de ElementId aquí.</summary>
    private static readonly Dictionary<(Document, string), ElementId> _creados = new Dictionary<(Document, string), ElementId>();
}
}
