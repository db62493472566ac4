/*
 * Builds a report template from randomly chosen sections of the standard report templates for the
 * default Geoenrichment country, then shares it and returns its ID and name as tool outputs.
 * ExecuteFunction logs the registry settings and calls ExecuteInternal. ExecuteInternal fetches
 * the template headers, opens each one through an admin report editor connection, and merges them
 * into a blank template. It retries up to ten times until the result has fields, then tags, saves
 * and shares the template. MergeTemplate picks the sections and uses ValidateTemplate as the merge
 * validation callback. All async calls are blocked on with .Result.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using dalraRa.Common;
using dalraRa.Common.GEClient;
using dalraRa.FunctionFactory;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geoprocessing;
using ESRI.ArcGIS.esriSystem;
using System.Collections.Generic;
using dalraRa.ReportingCoreBase;
using dalraRa.ReportTemplates;
using dalraRa.ReportTemplates.PortalReports;
using dalraRa.ReportTemplates.SharingService;
using dalraRa.Reports.ReportTemplates.PortalReports;
using dalraRa.Shared;

// ReSharper disable InconsistentNaming
namespace dalraRa.GpFunctions.Reports
{
    [Guid("CFB7862F-4034-4970-9889-B000F059BCA6")]
    [ProgId("dalraRa.Reports.GPShareRandomTemplate")]
    public class GPShareRandomTemplate : BaseGPFunction
    {
        /// <summary>
        /// Sets the tool's name, display name, category and description, and binds the shared
        /// function factory.
        /// </summary>
        public GPShareRandomTemplate()
        {
            m_name = "GPShareRandomTemplate";
            m_displayName = "Share Random Template";
            m_category = "Reports";
            m_description = "Share Random Template";
            m_funcFactory = FunctionFactoryClass.Instance;
        }

        /// <summary>
        /// These keys link the parameter declarations in ParameterInfo to the SetStringValue calls
        /// that fill them at the end of ExecuteInternal.
        /// </summary>
        public static class ParamNames
        {
            public const string OUT_TEMPLATE_ID = "OUT_TEMPLATE_ID";
            public const string OUT_TEMPLATE_NAME = "OUT_TEMPLATE_NAME";
        }

        public override IArray ParameterInfo
        {
            get
            {
                // Clearing first means each read of the getter rebuilds the list, so repeated
                // reads do not add the same parameters twice.
                m_paramsSupport.Clear();

                var paramOutputTemplateId = m_paramsSupport.CreateOutputParam(
                    ParamNames.OUT_TEMPLATE_ID,
                    "Output template ID",
                    new GPStringTypeClass(),
                    string.Empty);
                // Both parameters are derived outputs, so the tool takes no inputs; their values
                // are set only after the template is shared.
                paramOutputTemplateId.ParameterType = esriGPParameterType.esriGPParameterTypeDerived;
                m_paramsSupport.AddParameter(paramOutputTemplateId);

                var paramOutputTemplateName = m_paramsSupport.CreateOutputParam(
                    ParamNames.OUT_TEMPLATE_NAME,
                    "Output template Name",
                    new GPStringTypeClass(),
                    string.Empty);
                paramOutputTemplateName.ParameterType = esriGPParameterType.esriGPParameterTypeDerived;
                m_paramsSupport.AddParameter(paramOutputTemplateName);

                return m_paramsSupport.Parameters;
            }
        }

        protected override void ExecuteFunction(IGPMessages messages)
        {
            // The base call runs before any logging. The catch block logs the message and stack
            // trace, then rethrows with the original stack intact.
            base.ExecuteFunction(messages);
            try
            {
                var registryCountry = GlobalProperties.DefaultGeoenrichmentCountry;
                var registryHierarchy = GlobalProperties.HierarchyForGeoEnrichmentCountry;
                messages.AddMessage("Registry country = " + registryCountry);
                messages.AddMessage("Registry hierarchy = " + registryHierarchy);

                ExecuteInternal(messages);
            }
            catch (Exception ex)
            {
                messages.AddMessage(ex.Message);
                messages.AddMessage(ex.StackTrace);
                throw;
            }
        }

        private void ExecuteInternal(IGPMessages messages)
        {
            var country = Geoenrichment.DefaultCountryInfo;
            messages.AddMessage($"Country: {country.name}");
            // Uses the country hierarchy that matches Geoenrichment.GetCountryHierarchy. If none
            // matches it takes the first one, and if the list is empty the hierarchy is null.
            var hierarchy = country.Hierarchies.FirstOrDefault(x => x.id == Geoenrichment.GetCountryHierarchy) ??
                            country.Hierarchies.FirstOrDefault();
            messages.AddMessage($"Hierarchy: {(hierarchy != null ? hierarchy.id : "no hierarchy")}");

            IEnumerable<TemplateHeader> templateHeaders = null;
            try
            {
                messages.AddMessage("GetStandardReportTemplates...");
                // This blocks on the async call, so any failure surfaces here as an exception that
                // is logged and rethrown.
                templateHeaders = new PortalTemplatesConnection().GetStandardReportTemplatesAsync(country, hierarchy).Result;
                messages.AddMessage("GetStandardReportTemplates - SUCCESS");
            }
            catch (Exception e)
            {
                messages.AddMessage($"GetStandardReportTemplates - FAIL: {e}");
                throw;
            }

            // The connection factory is created as a COM object from its CLSID and cast to the
            // factory interface.
            IReportEditorConnectionFactory reportEditorFactory =
                (IReportEditorConnectionFactory)
                Activator.CreateInstance(
                    ComTypeFinder.FromCLSID(
                        new Guid("60B909C1-618E-4C6F-A06A-532E11FC11D9")));

            var connection = reportEditorFactory.CreateConnection(ReportEditorConnection.ReportEditorMode.Admin);
            // Shuts down the connection when the block exits, including when a later step throws.
            using (new AutoCleanup(() => connection.Shutdown(false)))
            {
                var repositoryService = connection.GetRepositoryService();
                FileContainerHandle[] templateHandles = null;
                try
                {
                    messages.AddMessage("Open online templates...");
                    // Opens all templates at once and waits for every one. Task.WhenAll keeps
                    // input order, so handle i belongs to header i, and the Zip below relies on
                    // that.
                    templateHandles = Task.WhenAll(templateHeaders.Select(th => repositoryService.OpenTemplate(th.Id))).Result;
                    messages.AddMessage("Open online templates - SUCCESS");
                }
                catch (Exception e)
                {
                    messages.AddMessage($"Cannot load online templates: {e}");
                    throw;
                }

                TemplateInfo resultTemplateInfo = null;
                try
                {
                    messages.AddMessage("Openipening Blank Template...");
                    resultTemplateInfo =
                        TemplateInfo.OpenTemplateFromHandle(repositoryService.OpenBlankTemplate().Result).Result;
                    messages.AddMessage("Open Blank Template - SUCCESS");
                }
                catch (Exception e)
                {
                    messages.AddMessage($"Cannot open result template(blank): {e}");
                    throw;
                }

                // Try-retry while the result is an empty template
                var isResultTemplateValid = false;
                // Each attempt opens a fresh blank template, so sections merged in a failed
                // attempt are not carried into the next one. Because the sections are chosen at
                // random, a later attempt can pick different ones.
                for (var retryCount = 0; retryCount < 10; retryCount++)
                {
                    resultTemplateInfo =
                        TemplateInfo.OpenTemplateFromHandle(repositoryService.OpenBlankTemplate().Result).Result;

                    // Pairs each opened handle with its header, so the header's Alias can label
                    // the log messages for that template.
                    foreach (var pair in templateHandles.Zip(templateHeaders, Tuple.Create))
                    {
                        TemplateInfo additionalTemplateInfo = null;
                        try
                        {
                            messages.AddMessage($"Opening a template '{pair.Item2.Alias}'...");
                            // Every attempt reopens each template from its handle, so each merge
                            // starts from a newly loaded copy of the source.
                            additionalTemplateInfo = TemplateInfo.OpenTemplateFromHandle(pair.Item1).Result;
                            messages.AddMessage($"Open Template '{pair.Item2.Alias}' - SUCCESS");
                        }
                        catch (Exception)
                        {
                            messages.AddMessage($"Failed opening of template '{pair.Item2.Alias}'");
                            throw;
                        }

                        // A value of -1 means MergeTemplate found no group or details section in
                        // this template. Otherwise the value is the chosen section's index in the
                        // source, even if the merge itself only produced a warning.
                        var sectionIndex = -1;
                        try
                        {
                            messages.AddMessage($"Adding a section from '{pair.Item2.Alias}'...");
                            sectionIndex = MergeTemplate(
                                resultTemplateInfo.template,
                                additionalTemplateInfo.template,
                                pair.Item2.Alias,
                                connection,
                                messages.AddWarning);
                            if (sectionIndex != -1)
                            {
                                messages.AddMessage($"---- Added section {sectionIndex} from '{pair.Item2.Alias}'");
                            }
                            else
                            {
                                messages.AddMessage(
                                    $"---- MergeTemplate returns -1 for Adding section from '{pair.Item2.Alias}'");
                            }
                        }
                        catch (Exception e)
                        {
                            messages.AddMessage(
                                $"Cannot merge a section section from '{pair.Item2.Alias}': {e}");
                            throw;
                        }
                    }

                    // Verify the result template has a data collection with fields.
                    if (resultTemplateInfo.template.Meta.Calculators
                                .OfType<DataCollectionsMeta>()
                                .FirstOrDefault() is DataCollectionsMeta calculatorMeta && calculatorMeta.Fields.Count > 0)
                    {
                        // The attempt passes when the first DataCollectionsMeta calculator has at
                        // least one field. Breaking here leaves resultTemplateInfo on this
                        // attempt's template.
                        isResultTemplateValid = true;
                        break;
                    }
                }

                if (!isResultTemplateValid)
                {
                    // Reached only after all ten attempts produced no data collection with fields.
                    throw new BAGPException("Failed to create non-empty report", 80001);
                }

                var resultTemplateKeywords =
                    resultTemplateInfo.template.Meta.Metadata.Keywords;
                // Puts the "RandomTestTemplate" tag first. For example, empty keywords become
                // "RandomTestTemplate", and "demo" becomes "RandomTestTemplate,demo".
                resultTemplateInfo.template.Meta.Metadata.Keywords =
                    $"RandomTestTemplate{(string.IsNullOrEmpty(resultTemplateKeywords) ? String.Empty : $",{resultTemplateKeywords}")}";

                try
                {
                    messages.AddMessage("Result template saving...");
                    // Writes the template into the container it was loaded from. This must happen
                    // before sharing, which is given this template's handle rather than the
                    // in-memory template.
                    resultTemplateInfo.template.Save(resultTemplateInfo.container);
                    messages.AddMessage("Save result template: SUCCESS");
                }
                catch (Exception e)
                {
                    messages.AddMessage($"Cannot save result template: {e}");
                    throw;
                }

                // The new GUID makes each run's name distinct, for example "Random <country name>
                // <guid>".
                var name = $"Random {country.name} {Guid.NewGuid()}";

                string id;
                try
                {
                    messages.AddMessage("Result template sharing...");
                    id = connection
                            .GetSharingService()
                            .ShareTemplateAsync(resultTemplateInfo.handle, name, default(ShareParameters)).Result;
                    messages.AddMessage($"Template \"{name}\" shared successfully with ID {id}");
                }
                catch (Exception e)
                {
                    messages.AddMessage($"Template \"{name}\" sharing FAILED: {e}");
                    throw;
                }

                // The outputs are set only after sharing has returned an ID, so a failed run
                // leaves them unset.
                m_paramsSupport.SetStringValue(ParamNames.OUT_TEMPLATE_ID, id);
                m_paramsSupport.SetStringValue(ParamNames.OUT_TEMPLATE_NAME, name);
            }
        }

        /// <summary>
        /// Picks one random group or details section from the additional template and merges it
        /// into the result template. Returns that section's index in the additional template, or -1
        /// if there is no candidate.
        /// </summary>
        private static int MergeTemplate(
            ReportTemplateEx resultTemplate,
            ReportTemplateEx additionalTemplate,
            string additionalTemplateAlias,
            ReportEditorConnection connection,
            Action<string> displayWarning)
        {
            var candidateSections = additionalTemplate.Sections
                             .Where(x => x.Type == SectionType.GroupSection ||
                                         x.Type == SectionType.DetailsArea).ToArray();

            if (candidateSections.Length == 0)
            {
                displayWarning.Invoke($"No details/group sections in {additionalTemplateAlias}");
                return -1;
            }

            // The index is drawn over the candidates only, then looked up in the full section
            // list. For example, with sections [header, group, details], candidate 0 is the group
            // section, which has index 1 in Sections.
            var section = candidateSections[BARandom.Next(candidateSections.Length)];
            var sectionIdxInAdditionalTemplate = additionalTemplate.Sections.IndexOf(section);
            // Merges just the one chosen section. ValidateTemplate is the validation callback, so
            // its warnings and its pass/fail result take part in the merge.
            var merge =
                MergeHelper.Merge(additionalTemplate, new[] {section}, resultTemplate, 1,
                    templ => ValidateTemplate(templ, additionalTemplateAlias, connection, displayWarning), connection);
            if (merge == null)
            {
                // A null merge is only reported as a warning; the section index is still returned
                // to the caller.
                displayWarning.Invoke($"Merging section from {additionalTemplateAlias} failed.");
            }
            else
            {
                merge.DoMerge();
            }

            return sectionIdxInAdditionalTemplate;
        }

        /// <summary>
        /// Returns false only for a Failed result. A CalculatorIsBroken result still passes, but
        /// first emits warnings that list the missing fields.
        /// </summary>
        private static bool ValidateTemplate(
            ReportTemplateEx additionalTemplate,
            string templateAlias,
            ReportEditorConnection connection,
            Action<string> displayWarning)
        {
            var validator = new ReportTemplateValidator();
            var validate = validator.Validate(additionalTemplate, connection);
            if (validate.ValidatonResult ==
                ReportTemplateValidator.ValidationResultCode.CalculatorIsBroken)
            {
                foreach (var calcResult in validate.CalcResults)
                {
                    if (calcResult.MissingFields.Any())
                    {
                        // Lists the MapTo targets of fields the calculator maps to but which do
                        // not exist.
                        var fieldsList = string.Join(",", calcResult.MissingFields.Select(x => x.MapTo));
                        var message = $"The following non-existing fields are maped to in {templateAlias}: {fieldsList}";
                        displayWarning.Invoke(message);
                    }

                    foreach (var problemScript in calcResult.ProblemScripts)
                    {
                        if (problemScript.MissingFields.Any())
                        {
                            // Lists the fields that each script uses but cannot find, labelled
                            // with the template alias and the script alias.
                            var missingFieldsList = string.Join(", ", problemScript.MissingFields);
                            const string message = "The following used fields are missing in {0}.{1}: {2}";
                            displayWarning.Invoke(string.Format(message, templateAlias, problemScript.Script.Alias,
                                missingFieldsList));
                        }
                    }
                }
            }

            return validate.ValidatonResult !=
                   ReportTemplateValidator.ValidationResultCode.Failed;
        }

        /// <summary>
        /// Keeps the handle for sharing, the container for saving and the loaded template for
        /// merging, all from one opened file container.
        /// </summary>
        private class TemplateInfo
        {
            public readonly FileContainerHandle handle;
            public readonly FileContainer container;
            public readonly ReportTemplateEx template;

            public static async Task<TemplateInfo> OpenTemplateFromHandle(FileContainerHandle handle)
            {
                // ConfigureAwait(false) keeps the continuation off the caller's context, because
                // callers block on .Result and a captured context could deadlock.
                var container = await handle.Open().ConfigureAwait(false);
                var template = new ReportTemplateEx();
                template.Load(container);
                // Every loaded template has its script language set to C#, whatever the value
                // stored in the file.
                template.Meta.ScriptLanguage = ScriptLanguage.LangCSharp.ToString();
                return new TemplateInfo(handle, container, template);
            }

            private TemplateInfo(FileContainerHandle handle, FileContainer container, ReportTemplateEx template)
            {
                this.handle = handle;
                this.container = container;
                this.template = template;
            }
        }
    }
}
// ReSharper restore InconsistentNaming
