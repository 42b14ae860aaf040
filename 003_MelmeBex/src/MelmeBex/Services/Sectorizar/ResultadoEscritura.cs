namespace MelmeBex.Services.Sectorizar;

/// <summary>Resultado de escribir grupos en el modelo.</summary>
public readonly record struct ResultadoEscritura(int Escritos, int SinParametro, int Bloqueados);
