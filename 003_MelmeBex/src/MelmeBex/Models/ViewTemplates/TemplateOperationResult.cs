/*
 * Carries the outcome of one template operation. It is built through the Succeeded, Omitted and
 * Failed factories and then filled in with names, ids, lists and view counts. Omitted also sets
 * Success, so code that must tell a skip from real work has to read Skipped as well.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace MelmeBex.Models.ViewTemplates;

/// <summary>
/// Resultado de una operación de plantillas: éxito, omisión o fallo, con el
/// mensaje, la plantilla y la vista afectadas y el recuento de vistas.
/// </summary>
public sealed class TemplateOperationResult
{
    public bool Success { get; set; }

    /// <summary>
    /// La operación se saltó sin tocar nada. Cuenta como éxito.
    /// </summary>
    public bool Skipped { get; set; }

    public string Message { get; set; } = "";

    public string TemplateName { get; set; } = "";

    /// <summary>
    /// La plantilla afectada, también cuando la operación no pudo fijarla.
    /// </summary>
    public ElementId? TemplateId { get; set; }

    /// <summary>Vista afectada, al aplicar a una sola.</summary>
    public string ViewName { get; set; } = "";

    public ElementId? ViewId { get; set; }


    /// <summary>
    /// Warnings and Errors cannot be replaced, only added to, and they start empty rather than
    /// null.
    /// </summary>
    public List<string> Warnings { get; } = [];


    public List<string> Errors { get; } = [];

    /// <summary>Vistas modificadas.</summary>
    public int ViewsModified { get; set; }

    /// <summary>Vistas en las que la operación falló.</summary>
    public int ViewsFailed { get; set; }

    /// <summary>Vistas omitidas.</summary>
    public int ViewsSkipped { get; set; }

    /// <summary>
    /// The view counts stay at zero until the caller sets them.
    /// </summary>
    public static TemplateOperationResult Succeeded(string message, string? name = null)
        => new() { Success = true, Message = message, TemplateName = name ?? "" };
    /// <summary>Operación saltada sin cambios: cuenta como éxito y conserva la plantilla existente.</summary>
    public static TemplateOperationResult Omitted(string message, string? name = null, ElementId? existingId = null)
        => new()
        {
            Success = true,
            Skipped = true,
            Message = message,
            TemplateName = name ?? "",
            TemplateId = existingId
        };

    /// <summary>
    /// A failure carries only its message: TemplateName stays empty and TemplateId stays null.
    /// </summary>
    public static TemplateOperationResult Failed(string message)
        => new() { Success = false, Message = message };
}
