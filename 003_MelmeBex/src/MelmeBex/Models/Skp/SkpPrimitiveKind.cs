using System.Text.Json.Serialization;
using Autodesk.Revit.DB;

namespace MelmeBex.Models.Skp;

/// <summary>Tipo de primitiva del SkpPartsConfig.</summary>
public enum SkpPrimitiveKind { Sphere, Cylinder, Cone }
