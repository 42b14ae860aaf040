/*
 * Sets up a concrete material in the analysis model through the model's material object, with each
 * property call depending on the name registered first. Only the registration's return code is
 * checked. Each property step runs only when its input is above zero. Exceptions inside the body
 * are logged and turned into false.
 */
using MelmeBex.Helpers.RevitETABS;
using System;

namespace MelmeBex.Services.RevitETABS
{

    public sealed partial class ETABSConnectionService : IETABSConnection
    {
        // ────────────────────────────────────────────────────────────────────────────
        // SEÇÃO 2 — MATERIAIS
        // Cobre todos os scripts: material de concreto e aço com propriedades completas
        // ────────────────────────────────────────────────────────────────────────────

        /// <summary>
        /// Cria material de concreto via SetMaterial + fc + modulus (kPa).
        /// </summary>
        public bool CreateConcreteMaterial(
            string  name,
            double  fcKPa,
            double  unitWeightKNm3,   // kN/m³  (ex: 24)
            double  eKPa,             // kPa
            double  poisson)          // ex: 0.2
        {
            // This runs before the try, so anything it throws reaches the caller instead of the
            // log below.
            EnsureConnected();
            try
            {
                // 2.1 Registrar material no objeto oMaterials
                // 2 = Concrete (eMatType_Concrete)
                var ret = _sapModel.PropMaterial.SetMaterial(name, 2);
                // A nonzero code ends here, before any property setter runs and without a log
                // entry.
                if (ret != 0) return false;

                // 2.2 Peso e massa — SetWeightAndMass
                // myOption: 1 = Weight per unit volume (kN/m³)
                if (unitWeightKNm3 > 0)
                    _sapModel.PropMaterial.SetWeightAndMass(name, 1, unitWeightKNm3);

                // 2.3 Módulo de Young e Poisson — SetMPIsotropic [kPa]
                if (eKPa > 0)
                    _sapModel.PropMaterial.SetMPIsotropic(
                        name, eKPa, poisson > 0 ? poisson : 0.20, 0.0000099);

                // 2.4 Propriedades de concreto EEUU — SetOConcrete_1
                if (fcKPa > 0)
                    _sapModel.PropMaterial.SetOConcrete_1(
                        name,
                        fcKPa,
                        false, 0.0,
                        1, 2,
                        0.0022, 0.0052,
                        -0.10, 0.0, 0.0);
                // Reached whenever registration returned 0. With eKPa = 0, modulus and Poisson
                // stay unset. With eKPa > 0 and poisson = -1, 0.20 is used.
                return true;
            }
            catch (Exception ex)
            {
                // Only the exception message and the material name are logged.
                RevitETABSLogger.Error($"CreateConcreteMaterial '{name}' error: {ex.Message}");
                return false;
            }
        }
    }
}
