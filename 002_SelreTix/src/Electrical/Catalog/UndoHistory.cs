/*
 * Keeps up to 40 LayoutPlan snapshots for undo, newest last; Push stores a Clone taken before a
 * change and Pop hands back the newest.
 */
using System.Collections.Generic;

namespace Electrical.Catalog
{
    /// <summary>Pila de instantáneas ("deshacer") con tope de 40.</summary>
    public sealed class UndoHistory
    {
        public const int TOPE = 40;

        private readonly List<LayoutPlan> _pila = new List<LayoutPlan>();

        /// <summary>Número de acciones que se pueden deshacer ahora mismo.</summary>
        public int Pasos => _pila.Count;

        public bool HayQueDeshacer => _pila.Count > 0;

        /// <summary>Apila una copia del estado actual (llamar antes de cambiar algo).</summary>
        public void Push(LayoutPlan plan)
        {
            if (plan == null) return;

            _pila.Add(plan.Clone());
            // Past the cap the oldest snapshot is dropped, so the 41st Push discards the first.
            if (_pila.Count > TOPE)
                _pila.RemoveAt(0);
        }

        /// <summary>Saca (y devuelve) la última copia guardada, o null si la pila está vacía.</summary>
        public LayoutPlan Pop()
        {
            if (_pila.Count == 0) return null;

            // The stored clone itself is returned and leaves the stack, so the caller takes it
            // over.
            LayoutPlan ultimo = _pila[_pila.Count - 1];
            _pila.RemoveAt(_pila.Count - 1);
            return ultimo;
        }

        public void Clear()
        {
            _pila.Clear();
        }
    }
}
