/*
 * Holds a licence status record: a demo flag, an email, an optional end date, a pending flag and a
 * reason text. Each is a plain property over a private field with no validation, so any value,
 * including null, is stored and read back unchanged.
 */
using System;
using System.Diagnostics;
using System.Text.Json.Serialization;
using App.Text;

namespace Licensing
{
    public class LicenseInfo
    {
        /// <summary>
        /// DebuggerBrowsable Never hides each backing field from debugger variable windows, so only
        /// the property shows.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private bool _isDemo = false;
        public bool IsDemo
        {
            get => _isDemo;
            set => _isDemo = value;
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string _email = StringTable.GetString170();
        public string Email { get => _email; set => _email = value; }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private DateTime? _licenseEndDate = null;
        public DateTime? LicenseEndDate
        {
            get => _licenseEndDate;
            set => _licenseEndDate = value;
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private bool _pendiente = false;
        public bool Pendiente
        {
            get => _pendiente;
            set => _pendiente = value;
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string _motivo = StringTable.GetString170();
        public string Motivo { get => _motivo; set => _motivo = value; }
    }
}
