/*
 * Holds a fixed lookup from template type codes to the names to use for them, and a guard that
 * tells whether a code has an entry. The lookup ignores letter case. It is built once, the first
 * time the class is used. Callers check a code with HasMapping before reading Mapa. That way a
 * missing, blank or unknown code is turned away with false, and never reaches an indexer that
 * would throw KeyNotFoundException. Both keys and values come from StringTable, so the codes and
 * names live there and not in this file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Evvilin.Core.Services;

using App.Resources;
using RevitApp = Autodesk.Revit.UI.UIApplication;
using RevitDoc = Autodesk.Revit.DB.Document;
using SysElement = System.Windows.Window;


namespace ViewTemplateDefaults
{
    /// <summary>
    /// Static and holding no state beyond the shared map, so every part of the add-in sees the same
    /// entries. Nothing in this class adds to or removes from the map after it is built, and there
    /// is no per-document or per-session copy.
    /// </summary>
    public static class NameMap
    {
        /// <summary>
        /// Returns true only for a code that is not null, empty or whitespace and that the map
        /// holds as a key. Letter case is ignored, so "Abc" and "ABC" give the same answer whenever
        /// either form is a key. An unknown code gives false rather than an exception, which makes
        /// this the check to run before any Mapa indexer read.
        /// </summary>
        public static bool HasMapping(string type)
        {
            // The blank check runs first and short-circuits. This keeps a null code away from
            // ContainsKey, where Dictionary throws ArgumentNullException. A key made only of
            // whitespace could still sit in the map, but it can never be reported as present here.
            return !string.IsNullOrWhiteSpace(type) && Mapa.ContainsKey(type);
        }
        /// <summary>
        /// The collection initializer assigns through the indexer. So if two StringTable calls
        /// yield keys equal under OrdinalIgnoreCase, the later pair silently replaces the earlier
        /// one instead of throwing, and the map ends with fewer entries than lines. Every key and
        /// value is read once, during type initialization, and then stays fixed for the process. If
        /// any of those calls throws, the first use of NameMap fails with
        /// TypeInitializationException. Case-insensitive matching comes only from the comparer, so
        /// copying the entries into a new Dictionary without passing a comparer loses it.
        /// </summary>
        public static readonly IReadOnlyDictionary<string, string> Mapa =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                [StringTable.GetCachedString839()] = StringTable.GetCachedString3908(),
                [StringTable.GetString1484()] = StringTable.GetCachedString3915(),
                [StringTable.GetString1485()] = StringTable.GetCachedString3916(),
                [StringTable.GetCachedString4273()] = StringTable.GetCachedString3924(),
                [StringTable.GetCachedString842()] = StringTable.GetCachedString3925(),
                [StringTable.GetCachedString4274()] = StringTable.GetCachedString3926(),
                [StringTable.GetCachedString841()] = StringTable.GetCachedString3931(),
                [StringTable.GetCachedString4275()] = StringTable.GetCachedString3933(),
                [StringTable.GetCachedString4276()] = StringTable.GetCachedString3932(),
                [StringTable.GetCachedString4277()] = StringTable.GetCachedString3935(),
                [StringTable.GetCachedString4278()] = StringTable.GetCachedString3936(),
                [StringTable.GetCachedString4279()] = StringTable.GetCachedString3937(),
                [StringTable.GetCachedString4280()] = StringTable.GetCachedString3938(),
                [StringTable.GetString1492()] = StringTable.GetCachedString3945(),
                [StringTable.GetCachedString4281()] = StringTable.GetCachedString3988(),
                [StringTable.GetCachedString4282()] = StringTable.GetCachedString3909(),
                [StringTable.GetCachedString4283()] = StringTable.GetCachedString3886(),
                [StringTable.GetCachedString4284()] = StringTable.GetCachedString3911(),
                [StringTable.GetCachedString4285()] = StringTable.GetCachedString3910(),
                [StringTable.GetCachedString4286()] = StringTable.GetCachedString3912(),
                [StringTable.GetCachedString4287()] = StringTable.GetCachedString3944(),
                [StringTable.GetCachedString4288()] = StringTable.GetCachedString3939(),
                [StringTable.GetCachedString4289()] = StringTable.GetCachedString3994(),
                [StringTable.GetCachedString833()] = StringTable.GetCachedString3992(),
                [StringTable.GetCachedString4290()] = StringTable.GetCachedString3993(),
                [StringTable.GetCachedString4291()] = StringTable.GetCachedString1119(),
                [StringTable.GetCachedString4292()] = StringTable.GetCachedString4293(),
                [StringTable.GetCachedString4294()] = StringTable.GetCachedString3940(),
                [StringTable.GetCachedString4295()] = StringTable.GetCachedString3917(),
                [StringTable.GetCachedString4296()] = StringTable.GetCachedString3934(),
                [StringTable.GetCachedString4297()] = StringTable.GetCachedString1120(),
                [StringTable.GetCachedString4298()] = StringTable.GetCachedString4299(),
                [StringTable.GetCachedString4300()] = StringTable.GetCachedString3888(),
                [StringTable.GetCachedString4301()] = StringTable.GetCachedString3887(),
                [StringTable.GetCachedString4302()] = StringTable.GetCachedString3891(),
                [StringTable.GetCachedString4303()] = StringTable.GetCachedString3892(),
                [StringTable.GetCachedString4304()] = StringTable.GetCachedString3890(),
                [StringTable.GetCachedString4305()] = StringTable.GetCachedString3895(),
                [StringTable.GetCachedString4306()] = StringTable.GetCachedString3898(),
                [StringTable.GetCachedString4307()] = StringTable.GetCachedString3893(),
                [StringTable.GetCachedString4308()] = StringTable.GetCachedString3894(),
                [StringTable.GetCachedString4309()] = StringTable.GetCachedString3897(),
                [StringTable.GetCachedString4310()] = StringTable.GetCachedString3957(),
                [StringTable.GetCachedString4311()] = StringTable.GetCachedString3959(),
                [StringTable.GetCachedString4312()] = StringTable.GetCachedString3958(),
                [StringTable.GetCachedString4313()] = StringTable.GetCachedString3961(),
                [StringTable.GetString1500()] = StringTable.GetCachedString3960(),
                [StringTable.GetString1499()] = StringTable.GetCachedString3955(),
                [StringTable.GetCachedString4314()] = StringTable.GetCachedString3962(),
                [StringTable.GetCachedString4315()] = StringTable.GetCachedString3963(),
                [StringTable.GetCachedString4316()] = StringTable.GetCachedString3982(),
                [StringTable.GetCachedString4317()] = StringTable.GetCachedString4318(),
                [StringTable.GetCachedString4319()] = StringTable.GetCachedString3964(),
                [StringTable.GetCachedString4320()] = StringTable.GetCachedString3956(),
                [StringTable.GetCachedString4321()] = StringTable.GetCachedString3969(),
                [StringTable.GetCachedString4322()] = StringTable.GetCachedString3970(),
                [StringTable.GetCachedString4323()] = StringTable.GetCachedString3987(),
                [StringTable.GetCachedString4324()] = StringTable.GetCachedString3972(),
                [StringTable.GetCachedString4325()] = StringTable.GetCachedString3973(),
                [StringTable.GetCachedString4326()] = StringTable.GetCachedString3965(),
                [StringTable.GetCachedString4327()] = StringTable.GetCachedString3966(),
                [StringTable.GetString1497()] = StringTable.GetCachedString3967(),
                [StringTable.GetCachedString4328()] = StringTable.GetCachedString3968(),
                [StringTable.GetCachedString4329()] = StringTable.GetCachedString3976(),
                [StringTable.GetCachedString4330()] = StringTable.GetCachedString3975(),
                [StringTable.GetCachedString4331()] = StringTable.GetCachedString3977(),
                [StringTable.GetCachedString4332()] = StringTable.GetCachedString3980(),
                [StringTable.GetCachedString4333()] = StringTable.GetCachedString3979(),
                [StringTable.GetCachedString4334()] = StringTable.GetCachedString3981(),
                [StringTable.GetCachedString4335()] = StringTable.GetCachedString3943(),
                [StringTable.GetCachedString4336()] = StringTable.GetCachedString3978(),
                [StringTable.GetCachedString4337()] = StringTable.GetCachedString3947(),
                [StringTable.GetString4338()] = StringTable.GetCachedString3949(),
                [StringTable.GetString4339()] = StringTable.GetCachedString3948(),
                [StringTable.GetString4340()] = StringTable.GetCachedString3950(),
                [StringTable.GetString4341()] = StringTable.GetCachedString3951(),
                [StringTable.GetString4342()] = StringTable.GetCachedString3946(),
                [StringTable.GetString4343()] = StringTable.GetCachedString3953(),
                [StringTable.GetString4344()] = StringTable.GetCachedString3983(),
                [StringTable.GetString4345()] = StringTable.GetCachedString3952(),
                [StringTable.GetString4346()] = StringTable.GetCachedString3954(),
                [StringTable.GetString4347()] = StringTable.GetCachedString3986(),
                [StringTable.GetString4348()] = StringTable.GetCachedString3984(),
                [StringTable.GetString4349()] = StringTable.GetCachedString3985(),
                [StringTable.GetString4350()] = StringTable.GetCachedString3990(),
                [StringTable.GetString4351()] = StringTable.GetString4352(),
                [StringTable.GetString4353()] = StringTable.GetString4354(),
                [StringTable.GetString4355()] = StringTable.GetString4356(),
                [StringTable.GetString4357()] = StringTable.GetString4358(),
                [StringTable.GetString4359()] = StringTable.GetString4360(),
                [StringTable.GetString4361()] = StringTable.GetString4362(),
                [StringTable.GetString4363()] = StringTable.GetString4364(),
                [StringTable.GetString4365()] = StringTable.GetString4366(),
                [StringTable.GetString4367()] = StringTable.GetString4368(),
                [StringTable.GetString4369()] = StringTable.GetString4370(),
                [StringTable.GetString4371()] = StringTable.GetString4372()
            };
    }
}
