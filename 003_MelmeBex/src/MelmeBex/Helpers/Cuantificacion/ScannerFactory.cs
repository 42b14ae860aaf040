/*
 * Builds one element scanner per discipline, each constructed with this factory's model document
 * and logger, so all scanners share those two objects. Create returns a new scanner on every call
 * and caches nothing. CreateAll walks the static Disciplinas array in its declared order, calling
 * Create once per entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using MelmeBex.Models.Cuantificacion;

namespace MelmeBex.Helpers.Cuantificacion
{
    /// <summary>
    /// Factory que produce IElementScanner para cada disciplina.
    /// </summary>
    public class ScannerFactory
    {
        /// <summary>
        /// Passed by reference to every scanner this factory creates and never reassigned after
        /// construction.
        /// </summary>
        private readonly Document    _doc;
        private readonly ILogService _logger;

        public ScannerFactory(Document doc, ILogService logger)
        {
            // Failing here on null means Create never hands a null document or logger to a scanner
            // constructor.
            _doc    = doc    ?? throw new ArgumentNullException(nameof(doc));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// Any value without a case, including an integer cast to the enum, throws
        /// ArgumentException; a new discipline needs both a case here and an entry in Disciplinas
        /// to appear in CreateAll.
        /// </summary>
        public IElementScanner Create(DisciplinaType tipo) => tipo switch
        {
            DisciplinaType.Arquitectura    => new ArquitecturaScanner(_doc, _logger),
            DisciplinaType.Estructura      => new EstructuraScanner(_doc, _logger),
            DisciplinaType.Mecanica        => new MecanicaScanner   (_doc, _logger),
            DisciplinaType.Sanitarias      => new SanitariaScanner  (_doc, _logger),
            DisciplinaType.Electricas      => new ElectricaScanner  (_doc, _logger),
            DisciplinaType.Comunicaciones  => new ComunicacionesScanner(_doc, _logger),
            DisciplinaType.ContraIncendio  => new ContraIncendioScanner(_doc, _logger),
            DisciplinaType.Paisajismo      => new PaisajismoScanner (_doc, _logger),
            _ => throw new ArgumentException($"Disciplina no soportada: {tipo}", nameof(tipo))
        };

        /// <summary>Crea uno por cada disciplina disponible.</summary>
        public List<IElementScanner> CreateAll() =>
            Disciplinas.Select(Create).ToList();

        /// <summary>Lista de todas las disciplinas.</summary>
        public static readonly DisciplinaType[] Disciplinas =
        [
            DisciplinaType.Arquitectura,
            DisciplinaType.Estructura,
            DisciplinaType.Mecanica,
            DisciplinaType.Sanitarias,
            DisciplinaType.Electricas,
            DisciplinaType.Comunicaciones,
            DisciplinaType.ContraIncendio,
            DisciplinaType.Paisajismo,
        ];
    }
}
