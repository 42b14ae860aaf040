/*
 * The professional set of shared parameters that SharedParameterManager applies: where its shared
 * parameters file lives and which definitions it holds. The set ships empty; the file is created
 * under the user's roaming application data the first time it is needed.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Electrical.Catalog
{
    /// <summary>Un parámetro compartido del Set Profesional.</summary>
    public sealed class ProfessionalDefinition
    {
        public string Nombre { get; set; } = string.Empty;
        public string Grupo { get; set; } = string.Empty;
        public string Tipo { get; set; } = string.Empty;
        public string Guid { get; set; } = string.Empty;
    }

    public static class ProfessionalDefinitions
    {
        public static IReadOnlyList<ProfessionalDefinition> Definiciones { get; } = new List<ProfessionalDefinition>();

        public static string ArchivoCompartido => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SelreTix", "SharedParameters.txt");
    }

    /// <summary>Cabecera del respaldo JSON: versión, fecha UTC, documento, ruta y filas.</summary>
    public sealed class BackupEnvelope<TVersion, TFecha, TDocumento, TRuta, TFilas>
    {
        public BackupEnvelope(TVersion version, TFecha fecha, TDocumento documento, TRuta ruta, TFilas parametros)
        {
            Version = version; Fecha = fecha; Documento = documento; Ruta = ruta; Parametros = parametros;
        }

        public TVersion Version { get; }
        public TFecha Fecha { get; }
        public TDocumento Documento { get; }
        public TRuta Ruta { get; }
        public TFilas Parametros { get; }
    }

    /// <summary>Una fila del respaldo: un parámetro compartido con su acción y sus categorías.</summary>
    public sealed class SharedParameterRow<TNombre, TGrupo, TTipo, TVinculacion, TGuid, TAccion, TCategorias, TAfectados, TConValor>
    {
        public SharedParameterRow(TNombre nombre, TGrupo grupo, TTipo tipo, TVinculacion vinculacion, TGuid guid, TAccion accion,
            TCategorias categorias, TAfectados elementosAfectados, TConValor conValor)
        {
            Nombre = nombre; Grupo = grupo; Tipo = tipo; Vinculacion = vinculacion; Guid = guid; Accion = accion;
            Categorias = categorias; ElementosAfectados = elementosAfectados; ConValor = conValor;
        }

        public TNombre Nombre { get; }
        public TGrupo Grupo { get; }
        public TTipo Tipo { get; }
        public TVinculacion Vinculacion { get; }
        public TGuid Guid { get; }
        public TAccion Accion { get; }
        public TCategorias Categorias { get; }
        public TAfectados ElementosAfectados { get; }
        public TConValor ConValor { get; }
    }
}
