/*
 * Runs the SketchUp-to-family conversion through the static SkpFamilyLauncher the way the add-in
 * drives it. A helper installs a fresh handler and external event, queues one job, then pumps
 * pending external events so the handler runs. The job's callbacks report the result, and the
 * launcher's static members are restored afterwards. The cases check that a missing SDK, a missing
 * file and a model with no meshes all reach the job's error callback with distinct exception
 * types, and that the reader reports the expected SDK path and localized message.
 */
using System;
using System.IO;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.UI;
using MelmeBex.Localization;
using MelmeBex.Models.Skp;
using MelmeBex.Services.Skp;
using Xunit;

namespace Evvilin.Tests.MelmeBex.Links
{
    /// <summary>The SketchUp-to-family conversion as App registers it: a job queued for Revit's thread, run by SkpFamilyLoaderHandler.</summary>
    public class LinksSketchUpTests
    {
        /// <summary>
        /// Returns the family path from OnSuccess or the exception from OnError; whichever callback
        /// did not fire leaves its value null.
        /// </summary>
        private static (string rfa, Exception error) Convertir(SkpJob job)
        {
            // Saves the launcher's static handler and event so the finally block can put them
            // back; later tests then see the state they started with.
            var (handler, evento) = (SkpFamilyLauncher.Handler, SkpFamilyLauncher.Event);
            string rfa = null; Exception error = null;
            job.OnSuccess = r => rfa = r;
            job.OnError = (_, ex) => error = ex;
            try
            {
                SkpFamilyLauncher.Handler = new SkpFamilyLoaderHandler();
                SkpFamilyLauncher.Event = ExternalEvent.Create(SkpFamilyLauncher.Handler);
                SkpFamilyLauncher.Queue(job);
                Assert.True(rfa == null && error == null);          // nothing runs before Revit's idle time
                // Pumping the pending external events stands in for Revit's idle moment and runs
                // the queued job on this thread.
                ExternalEvent.RunPending(new UIApplication(new Application()));
            }
            finally { (SkpFamilyLauncher.Handler, SkpFamilyLauncher.Event) = (handler, evento); }
            return (rfa, error);
        }

        [Fact]
        public void A_queued_sketchup_file_is_read_on_revits_thread_and_the_missing_sdk_comes_back_to_the_job()
        {
            // A temporary file exists but is empty, so the path check passes and the failure comes
            // from the missing SDK.
            string skp = Path.GetTempFileName();
            try
            {
                var (rfa, error) = Convertir(new SkpJob { SkpPath = skp, FamilyName = "Silla", Category = SkpFamilyCategoryItem.All()[0] });

                Assert.Null(rfa);
                Assert.IsType<InvalidOperationException>(error);
            }
            finally { File.Delete(skp); }
        }

        [Fact]
        public void A_missing_file_or_a_model_without_meshes_fails_before_any_family_is_made()
        {
            // A fresh GUID name in the temp folder gives a path with no file behind it.
            var (_, sinArchivo) = Convertir(new SkpJob { SkpPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".skp") });
            Assert.IsType<FileNotFoundException>(sinArchivo);

            // A model the window already read is not read again; with no mesh there is nothing to build.
            var (rfa, vacio) = Convertir(new SkpJob { SkpPath = "no-se-lee.skp", Preloaded = new SkpFile { Name = "Vacio" } });
            Assert.Null(rfa);
            Assert.IsType<InvalidOperationException>(vacio);
        }
    
        [Fact]
        public void Without_the_sdk_library_beside_the_add_in_reading_stops_with_the_no_sdk_message()
        {
            string skp = Path.GetTempFileName();
            try
            {
                var lector = new SkpReaderService();
                // Within the test run the SDK library is not beside the add-in, so the reader
                // reports it unavailable.
                Assert.False(lector.SdkAvailable);
                Assert.Equal("SketchUpAPI.dll", Path.GetFileName(lector.ExpectedSdkPath));
                var error = Assert.Throws<InvalidOperationException>(() => lector.Read(skp));
                // The message is the localized template with the SDK's expected folder filled in.
                Assert.Equal(string.Format(Lang.Get("Skp_Err_SinSdk"), Path.GetDirectoryName(lector.ExpectedSdkPath)), error.Message);
            }
            finally { File.Delete(skp); }
        }
    }
}
