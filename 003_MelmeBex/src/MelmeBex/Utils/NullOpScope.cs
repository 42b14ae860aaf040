using System;

namespace MelmeBex.Utils
{
    /// <summary>A scope that does nothing when disposed, used where no diagnostics scope is opened.</summary>
    public sealed class NullOpScope : IDisposable
    {
        public void Dispose() { }
    }
}
