// Stand-in for the ETABS/SAP2000 host API, CSiAPIv1 (see README, 'Stand-ins'): only what the plug-ins call.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace CSiAPIv1
{
    /// <summary>Objects of one kind by name (ignoring case); new objects take the user's name when free, else the next number.</summary>
    internal sealed class Catalogo<T> : Dictionary<string, T>
    {
        private int _next = 1;

        public Catalogo() : base(StringComparer.OrdinalIgnoreCase) { }

        public string Nombre(string userName)
        {
            if (!string.IsNullOrEmpty(userName) && !ContainsKey(userName)) return userName;
            string n;
            do { n = (_next++).ToString(CultureInfo.InvariantCulture); } while (ContainsKey(n));
            return n;
        }

        public new void Clear()
        {
            base.Clear();
            _next = 1;
        }
    }
}
