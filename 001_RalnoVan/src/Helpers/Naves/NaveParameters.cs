using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace RalnoVan.Helpers.Naves
{
    /// <summary>
    /// DRAW_* — parámetros compartidos que se escriben en los elementos generados.
    ///
    /// ── Por qué existen ───────────────────────
    /// 1) USABILIDAD PARA EL USUARIO. Permiten filtrar, etiquetar y extraer en una lista de
    ///    materiales las piezas generadas (también tornillos, puertas o ventanas).
    /// 2) DIAGNÓSTICO. Permiten comprobar, desde cualquier vista, qué se generó y si cuadra.
    ///
    /// ── Cómo se crean (método estándar API - ExternalDefinition / GUID propio) ───────
    /// • Se usa un archivo de parámetros compartidos propio:
    ///   "%APPDATA%\EVVILIN\Cuantificacion\EVVILIN_SharedParameters.txt" (grupo
    ///   "EVVILIN_Cuantificacion").
    /// • El archivo de parámetros compartidos del usuario se cambia solo durante la
    ///   operación y se restaura en un FINALLY, si el original existe.
    /// • Cada documento se asegura aquí una sola vez por sesión. El GUID fijo hace que sea
    ///   idempotente: se reutiliza la definición existente y se re-vincula, sin duplicar.
    /// • Los parámetros se asocian a modelos genéricos, armazón y pilares estructurales,
    ///   conexiones y rigidizadores estructurales, como parámetros de instancia.
    /// </summary>
    public static class NaveParameters
    {
        private const string ParamGroup = "EVVILIN_Cuantificacion";

        private static readonly ConditionalWeakTable<Document, object> Listos =
            new ConditionalWeakTable<Document, object>();

        private static readonly string SettingsDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "EVVILIN", "Cuantificacion");

        private static readonly string SharedParamFile = Path.Combine(SettingsDir, "EVVILIN_SharedParameters.txt");

        private static readonly BuiltInCategory[] Categorias =
        {
            BuiltInCategory.OST_GenericModel,
            BuiltInCategory.OST_StructuralFraming,
            BuiltInCategory.OST_StructuralColumns,
            BuiltInCategory.OST_StructConnections,
            BuiltInCategory.OST_StructuralStiffener
        };

        private static List<Def> Definiciones()
        {
            return new List<Def>
            {
                new Def { Nombre = "DRAW_ELEMENTO", Guid = "1F90CB15-34AC-44E6-B332-3FC3954418A2", Tipo = Tipo.Texto,
                          Descripcion = "Elemento generado (NAVE_DOS_AGUAS, COLUMNA, LOSA…)" },
                new Def { Nombre = "DRAW_TIPO", Guid = "43095A12-AEDA-4643-B26A-E13B05C0424E", Tipo = Tipo.Texto,
                          Descripcion = "Pieza dentro del elemento (CORREA, CORDON_SUPERIOR, TABLON…)" },
                new Def { Nombre = "DRAW_SUBTIPO", Guid = "8BC24E4F-B202-49B4-A01C-270478509BA0", Tipo = Tipo.Texto,
                          Descripcion = "Rol de la pieza dentro de su tipo" },
                new Def { Nombre = "DRAW_SECCION", Guid = "E67E18C1-2051-4256-A05F-61D8F226B020", Tipo = Tipo.Texto,
                          Descripcion = "Sección o perfil nominal de la pieza" },
                new Def { Nombre = "DRAW_ESPESOR", Guid = "7A23069B-D630-4FF2-B45D-0F3EE6E935E3", Tipo = Tipo.Longitud,
                          Descripcion = "Menor dimensión de la sección" },
                new Def { Nombre = "DRAW_ALTURA", Guid = "0F2DC1F2-5D6A-4C15-94DB-B3BC9A10E9C7", Tipo = Tipo.Longitud,
                          Descripcion = "Dimensión intermedia de la sección" },
                new Def { Nombre = "DRAW_LONGITUD", Guid = "0D233A7A-E412-486C-953F-C4F5CA72B305", Tipo = Tipo.Longitud,
                          Descripcion = "Mayor dimensión de la pieza" },
                new Def { Nombre = "DRAW_VOLUMEN", Guid = "22E044FD-8F51-4727-9C25-BE42D3D5FBC3", Tipo = Tipo.Volumen,
                          Descripcion = "Volumen de material de la pieza" },
                new Def { Nombre = "DRAW_ANFITRION", Guid = "3C0E6A41-9D77-4B18-8E2C-5A1F0B7D9C63", Tipo = Tipo.Texto,
                          Descripcion = "Marca del elemento de referencia (P-1, C-1, Z-2…)" },
                new Def { Nombre = "DRAW_EJE", Guid = "5B7D2E90-14CA-4F36-A7B1-8E6C3D2A4F58", Tipo = Tipo.Texto,
                          Descripcion = "Ubicación en ejes (A-3)" },
                new Def { Nombre = "DRAW_AREA_CONTACTO", Guid = "9E4A1C68-2B53-4D07-B6F9-7C8A5E3D1B24", Tipo = Tipo.Area,
                          Descripcion = "Área de contacto/pintura de la pieza (m²)" },
                new Def { Nombre = "DRAW_PESO", Guid = "6D1B84F3-27CE-4A95-9F30-8B4E7C6A2D15", Tipo = Tipo.Numero,
                          Descripcion = "Peso de la pieza en kg" },
                new Def { Nombre = "DRAW_CANTIDAD", Guid = "B4D29E17-6C3A-4F85-9E02-7A1C5D8F3B46", Tipo = Tipo.Numero,
                          Descripcion = "Unidades reales que representa la pieza (tornillos, puertas, ventanas…)" }
            };
        }

        public static bool Asegurar(Document doc, UIApplication uiApp)
        {
            if (doc == null || uiApp == null) return false;
            if (Listos.TryGetValue(doc, out _)) return true;
            if (doc.IsReadOnly)
            {
                Log.Warn("NaveParameters: documento de solo lectura, no se crean los DRAW_*.");
                return false;
            }

            Autodesk.Revit.ApplicationServices.Application app = uiApp.Application;
            string rutaOriginal = string.Empty;
            bool intercambiado = false;
            try
            {
                try { rutaOriginal = app.SharedParametersFilename ?? string.Empty; }
                catch (Exception ex) { Log.Debug("NaveParameters: " + ex.Message); }

                if (!PrepararArchivo()) return false;
                app.SharedParametersFilename = SharedParamFile;
                intercambiado = true;

                DefinitionFile archivo = app.OpenSharedParameterFile();
                if (archivo == null)
                {
                    Log.Error("NaveParameters: no se pudo abrir el archivo de parámetros compartidos.");
                    return false;
                }

                DefinitionGroup grupo = archivo.Groups.get_Item(ParamGroup) ??
                                        archivo.Groups.Create(ParamGroup);

                const BuiltInParameterGroup pg = BuiltInParameterGroup.PG_DATA;

                CategorySet categorias = app.Create.NewCategorySet();
                foreach (BuiltInCategory bic in Categorias)
                {
                    try
                    {
                        Category cat = doc.Settings.Categories.get_Item(bic);
                        if (cat != null && cat.AllowsBoundParameters) categorias.Insert(cat);
                    }
                    catch (Exception ex)
                    {
                        Log.Debug("NaveParameters categoría " + bic + ": " + ex.Message);
                    }
                }
                if (categorias.IsEmpty)
                {
                    Log.Error("NaveParameters: ninguna categoría admite parámetros en este modelo.");
                    return false;
                }

                int creados = 0, actualizados = 0, fallidos = 0;
                using (Transaction t = new Transaction(doc, "EVVILIN — Parámetros de naves"))
                {
                    t.Start();
                    foreach (Def def in Definiciones())
                    {
                        try
                        {
                            ExternalDefinition ext = ObtenerOCrear(grupo, def);
                            if (ext == null) { fallidos++; continue; }

                            BindingMap mapa = doc.ParameterBindings;
                            Binding existente = mapa.get_Item(ext);
                            CategorySet cs = app.Create.NewCategorySet();
                            foreach (Category c in categorias) cs.Insert(c);

                            // Conserva las categorías con las que ya estuviera vinculado.
                            if (existente is ElementBinding eb)
                            {
                                foreach (Category c in eb.Categories)
                                {
                                    try { cs.Insert(c); }
                                    catch (Exception ex) { Log.Debug("NaveParameters fusión: " + ex.Message); }
                                }
                            }

                            InstanceBinding binding = app.Create.NewInstanceBinding(cs);
                            if (existente == null)
                            {
                                if (mapa.Insert(ext, binding, pg)) creados++; else fallidos++;
                            }
                            else
                            {
                                mapa.ReInsert(ext, binding, pg);
                                actualizados++;
                            }
                        }
                        catch (Exception ex)
                        {
                            fallidos++;
                            Log.Warn("NaveParameters: '" + def.Nombre + "' falló — " + ex.Message);
                        }
                    }
                    t.Commit();
                }

                Log.Info("NaveParameters: " + creados + " creados, " + actualizados + " actualizados, " +
                         fallidos + " errores.");
                if (fallidos > 0) return false;
                Listos.Add(doc, new object());
                return true;
            }
            catch (Exception ex)
            {
                Log.Error("NaveParameters: excepción creando los DRAW_*", ex);
                return false;
            }
            finally
            {
                if (intercambiado)
                {
                    try { app.SharedParametersFilename = rutaOriginal; }
                    catch (Exception ex) { Log.Warn("NaveParameters: no se restauró el archivo original — " + ex.Message); }
                }
            }
        }

        private static bool PrepararArchivo()
        {
            try
            {
                if (!Directory.Exists(SettingsDir)) Directory.CreateDirectory(SettingsDir);
                bool vacio = !File.Exists(SharedParamFile) || new FileInfo(SharedParamFile).Length == 0;
                if (vacio)
                {
                    File.WriteAllText(SharedParamFile,
                        "# This is a Revit shared parameter file.\r\n" +
                        "# Do not edit manually.\r\n" +
                        "*META\tVERSION\tMINVERSION\r\n" +
                        "META\t2\t1\r\n" +
                        "*GROUP\tID\tNAME\r\n" +
                        "*PARAM\tGUID\tNAME\tDATATYPE\tDATACATEGORY\tGROUP\tVISIBLE\tDESCRIPTION\tUSERMODIFIABLE\tHIDEWHENNOVALUE\r\n",
                        new System.Text.UTF8Encoding(false));
                    Log.Info("NaveParameters: archivo de parámetros creado en " + SharedParamFile);
                }
                return true;
            }
            catch (Exception ex)
            {
                Log.Error("NaveParameters: no se pudo preparar el archivo de parámetros", ex);
                return false;
            }
        }

        private static ExternalDefinition ObtenerOCrear(DefinitionGroup group, Def def)
        {
            try
            {
                if (group.Definitions.get_Item(def.Nombre) is ExternalDefinition ya) return ya;

                ExternalDefinitionCreationOptions opts = new ExternalDefinitionCreationOptions(def.Nombre, ATipoParametro(def.Tipo))
                {
                    Visible = true,
                    UserModifiable = true,
                    Description = def.Descripcion,
                    GUID = new Guid(def.Guid)
                };
                return group.Definitions.Create(opts) as ExternalDefinition;
            }
            catch (Exception ex)
            {
                Log.Warn("NaveParameters: definición '" + def.Nombre + "' — " + ex.Message);
                return null;
            }
        }

        private static ParameterType ATipoParametro(Tipo tipo)
        {
            switch (tipo)
            {
                case Tipo.Numero: return ParameterType.Number;
                case Tipo.Longitud: return ParameterType.Length;
                case Tipo.Area: return ParameterType.Area;
                case Tipo.Volumen: return ParameterType.Volume;
                default: return ParameterType.Text;
            }
        }

        private enum Tipo { Texto, Numero, Longitud, Area, Volumen }

        private sealed class Def
        {
            public string Nombre = string.Empty;
            public string Guid = string.Empty;
            public Tipo Tipo;
            public string Descripcion = string.Empty;
        }
    }
}
