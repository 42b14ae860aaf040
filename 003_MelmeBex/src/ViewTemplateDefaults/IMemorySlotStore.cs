/*
 * Where the memory slots (named snapshots of element keys) are kept: one text per slot name.
 * DocumentFileStore keeps them as files beside each document.
 */
using System.Collections.Generic;

namespace ViewTemplateDefaults
{
    public interface IMemorySlotStore
    {
        IEnumerable<string> ListKeys();
        string? Load(string nombre);
        void Save(string nombre, string contenido);
        void DeleteFile(string nombre);
    }
}
