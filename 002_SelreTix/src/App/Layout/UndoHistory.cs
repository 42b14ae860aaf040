/*
 * Keeps at most TOPE (40) layout snapshots in a list used as a stack. Push stores a clone and
 * ignores null. Adding a 41st snapshot drops the oldest one, at index 0.
 */
using System.Collections.Generic;
namespace App.Layout
{
    public sealed class UndoHistory
    {
        private readonly List<Layout2> _pila = new List<Layout2>();

        public const int TOPE = 40;

        public int Pasos
        {
            get
            {
                return _pila.Count;
            }
        }

        public bool HayQueDeshacer
        {
            get
            {
                return _pila.Count > 0;
            }
        }

        public void Push(Layout2 a)
        {
            if (a == null) return;
            _pila.Add(a.Clone());
            if (_pila.Count > TOPE) _pila.RemoveAt(0);
        }

        /// <summary>
        /// Returns null when the stack is empty. Otherwise it removes and returns the stored
        /// snapshot itself, not a further copy.
        /// </summary>
        public Layout2 Pop()
        {
            if (_pila.Count == 0) return null;
            Layout2 ultimo = _pila[_pila.Count - 1];
            _pila.RemoveAt(_pila.Count - 1);
            return ultimo;
        }

        public UndoHistory()
        {
        }
    }
}
