/*
 * Labels each selected element with its position against the project's grids, on two axes.
 * Category names come from a JSON settings file. The element list comes from a static field on
 * PushButton, and is then narrowed to those categories. ElementExtractor turns the elements into
 * locations, splits the project's Grid elements into two sorted groups (V and H), and builds one
 * pair of labels per location. Those labels go into either one combined parameter or two separate
 * parameters, which are bound first when missing. All writes happen in one transaction, and the
 * counts collected along the way feed a summary dialog, while any escaping exception goes to an
 * error dialog.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using App.Resources;
using Diagnostics2;

namespace Addin.BrickPlacement
{
    /// <summary>
    /// Grava nos elementos selecionados a sua posição em relação aos eixos do projeto.
    /// Suporta:
    /// - Categorias definidas em CategoriesName no arquivo de configuração JSON
    /// - Parâmetro único (composto) ou parâmetros separados por direção
    /// </summary>
    internal class GridParameterWriter
    {
        /// <summary>
        /// Runs the whole pipeline top to bottom, and each early check returns after showing a
        /// dialog. Exceptions are never left to escape: the outer catches turn them into ShowErro
        /// dialogs, and the finally block closes the transaction whatever the path.
        /// </summary>
        public void ApplyGridParameters(Document doc)
        {
            // Declared outside the try so the finally block can still see it. It stays null on
            // every early return, so finally only acts once the write step has begun.
            Transaction transaction = null;

            try
            {
                // A null document throws instead of returning, so this case reaches the
                // ArgumentNullException catch and its dedicated error dialog.
                if (doc == null)
                    throw new ArgumentNullException(StringTable.GetString454(), StringTable.PooledString5760());

                // 1. LER ARQUIVO DE CONFIGURAÇÃO COM CategoriesName OBRIGATÓRIO
                string jsonPath = MelmeBex.Commands.GridN8.PushButton.jsonPath;

                // A missing settings file is thrown as InvalidOperationException, so it is
                // reported through ShowErro with the invalid-operation title, not through a plain
                // dialog.
                if (JsonFileHelper.FileExists(jsonPath) == false)
                {
                    throw new InvalidOperationException($"O arquivo de configuração não foi encontrado:\n{jsonPath}");
                }
                else
                    ErrorLogger.LogException(StringTable.DecodedString268(), "Arquivo JSON encontrado:");

                // The value read under "CategoriesName" is treated as a JSON array just below. Any
                // other JSON shape makes the "as JArray" cast yield null, which lands in the
                // empty-list check.
                dynamic config = JsonFileHelper.ReadJson(jsonPath, "CategoriesName");
                if (config == null)
                {
                    TaskDialog.Show("Erro", StringTable.PooledString5765(), TaskDialogCommonButtons.Ok);
                    return;
                }

                // ========================================================================
                // CATEGORIESNAME – ÚNICA FORMA DE SELEÇÃO (OBRIGATÓRIO)
                // ========================================================================
                var categoriesName = (config as Newtonsoft.Json.Linq.JArray)?.ToObject<List<string>>();

                // Both a missing key and an empty array end the command here, so at least one
                // category name is needed for anything to happen.
                if (categoriesName == null || !categoriesName.Any())
                {
                    TaskDialog.Show("Erro", "CategoriesName está vazio ou ausente.\nInforme QUAIS categorias usar (ex: ['Estruturas', 'Paredes']).", TaskDialogCommonButtons.Ok);
                    return;
                }

                ErrorLogger.LogException(StringTable.DecodedString268(), "CategoriesName obrigatório: " + string.Join(", ", categoriesName));

                // ========================================================================
                // 2. BUSCAR ELEMENTOS SELECIONADOS
                // ========================================================================

                var selectedElements = categoriesName != null
                    ? MelmeBex.Commands.GridN8.PushButton.elementos.Where(e => e?.Category != null && categoriesName.Contains(e.Category.Name)).ToList()
                    : new List<Element>();

                // Only elements whose Category.Name exactly matches a configured name, with case
                // counted, survive the filter above. Elements that are null or have no category
                // are dropped silently. With nothing left, the command stops before any grid work.
                if (!selectedElements.Any())
                {
                    TaskDialog.Show("Seleção Vazia", "Selecione os elementos ANTES de executar o comando!", TaskDialogCommonButtons.Ok);
                    return;
                }

                ErrorLogger.LogException(StringTable.DecodedString268(), $"{selectedElements.Count} elementos selecionados");

                // ========================================================================
                // 3. EXTRAIR A LOCALIZAÇÃO DOS ELEMENTOS
                // ========================================================================
                var listaIgnorados = new List<string>();
                // listaIgnorados is handed to the extractor, and whatever entries it holds
                // afterwards are listed under the report's expanded details.
                var parsedElements = ElementExtractor.GetElementOutlines(selectedElements, listaIgnorados);

                if (parsedElements == null || !parsedElements.Any())
                {
                    TaskDialog.Show("Erro", StringTable.PooledString5771(), TaskDialogCommonButtons.Ok);
                    return;
                }

                // Derived as a difference, not taken from listaIgnorados. For example, 12 selected
                // and 9 parsed gives 3 ignored, whatever the list holds.
                int ignorados = selectedElements.Count - parsedElements.Count;
                ErrorLogger.LogException(StringTable.DecodedString268(), string.Format(StringTable.PooledString5772(), parsedElements.Count, ignorados));

                // ========================================================================
                // 4. BUSCAR E CLASSIFICAR EIXOS DO PROJETO
                // ========================================================================
                var beams = new FilteredElementCollector(doc)
                    .OfClass(typeof(Grid))
                    .WhereElementIsNotElementType()
                    .Cast<Grid>()
                    .ToList();

                // The collector gathers Grid instances, not element types, so this check fails
                // only when the project has no grids at all.
                if (!beams.Any())
                {
                    TaskDialog.Show("Erro", "Nenhum elemento da categoria 'Estruturas' foi encontrado no projeto.", TaskDialogCommonButtons.Ok);
                    return;
                }

                // Both groups must be non-empty, because every label pairs one name from each. A
                // project with grids running in only one direction stops at the next check.
                var (classificadasH, classificadasV) = ElementExtractor.SplitGridsByDirection(beams);

                if (!classificadasH.Any() || !classificadasV.Any())
                {
                    TaskDialog.Show("Erro", StringTable.PooledString5774() + string.Format(StringTable.PooledString5775(), classificadasH.Count) + string.Format(StringTable.PooledString5776(), classificadasV.Count), TaskDialogCommonButtons.Ok);
                    return;
                }

                // ========================================================================
                // 5. CALCULAR NOMES PELOS EIXOS
                // ========================================================================
                ErrorLogger.LogException(StringTable.DecodedString268(), string.Format(StringTable.PooledString5777(), classificadasH.Count, classificadasV.Count));

                // Only the location of each parsed element is passed on, boxed as object. Row i of
                // the result therefore matches parsedElements[i], and the write loop depends on
                // this order.
                var virtualInputs = parsedElements.Select(p => (object)p.Location).ToList();

                string namingMode = JsonFileHelper.ReadJson(jsonPath, StringTable.PooledString5778())?.ToString();
                // Composite naming is off when the setting is blank or missing, or when it equals
                // one string-table entry. BuildGridDimensionRows receives the negation of this
                // flag.
                bool skipComposite = string.IsNullOrWhiteSpace(namingMode) || namingMode == StringTable.PooledString5780();

                var novosNomes = ElementExtractor.BuildGridDimensionRows(
                    virtualInputs,
                    classificadasH,
                    classificadasV,
                    !skipComposite
                );

                // A row count that differs from the element count would pair labels with the wrong
                // elements, so the command stops instead of writing partial results.
                if (novosNomes == null || novosNomes.Count != parsedElements.Count)
                {
                    TaskDialog.Show("Erro", StringTable.PooledString5781() + string.Format(StringTable.PooledString5782(), parsedElements.Count, novosNomes?.Count ?? 0), TaskDialogCommonButtons.Ok);
                    return;
                }

                ErrorLogger.LogException(StringTable.DecodedString268(), $"{novosNomes.Count} nomes calculados com sucesso");

                // ========================================================================
                // 6. PREPARAR PARÂMETROS DE DESTINO
                // ========================================================================
                string parameterMode = JsonFileHelper.ReadJson(jsonPath, StringTable.PooledString5784())?.ToString();
                // Compared against the same string-table entry as skipComposite above. Any other
                // value, including a missing setting, selects the two-parameter mode.
                bool useCombinedParameter = parameterMode == StringTable.PooledString5780();
                string parameterNameTotal = null;
                string parameterNameVertical = null;
                string parameterNameHorizontal = null;

                // When a configured name is empty, a string-table default is used. A parameter is
                // bound only if ContainsParameter reports it missing on the selection, so running
                // the command again does not rebind it.
                if (useCombinedParameter)
                {
                    parameterNameTotal = JsonFileHelper.ReadJson(jsonPath, StringTable.PooledString5785())?.ToString();
                    if (string.IsNullOrEmpty(parameterNameTotal))
                        parameterNameTotal = StringTable.PooledString5786();

                    // Only the combined mode logs whether binding succeeded. In both modes, an
                    // element still lacking the parameter after this step is caught by the
                    // LookupParameter null check and counted as semParametro.
                    if (!SharedParameterTools.ContainsParameter(selectedElements, parameterNameTotal))
                    {
                        bool criado = SharedParameterTools.BindSharedParameter(doc, parameterNameTotal, selectedElements);
                        ErrorLogger.LogException(StringTable.DecodedString268(), StringTable.PooledString5787() + parameterNameTotal + StringTable.DecodedString368() + (criado ? StringTable.PooledString5789() : StringTable.PooledString5788()));
                    }
                }
                else
                {
                    parameterNameVertical = JsonFileHelper.ReadJson(jsonPath, StringTable.PooledString5790())?.ToString();
                    parameterNameHorizontal = JsonFileHelper.ReadJson(jsonPath, StringTable.PooledString5791())?.ToString();

                    if (string.IsNullOrEmpty(parameterNameVertical))
                        parameterNameVertical = StringTable.PooledString5792();
                    if (string.IsNullOrEmpty(parameterNameHorizontal))
                        parameterNameHorizontal = StringTable.PooledString5793();

                    // The bind results are not checked here. Elements left without either
                    // parameter are skipped during writing, not treated as errors.
                    if (!SharedParameterTools.ContainsParameter(selectedElements, parameterNameVertical))
                        SharedParameterTools.BindSharedParameter(doc, parameterNameVertical, selectedElements);
                    if (!SharedParameterTools.ContainsParameter(selectedElements, parameterNameHorizontal))
                        SharedParameterTools.BindSharedParameter(doc, parameterNameHorizontal, selectedElements);
                }

                ErrorLogger.LogException(StringTable.DecodedString268(), StringTable.PooledString5794() + (useCombinedParameter ? StringTable.PooledString5796() : StringTable.PooledString5795()));

                // ========================================================================
                // 7. APLICAR NOVOS NOMES
                // ========================================================================
                transaction = new Transaction(doc, "Renomear Eixos por Interseção");
                // The transaction starts only after all reading, validation and parameter binding
                // are done. This keeps the write phase limited to Set calls inside the loop.
                transaction.Start();

                int sucessos = 0;
                int erros = 0;
                int semParametro = 0;
                int somenteLeitura = 0;
                int camposVazios = 0;
                var errosList = new List<string>();

                // This inner try covers the whole loop and the commit. Per-element failures are
                // handled inside the loop, so only a failure outside that, such as in Commit,
                // reaches the rollback below.
                try
                {
                    // Every element ends in exactly one bucket: success, missing parameter,
                    // read-only, empty label or error. So the counters add up to
                    // parsedElements.Count.
                    for (int i = 0; i < parsedElements.Count; i++)
                    {
                        try
                        {
                            var element = parsedElements[i].Element;

                            if (useCombinedParameter)
                            {
                                // LookupParameter searches by display name. An element that lacks
                                // the parameter, for example because binding did not reach its
                                // category, is counted and skipped without throwing.
                                var targetParam = element.LookupParameter(parameterNameTotal);

                                if (targetParam == null)
                                {
                                    semParametro++;
                                    continue;
                                }

                                if (targetParam.IsReadOnly)
                                {
                                    somenteLeitura++;
                                    continue;
                                }

                                // Index 0 holds the vertical label and index 1 the horizontal one.
                                // A row with fewer entries throws here, and the exception is
                                // counted in the catch below as an error for this element only.
                                var nomeVertical = novosNomes[i][0];
                                var nomeHorizontal = novosNomes[i][1];

                                // Valida os nomes antes de aplicar
                                if (string.IsNullOrEmpty(nomeVertical) || string.IsNullOrEmpty(nomeHorizontal))
                                {
                                    camposVazios++;
                                    continue;
                                }

                                // The stored text is a string-table prefix, then the vertical
                                // label, then a string-table separator, then the horizontal label.
                                // Both labels were checked non-empty above.
                                if (!targetParam.Set(StringTable.PooledString5798() + nomeVertical + StringTable.PooledString5799() + nomeHorizontal))
                                {
                                    erros++;
                                    continue;
                                }
                                sucessos++;
                            }
                            else
                            {
                                // Both parameters must be present and writable before either is
                                // set. An element is therefore never left with only one of the two
                                // values written in this run.
                                var verticalParam = element.LookupParameter(parameterNameVertical);
                                var horizontalParam = element.LookupParameter(parameterNameHorizontal);

                                if (verticalParam == null || horizontalParam == null)
                                {
                                    semParametro++;
                                    continue;
                                }

                                if (verticalParam.IsReadOnly || horizontalParam.IsReadOnly)
                                {
                                    somenteLeitura++;
                                    continue;
                                }

                                if (string.IsNullOrEmpty(novosNomes[i][0]) || string.IsNullOrEmpty(novosNomes[i][1]))
                                {
                                    camposVazios++;
                                    continue;
                                }

                                // If the vertical Set succeeds and the horizontal Set throws, the
                                // vertical value stays in the transaction. The element is then
                                // counted as an error, not a success.
                                bool okVertical = verticalParam.Set(novosNomes[i][0]);
                                bool okHorizontal = horizontalParam.Set(novosNomes[i][1]);
                                if (!okVertical || !okHorizontal)
                                {
                                    erros++;
                                    continue;
                                }
                                sucessos++;
                            }
                        }
                        catch (Exception ex)
                        {
                            erros++;
                            // Only the first 10 failures keep their messages for the report, while
                            // erros goes on counting all of them and every failure is still logged
                            // below.
                            if (errosList.Count < 10)
                            {
                                errosList.Add($"ID {parsedElements[i].Element.Id}: {ex.Message}");
                            }
                            ErrorLogger.LogException(StringTable.DecodedString210(), "RENOMEAÇÃO", string.Format(StringTable.PooledString5802(), parsedElements[i].Element.Id, ex.Message), ex);
                        }
                    }

                    // Commit da transação
                    transaction.Commit();
                    ErrorLogger.LogException(StringTable.DecodedString268(), $"Renomeação concluída com sucesso: {sucessos} eixos renomeados, {erros} erros");
                }
                catch (Exception exTransaction)
                {
                    // Rollback explícito em caso de erro não tratado
                    if (transaction != null && transaction.HasStarted() && !transaction.HasEnded())
                    {
                        // The state is checked before rolling back because a failed Commit may
                        // already have ended the transaction. The exception is then rethrown
                        // wrapped as InvalidOperationException, so the outer handler shows it with
                        // the original as InnerException.
                        transaction.RollBack();
                        ErrorLogger.LogException(StringTable.DecodedString210(), "RENOMEAÇÃO", "Transação foi revertida (RollBack)", exTransaction);
                    }
                    throw new InvalidOperationException(StringTable.PooledString5805(), exTransaction);
                }

                // ========================================================================
                // 8. MOSTRAR RESULTADO
                // ========================================================================
                ShowResult(
                    original: selectedElements.Count,
                    planejados: parsedElements.Count,
                    sucessos: sucessos,
                    semParam: semParametro,
                    somenteLeitura: somenteLeitura,
                    erros: erros,
                    camposVazios: camposVazios,
                    ignorados: ignorados,
                    listaIgnorados: listaIgnorados,
                    listaErros: errosList,
                    parameterName: useCombinedParameter ? parameterNameTotal : parameterNameVertical + StringTable.PooledString5806() + parameterNameHorizontal
                );
            }
            catch (ArgumentNullException ex)
            {
                // The order of these catches matters: the two specific types get their own titles,
                // and anything else falls to the general message. All three use ShowErro, so the
                // command itself never throws to its caller.
                ShowErro("Erro de Parâmetro Nulo", "Um parâmetro obrigatório não foi fornecido.", ex);
            }
            catch (InvalidOperationException ex)
            {
                ShowErro("Erro de Operação Inválida", "Operação não pôde ser completada.", ex);
            }
            catch (Exception ex)
            {
                ShowErro("Erro Inesperado", "Ocorreu um erro não esperado durante a renomeação.", ex);
            }
            finally
            {
                // Garante sempre que a transação é liberada
                if (transaction != null)
                {
                    // This runs on every path. After a commit or the explicit rollback above,
                    // HasEnded is true, so only a transaction left open is rolled back here.
                    if (transaction.HasStarted() && !transaction.HasEnded())
                    {
                        try
                        {
                            // The rollback is wrapped so that a failure here is logged and does
                            // not stop Dispose or the final log line from running.
                            transaction.RollBack();
                            ErrorLogger.LogException(StringTable.DecodedString268(), "Transação finalizada com RollBack");
                        }
                        catch (Exception ex)
                        {
                            ErrorLogger.LogException(StringTable.DecodedString210(), "RENOMEAÇÃO", StringTable.PooledString5814() + ex.Message, ex);
                        }
                    }
                    transaction?.Dispose();
                }
                ErrorLogger.LogException(StringTable.DecodedString268(), "Comando finalizado");
            }
        }

        /// <summary>
        /// Mostra o resultado da operação de renomeação com informações detalhadas
        /// </summary>
        private void ShowResult(
            int original,
            int planejados,
            int sucessos,
            int semParam,
            int somenteLeitura,
            int erros,
            int camposVazios,
            int ignorados,
            List<string> listaIgnorados,
            List<string> listaErros,
            string parameterName)
        {
            // Any failure while building or showing the dialog falls back to a short message that
            // gives only the success and error counts.
            try
            {
                // The icon and heading depend on the counts. Full success means sucessos is above
                // zero and every problem counter is zero. Partial success means at least one
                // success alongside problems. For example, 5 successes and 1 read-only gives a
                // warning, while 0 successes gives the error heading even when nothing else went
                // wrong.
                var result = new TaskDialog("Renomeação de Eixos - Resultado");

                // Determina o tipo de mensagem
                if (sucessos > 0 && erros == 0 && semParam == 0 && somenteLeitura == 0 && camposVazios == 0)
                {
                    result.MainIcon = TaskDialogIcon.TaskDialogIconInformation;
                    result.MainInstruction = "✅ Renomeação Concluída com Sucesso!";
                }
                else if (sucessos > 0)
                {
                    result.MainIcon = TaskDialogIcon.TaskDialogIconWarning;
                    result.MainInstruction = "⚠️ Renomeação Concluída com Avisos";
                }
                else
                {
                    result.MainIcon = TaskDialogIcon.TaskDialogIconError;
                    result.MainInstruction = "❌ Renomeação Falhou";
                }

                // Conteúdo principal
                var mensagem = new System.Text.StringBuilder();
                mensagem.AppendLine($"Parâmetro: {parameterName}");
                mensagem.AppendLine();
                mensagem.AppendLine("📊 RESUMO DA OPERAÇÃO:");
                mensagem.AppendLine($"  • Eixos selecionados: {original}");
                mensagem.AppendLine($"  • Eixos planejados: {planejados}");
                mensagem.AppendLine($"  • ✅ Renomeados com sucesso: {sucessos}");

                // Problem lines are added only when their count is non-zero, so a clean run shows
                // just the totals and the success count.
                if (semParam > 0)
                    mensagem.AppendLine($"  • ⚠️ Sem parâmetro: {semParam}");
                if (somenteLeitura > 0)
                    mensagem.AppendLine($"  • 🔒 Somente leitura: {somenteLeitura}");
                if (erros > 0)
                    mensagem.AppendLine($"  • ❌ Erros: {erros}");
                if (camposVazios > 0)
                    mensagem.AppendLine($"  • ⛔ Campos vazios: {camposVazios}");
                if (ignorados > 0)
                    mensagem.AppendLine(string.Format(StringTable.PooledString5829(), ignorados));

                result.MainContent = mensagem.ToString();

                // Conteúdo expandido com detalhes
                if (listaIgnorados.Any() || listaErros.Any())
                {
                    // Expanded details appear only when at least one list has entries. Each list
                    // shows up to 10 items and then a line with the remaining count, so 13 ignored
                    // entries show 10 plus a line for 3 more.
                    var detalhes = new System.Text.StringBuilder();

                    if (listaIgnorados.Any())
                    {
                        detalhes.AppendLine(StringTable.PooledString5830());
                        // A null entry is replaced with a string-table placeholder instead of
                        // being written as an empty line.
                        foreach (var ignorado in listaIgnorados.Take(10))
                        {
                            detalhes.AppendLine(ignorado ?? StringTable.DecodedString195());
                        }
                        if (listaIgnorados.Count > 10)
                            detalhes.AppendLine(string.Format(StringTable.PooledString5831(), listaIgnorados.Count - 10));
                        detalhes.AppendLine();
                    }

                    if (listaErros.Any())
                    {
                        detalhes.AppendLine("⚠️ ERROS:");
                        foreach (var erro in listaErros.Take(10))
                        {
                            detalhes.AppendLine(erro ?? StringTable.DecodedString195());
                        }
                        if (listaErros.Count > 10)
                            detalhes.AppendLine(string.Format(StringTable.PooledString5831(), listaErros.Count - 10));
                    }

                    result.ExpandedContent = detalhes.ToString();
                }

                result.CommonButtons = TaskDialogCommonButtons.Ok;
                result.Show();
            }
            catch (Exception ex)
            {
                // The fallback logs why the dialog failed and then reports at least the success
                // and error totals through a simpler message box.
                ErrorLogger.LogException(StringTable.DecodedString210(), StringTable.PooledString5833(), StringTable.PooledString5834() + ex.Message, ex);
                Dialogs.ShowInfo(StringTable.DecodedString268(), string.Format(StringTable.PooledString5835(), sucessos, erros), null);
            }
        }

        /// <summary>
        /// Exibe um TaskDialog formatado profissionalmente com detalhes de erro.
        /// </summary>
        private void ShowErro(string titulo, string mensagem, Exception exception)
        {
            // When the dialog itself fails, the catch shows a plain message box built from the
            // title, the message and the exception text, so the user is always told about the
            // error.
            try
            {
                var erro = new TaskDialog($"❌ {titulo}");
                erro.MainIcon = TaskDialogIcon.TaskDialogIconError;
                erro.MainInstruction = titulo;
                // The main content joins the caller's message and the exception message with a
                // string-table separator. Technical details go into the expanded section only.
                erro.MainContent = mensagem + StringTable.PooledString5837() + exception.Message;

                // Conteúdo expandido com stack trace para diagnóstico
                var detalhes = new System.Text.StringBuilder();
                detalhes.AppendLine("📋 INFORMAÇÕES DE DIAGNÓSTICO:");
                detalhes.AppendLine();
                detalhes.AppendLine($"Tipo de Erro: {exception.GetType().Name}");
                detalhes.AppendLine($"Mensagem: {exception.Message}");

                // The inner exception matters for rethrown transaction failures, since its message
                // carries the original cause wrapped at the rollback step.
                if (exception.InnerException != null)
                {
                    detalhes.AppendLine();
                    detalhes.AppendLine("🔗 ERRO INTERNO:");
                    detalhes.AppendLine(exception.InnerException.Message);
                }

                detalhes.AppendLine();
                detalhes.AppendLine("📍 STACK TRACE:");
                // Every exception reaching here has been thrown, so its stack trace is filled in.
                detalhes.AppendLine(exception.StackTrace);

                erro.ExpandedContent = detalhes.ToString();
                erro.Show();

                // The log entry is written only after the dialog closes, since Show waits for the
                // user. If the dialog throws, this entry is skipped and only the fallback message
                // appears.
                ErrorLogger.LogException(StringTable.DecodedString268(), string.Format(StringTable.PooledString5842(), titulo, exception));
            }
            catch
            {
                // Fallback caso TaskDialog falhe
                Dialogs.ShowInfo("Erro", titulo + StringTable.PooledString5837() + mensagem + StringTable.PooledString5837() + exception.Message, null);
            }
        }
    }
}
