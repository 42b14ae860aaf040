/*
 * Records differences between two versions of a cost budget as audit entries and stores them as
 * one JSON object per line in a per-budget file under the user's application data folder.
 * DiffBudgets builds the list of entries without touching disk. LogChanges runs it and passes each
 * entry to AppendEntry. ReadEntries reads that file back sorted by timestamp. A private
 * ComparisonState object holds the current budget, the entry list and the line-item lookups while
 * a comparison is in progress.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using MelmeBex.Models.Costos;

namespace Budgeting{
    public class BudgetAuditLog{

        /// <summary>
        /// Directory that holds every audit file, built in the constructor and used only through
        /// GetAuditFilePath.
        /// </summary>
        private readonly string _dirAuditoria;
        public BudgetAuditLog(){
            // The path is ApplicationData joined with three string-table segments; CreateDirectory
            // does nothing if the folder already exists.
            _dirAuditoria = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),App.Resources.StringTable.DecodedString164(),App.Resources.StringTable.DecodedString267(),App.Resources.StringTable.GetString2530());
            Directory.CreateDirectory(_dirAuditoria);
        }

        /// <summary>
        /// A null entry is skipped. Any write or serialization exception is logged and swallowed,
        /// so auditing never interrupts the caller.
        /// </summary>
        public void AppendEntry(string presupuestoId, MelmeBex.Models.Costos.EntradaAuditoriaCostos entrada){
            // Default JsonConvert output has no line breaks, so each appended entry stays on
            // exactly one line, which ReadEntries depends on.
            try{if(entrada==null) return;File.AppendAllText(this.GetAuditFilePath(presupuestoId),JsonConvert.SerializeObject(entrada)+Environment.NewLine);}catch(Exception ex){Diagnostics2.ErrorLogger.LogException(App.Resources.StringTable.DecodedString267(),App.Resources.StringTable.GetString2531(),ex);}
        }

        /// <summary>
        /// Entries are filed under the current version's Id, and each one is appended separately,
        /// so a failure on one entry does not stop the rest.
        /// </summary>
        public void LogChanges(MelmeBex.Models.Costos.Presupuesto anterior, MelmeBex.Models.Costos.Presupuesto actual){foreach(var entrada in DiffBudgets(anterior,actual)) this.AppendEntry(actual.Id,entrada);}
        /// <summary>
        /// With no earlier version the result is a single Otro entry naming the current budget.
        /// Otherwise entries come in a fixed order: the four header amounts, then added items, then
        /// removed items, then per-item field changes.
        /// </summary>
        public static List<MelmeBex.Models.Costos.EntradaAuditoriaCostos> DiffBudgets(MelmeBex.Models.Costos.Presupuesto anterior, MelmeBex.Models.Costos.Presupuesto actual){
            var estado=new ComparisonState();estado.actual=actual;estado.cambios=new List<MelmeBex.Models.Costos.EntradaAuditoriaCostos>();
            if(anterior==null){
                estado.cambios.Add(CreateEntry(MelmeBex.Models.Costos.TipoAuditoriaCostos.Otro,estado.actual.Codigo,App.Resources.StringTable.GetString2532(),App.Resources.StringTable.DecodedString195(),estado.actual.Nombre)); return estado.cambios;
            }
            estado.AddAmountChange(App.Resources.StringTable.GetString2533(),anterior.GastosGenerales,estado.actual.GastosGenerales);estado.AddAmountChange(App.Resources.StringTable.GetString2534(),anterior.Utilidad,estado.actual.Utilidad);estado.AddAmountChange(App.Resources.StringTable.GetString2535(),anterior.IGV,estado.actual.IGV);estado.AddAmountChange(App.Resources.StringTable.GetString2536(),anterior.Jornada,estado.actual.Jornada);
            // Items are matched by Id. If an Id repeats, only its first occurrence in enumeration
            // order is compared.
            estado.antes=ContractDocuments.BudgetBuilder.EnumeratePartidas(anterior.Titulos).GroupBy(p=>p.Id).ToDictionary(g=>g.Key,g=>g.First());
            estado.ahora=ContractDocuments.BudgetBuilder.EnumeratePartidas(estado.actual.Titulos).GroupBy(p=>p.Id).ToDictionary(g=>g.Key,g=>g.First());

            // An added item records a placeholder as its old value and its total as its new value;
            // a removed item records the reverse.
            foreach(var nueva in estado.ahora.Values.Where(p=> !estado.antes.ContainsKey(p.Id))) estado.cambios.Add(CreateEntry(MelmeBex.Models.Costos.TipoAuditoriaCostos.CrearPartida,DescribePartida(nueva),App.Resources.StringTable.DecodedString39(),App.Resources.StringTable.DecodedString195(),FormatAmount(nueva.Total)));
            foreach(var eliminada in estado.antes.Values.Where(p=> !estado.ahora.ContainsKey(p.Id))) estado.cambios.Add(CreateEntry(MelmeBex.Models.Costos.TipoAuditoriaCostos.EliminarPartida,DescribePartida(eliminada),App.Resources.StringTable.DecodedString39(),FormatAmount(eliminada.Total),App.Resources.StringTable.DecodedString195()));

            foreach(var partida in estado.ahora.Values){
                // Items missing from the earlier version were already reported as added, so they
                // are skipped here.
                MelmeBex.Models.Costos.Partida previa; if(!estado.antes.TryGetValue(partida.Id,out previa)) continue;
                if(previa.Metrado!=partida.Metrado) estado.cambios.Add(CreateEntry(MelmeBex.Models.Costos.TipoAuditoriaCostos.ModificarPartida,DescribePartida(partida),App.Resources.StringTable.GetString2537(),FormatAmount(previa.Metrado),FormatAmount(partida.Metrado)));
                if(previa.PrecioUnitario!=partida.PrecioUnitario) estado.cambios.Add(CreateEntry(MelmeBex.Models.Costos.TipoAuditoriaCostos.ModificarPartida,DescribePartida(partida),App.Resources.StringTable.GetString2538(),FormatAmount(previa.PrecioUnitario),FormatAmount(partida.PrecioUnitario)));
                if(previa.Descripcion!=partida.Descripcion) estado.cambios.Add(CreateEntry(MelmeBex.Models.Costos.TipoAuditoriaCostos.ModificarPartida,DescribePartida(partida),App.Resources.StringTable.GetString1584(),previa.Descripcion,partida.Descripcion));
                if(previa.Unidad!=partida.Unidad) estado.cambios.Add(CreateEntry(MelmeBex.Models.Costos.TipoAuditoriaCostos.ModificarPartida,DescribePartida(partida),App.Resources.StringTable.LookupString1792(),previa.Unidad,partida.Unidad));
                // A missing APU counts as 0. For example, if the earlier APU was null and the new
                // total is 12.50, a CrearAPU entry runs from 0 to 12.50. If an APU is removed,
                // ModificarAPU records a new value of 0. A newly created APU with a total of 0
                // produces no entry.
                decimal apuAntes=previa.APU?.PrecioUnitarioTotal??0m,apuAhora=partida.APU?.PrecioUnitarioTotal??0m;
                if(apuAntes!=apuAhora) estado.cambios.Add(CreateEntry(previa.APU==null?MelmeBex.Models.Costos.TipoAuditoriaCostos.CrearAPU:MelmeBex.Models.Costos.TipoAuditoriaCostos.ModificarAPU,DescribePartida(partida),App.Resources.StringTable.GetString2539(),FormatAmount(apuAntes),FormatAmount(apuAhora)));
            }
            return estado.cambios;
        }
        private static MelmeBex.Models.Costos.EntradaAuditoriaCostos CreateEntry(MelmeBex.Models.Costos.TipoAuditoriaCostos tipo,string entidad,string campo,string valorAnterior,string valorNuevo)=>new MelmeBex.Models.Costos.EntradaAuditoriaCostos{Tipo=tipo,EntidadDescripcion=entidad,Campo=campo,ValorAnterior=valorAnterior,ValorNuevo=valorNuevo};
        /// <summary>
        /// Code and description are joined by a string-table separator and trimmed, so a blank code
        /// or description leaves no stray spaces at the ends.
        /// </summary>
        private static string DescribePartida(MelmeBex.Models.Costos.Partida partida)=>(partida.Codigo+App.Resources.StringTable.DecodedString199()+partida.Descripcion).Trim();
        private static string FormatAmount(decimal valor)=>valor.ToString(App.Resources.StringTable.GetString430(),System.Globalization.CultureInfo.CurrentCulture);

        /// <summary>
        /// A missing file gives an empty list. Blank lines are skipped, and lines that fail to
        /// parse are logged and dropped. OrderBy is stable, so entries with equal timestamps keep
        /// their file order.
        /// </summary>
        public List<MelmeBex.Models.Costos.EntradaAuditoriaCostos> ReadEntries(string presupuestoId){
            var entradas=new List<MelmeBex.Models.Costos.EntradaAuditoriaCostos>();var ruta=this.GetAuditFilePath(presupuestoId);if(!File.Exists(ruta))return entradas;
            foreach(var linea in File.ReadAllLines(ruta)){if(string.IsNullOrWhiteSpace(linea))continue;try{var entrada=JsonConvert.DeserializeObject<MelmeBex.Models.Costos.EntradaAuditoriaCostos>(linea);if(entrada!=null)entradas.Add(entrada);}catch(Exception ex){Diagnostics2.ErrorLogger.LogException(App.Resources.StringTable.DecodedString267(),App.Resources.StringTable.GetString2540(),ex);}}
            return entradas.OrderBy(e=>e.Timestamp).ToList();
        }
        /// <summary>
        /// A blank Id falls back to a fixed string-table name. Invalid file-name characters become
        /// '_', so "A/B" and "A_B" share the same file.
        /// </summary>
        private string GetAuditFilePath(string presupuestoId){var nombre=string.IsNullOrWhiteSpace(presupuestoId)?App.Resources.StringTable.GetString2541():presupuestoId;foreach(var invalido in Path.GetInvalidFileNameChars())nombre=nombre.Replace(invalido,'_');return Path.Combine(_dirAuditoria,nombre+App.Resources.StringTable.GetString2542());}

        /// <summary>
        /// AddAmountChange reads actual and cambios, so DiffBudgets must set both before it calls
        /// that method.
        /// </summary>
        private sealed class ComparisonState{
            public List<MelmeBex.Models.Costos.EntradaAuditoriaCostos> cambios;
            public MelmeBex.Models.Costos.Presupuesto actual;
            public Dictionary<string, MelmeBex.Models.Costos.Partida> antes;
            public Dictionary<string, MelmeBex.Models.Costos.Partida> ahora;

            /// <summary>
            /// Adds an Otro entry against the budget's code only when the two amounts differ, with
            /// both values formatted by FormatAmount.
            /// </summary>
            internal void AddAmountChange(string campo, decimal valorAnterior, decimal valorNuevo){
                if(valorAnterior!=valorNuevo) cambios.Add(BudgetAuditLog.CreateEntry(MelmeBex.Models.Costos.TipoAuditoriaCostos.Otro,actual.Codigo,campo,BudgetAuditLog.FormatAmount(valorAnterior),BudgetAuditLog.FormatAmount(valorNuevo)));
            }
        }
    }
}
