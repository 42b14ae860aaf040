/*
 * The session state the other parts of ETABSConnectionService read: the product, the COM handles,
 * the lock, the informative strings and the notes of failed attach attempts. Connect() attaches to
 * a running copy through the CSI helper (GetObject on each ProgID of the product); TryBind keeps
 * the SapModel of a live application object.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using MelmeBex.Helpers.RevitETABS;

namespace MelmeBex.Services.RevitETABS
{
    public sealed partial class ETABSConnectionService : IETABSConnection, IDisposable
    {
        private readonly CsiProducto _producto;
        private dynamic? _etabsObject;
        private dynamic? _sapModel;
        private bool _disposed;
        /// <summary>Notes of the attach attempts of the current Connect, for MensajeAdjuntar.</summary>
        private readonly List<string> _intentos = new List<string>();

        public ETABSConnectionService(CsiProducto producto)
        {
            _producto = producto ?? throw new ArgumentNullException(nameof(producto));
        }

        public CsiProducto Producto => _producto;
        public object Cerrojo { get; } = new object();
        public bool IsConnected => _sapModel != null;
        public string VersionString { get; private set; } = string.Empty;
        public string ModelPath { get; private set; } = string.Empty;
        public string LastError { get; private set; } = string.Empty;

        /// <summary>Se adjunta a la instancia ya abierta del programa.</summary>
        public bool Connect()
        {
            if (TryAttachRunning())
            {
                AsegurarModelo();
                return true;
            }
            LastError = MensajeAdjuntar();
            RevitETABSLogger.Warn(LastError);
            return false;
        }

        private bool TryAttachRunning()
        {
            dynamic helper = CreateCsiHelper();
            if (helper == null)
            {
                Anotar("helper de la API de CSI no registrado");
                return false;
            }
            foreach (var progId in _producto.ProgIds)
            {
                try
                {
                    dynamic csi = CsiDinamico.Envolver((object)helper.GetObject(progId));
                    if (csi == null) { Anotar($"GetObject({progId}) sin instancia"); continue; }
                    if (TryBind(csi, "GetObject " + progId))
                    {
                        Liberar((object)helper, nameof(ETABSConnectionService) + "." + nameof(TryAttachRunning));
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    Anotar($"GetObject({progId}): {ex.Message}");
                }
            }
            Liberar((object)helper, nameof(ETABSConnectionService) + "." + nameof(TryAttachRunning));
            return false;
        }

        private bool TryBind(dynamic csi, string via)
        {
            var modelo = CsiDinamico.Envolver((object)csi.SapModel);
            if (modelo == null)
            {
                Anotar(via + ": SapModel nulo");
                return false;
            }
            _etabsObject = csi;
            _sapModel = modelo;
            ReadModelInfo();
            RevitETABSLogger.Info($"Conectado a {_producto.Nombre} ({via}) {VersionString}");
            return true;
        }

        /// <summary>The first registered helper of the product, or null when none is registered.</summary>
        private object CreateCsiHelper()
        {
            foreach (var progId in _producto.HelperProgIds)
            {
                var tipo = Type.GetTypeFromProgID(progId, false);
                if (tipo != null) return CsiDinamico.Envolver(Activator.CreateInstance(tipo));
            }
            return null;
        }

        private void Anotar(string nota)
        {
            _intentos.Add(nota);
            RevitETABSLogger.Debug($"{_producto.Nombre}: {nota}");
        }

        /// <summary>True while a window of the program asks for the CSI sign-in.</summary>
        private bool EsperaInicioDeSesion() =>
            Process.GetProcessesByName(_producto.Proceso).Any(p =>
                p.MainWindowTitle.IndexOf("sign in", StringComparison.OrdinalIgnoreCase) >= 0 ||
                p.MainWindowTitle.IndexOf("login", StringComparison.OrdinalIgnoreCase) >= 0);

        private string MensajeAdjuntar() => _intentos.Count == 0
            ? $"{_producto.Nombre} está abierto pero no se pudo adjuntar."
            : $"{_producto.Nombre} está abierto pero no se pudo adjuntar: {string.Join("; ", _intentos)}";
    }
}
