/*
 * Reads an XML transfer file exported from SDS2 and applies its members, connection data and setup
 * strings to the active Revit document. Import lets the user pick the file, decrypts it when its
 * root is EncryptedData, and hands it to a new instance whose fields collect the header values.
 * AddXmlToRevit runs ReadXmlHeader first, which fills those fields and decides whether the file
 * may be applied. It then asks about unit and connection-design choices, builds the element list
 * and shows the change dialog. Finally it writes each element in its own transaction inside one
 * transaction group, which is merged into one undo step when an element commits and the loop is
 * not stopped, and rolled back otherwise.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Xml;
using System.Globalization;
using System.IO;
using System.Text;

using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace CalreDex
{
#pragma warning disable 1591       // ignore lack of comments warning
    /// <summary>
    /// Instances are only created by Import through the private constructor. Each one holds the
    /// header state of one file, so the fields written by ReadXmlHeader are read by the later steps
    /// of the same import.
    /// </summary>
    internal class RevitXmlToElement
    {
        /// <summary>
        /// Outcome of ReadXmlHeader. Any value but Valid makes AddXmlToRevit stop before reading
        /// elements: the three mismatch cases show a message and return OK, and ExitPlugin returns
        /// Cancel.
        /// </summary>
        private enum ImportStatus
        {
            Valid,
            SequenceMismatch,
            DifferentJob,
            DifferentProject,
            ExitPlugin
        }

        /// <summary>
        /// Filled in by ReadXmlHeader with the file's sequences, SDS2 version, job, fab and export
        /// date. After a successful import it becomes RevitSentry.Sds2HeaderParms, the baseline for
        /// the next file's sequence checks.
        /// </summary>
        RevitSentry.SDS2HeaderData m_shd;  // header data for the import file

        /// <summary>
        /// Decoded from the base64 Job node under SetupOptions. It stays empty when that node is
        /// missing or its sequence is not newer, and an empty value skips both the design-method
        /// check and the job setup update.
        /// </summary>
        string m_jobSetupStr;     // job setup as string
        string m_fabSetupStr;     // fab setup as string
        /// <summary>
        /// File name only, without folder, taken from the Revit Document Path node; also shown in
        /// the wrong-project messages.
        /// </summary>
        string m_transferProjectStr;  // project file name that file is sent to
        /// <summary>
        /// Starts at 1, so a file with no fileVersion attribute fails the version check in
        /// ReadXmlHeader. Version 3 always brings up the connection-design mismatch prompt when
        /// connection design is available.
        /// </summary>
        int m_fileVersion;           // file version (3 = web, 4 = desktop)

        /// <summary>
        /// Default constructor
        /// </summary>
        private RevitXmlToElement()
        {
            m_shd = new RevitSentry.SDS2HeaderData();
            m_jobSetupStr = string.Empty;
            m_fabSetupStr = string.Empty;
            m_transferProjectStr = string.Empty; 
            m_fileVersion = 1;
        }

        /// <summary>
        /// Import selected xml file into Revit
        /// </summary>
        /// <param name="revitApp">Revit application</param>
        /// <returns>Cancelled if the user cancels processing, otherwise
        /// Succeeded; the document is not saved</returns>
        /// <remarks>
        /// Does not save document, caller should save the document and make
        /// associated integration sentry structure changes.
        /// </remarks>
        internal static Result Import(UIApplication revitApp)
        {
            XmlDocument xmlRevitDoc = new XmlDocument();
            // Clearing the resolver keeps the XmlDocument from fetching external resources, such
            // as DTDs, that the file refers to while loading.
            xmlRevitDoc.XmlResolver = null;

            using (OpenFileDialog ofd = new OpenFileDialog())
            {
                ofd.Filter = "xml files (*.xml)|*.xml";
                ofd.FilterIndex = 1;

                DialogResult result = ofd.ShowDialog();
                // Cancelling the file picker ends the command before any file is read.
                if (result == DialogResult.Cancel) return Result.Cancelled;

                // Load throws on malformed XML; the exception is not caught here and leaves
                // Import.
                xmlRevitDoc.Load(ofd.FileName);      // open file
            }

            // check if xml file is encrypted
            XmlNode node = xmlRevitDoc.FirstChild.NextSibling;
            // The node after the first child is taken as the root, so the file is expected to
            // start with one node, such as an XML declaration. An encrypted file has EncryptedData
            // in that place instead of RevitIntegration.
            if (node.Name == "EncryptedData")
            {
                // key strings (placeholder values)
                byte[] key = {
                    0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00};
                byte[] iv = {
                    0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00};
                // The decrypted document replaces the loaded one, so everything after this point
                // reads plain XML whether or not the file was encrypted.
                xmlRevitDoc = TwofishXmlDecryption.TwofishXmlDecrypt(xmlRevitDoc, key, iv);
            }

            RevitXmlToElement converter = new RevitXmlToElement();
            DialogResult ret = converter.AddXmlToRevit(revitApp.ActiveUIDocument, xmlRevitDoc);
            // Any result other than Cancel from AddXmlToRevit, including the OK returned after an
            // informational message, is reported to Revit as Succeeded. Exceptions thrown while
            // reading the header propagate to the caller.
            return (ret == DialogResult.Cancel) ? Result.Cancelled : Result.Succeeded;
        }

        /// <summary>
        /// Get units from xml file and determine whether the Revit doc 
        /// needs updating
        /// </summary>
        /// <param name="modelNode">Model node in xml file</param>
        /// <param name="formatOp">Revit format options for model's units</param>
        /// <returns>New unit type or doc's current</returns>
        static ForgeTypeId QueryUnitChanges(XmlNode modelNode, FormatOptions formatOp)
        {
            XmlAttributeCollection modelAttrs = modelNode.Attributes;
            // The document's current length unit is the default result. It is returned unchanged
            // when the model has no units attribute, when the units already agree, or when the
            // user answers No.
            ForgeTypeId docUnitType = formatOp.GetUnitTypeId();

            // default is not to request change to the doc units
            if (modelAttrs["units"] != null)
            {
                // Only these four unit types count as metric; any other length unit, including
                // feet and inches variants, is treated as imperial.
                bool docIsMetric = (
                    docUnitType == UnitTypeId.Centimeters ||
                    docUnitType == UnitTypeId.Meters ||
                    docUnitType == UnitTypeId.Millimeters ||
                    docUnitType == UnitTypeId.MetersCentimeters);

                string customUnit = modelAttrs["units"].Value;
                // For example, a units value of metric on a document showing feet and fractional
                // inches prompts the user, and Yes returns centimeters. A value other than metric
                // or imperial never prompts.
                if (customUnit == "metric" && !docIsMetric)
                {
                    TaskDialogResult answer = TaskDialog.Show(RevitRoundtrip.Information,
                        RevitRoundtrip.DocumentIsImperial,
                        TaskDialogCommonButtons.Yes | TaskDialogCommonButtons.No,
                        TaskDialogResult.Yes);
                    if (answer == TaskDialogResult.Yes)
                    {
                        docUnitType = UnitTypeId.Centimeters;
                    }
                }
                else if (customUnit == "imperial" & docIsMetric)
                {
                    TaskDialogResult answer = TaskDialog.Show(RevitRoundtrip.Information,
                        RevitRoundtrip.DocumentIsMetric,
                        TaskDialogCommonButtons.Yes | TaskDialogCommonButtons.No,
                        TaskDialogResult.Yes);
                    if (answer == TaskDialogResult.Yes)
                    {
                        docUnitType = UnitTypeId.FeetFractionalInches;
                    }
                }
            }

            // Nothing is changed here. The caller passes this value to UpdateJobFabSetupStrings,
            // which writes it only if it differs from the current unit and only after elements
            // were imported.
            return docUnitType;
        }

        /// <summary>
        /// Decides whether connection design may be used and gives the user two chances to cancel:
        /// once when the job setup names an unsupported design method, and once when the file
        /// version or compatibility check fails. Accepting either prompt with Ok leaves
        /// useConnDesign false, and a Cancel return makes AddXmlToRevit stop before any element is
        /// read.
        /// </summary>
        private DialogResult UpdateConnDesignMethod(Document revitDoc,
            DormeNexSharedParameters ddsp, out bool useConnDesign)
        {
            // Stays true unless the design method is unsupported or the version check below turns
            // it off.
            useConnDesign = true;   // assume fab() connections can be used

            // if the CD command is installed then check if design method is supported
            if (RevitSentry.IsConnDesignInstalled && !string.IsNullOrEmpty(m_jobSetupStr))
            {
                // job setup string has design method if the CD command is installed
                const string designMethod = "design.design_mthd";
                // The job setup string is searched as plain text, so this relies on m_jobSetupStr
                // having been filled by ReadXmlHeader first.
                int mthdStart = m_jobSetupStr.IndexOf(designMethod, StringComparison.Ordinal);
                if (mthdStart >= 0)
                {
                    int valueStart = mthdStart + designMethod.Length;
                    int valueEnd = m_jobSetupStr.IndexOf('\n', valueStart);
                    if (valueEnd > valueStart)
                    {
                        // The value is the text after the one character that follows the key, up
                        // to the next newline. For the key, one separator character, 8 and a
                        // newline, this yields "8". A key with no newline after it is ignored.
                        string designMethodStr = m_jobSetupStr.Substring(valueStart + 1, valueEnd - valueStart - 1);
                        int designMethodInt = 0;
                        // A value that is not an integer leaves useConnDesign true and shows no
                        // message.
                        if (int.TryParse(designMethodStr, out designMethodInt))
                        {
                            // message if the design method is not supported in CD 2015
                            using (ConnDesignUpdate cdu = new ConnDesignUpdate(revitDoc))
                            {
                                // IsDesignMethodSupported sets useConnDesign even when connection
                                // design is not available, but the warning is shown only when it
                                // is available.
                                useConnDesign = cdu.IsDesignMethodSupported(designMethodInt);
                                if (cdu.ConnDesignAvailable && useConnDesign == false)
                                {
                                    string designMethodName = RevitRoundtrip.Unknown;
                                    // Numbers with no name here are reported with
                                    // RevitRoundtrip.Unknown in the warning text.
                                    switch (designMethodInt)
                                    {
                                        case 7:
                                            designMethodName = "ASD14";
                                            break;
                                        case 8:
                                            designMethodName = "LRFD14";
                                            break;
                                        case 9:
                                            designMethodName = "EURO05";
                                            break;
                                        case 10:
                                            designMethodName = "CSA10";
                                            break;
                                        case 14:
                                            designMethodName = "ASD15";
                                            break;
                                        case 15:
                                            designMethodName = "LRFD15";
                                            break;
                                    }
                                    string warningStr = string.Format(CultureInfo.CurrentCulture, 
                                        RevitRoundtrip.ConnDesignMethodInvalid, designMethodName);
                                    // With Ok the import goes on with useConnDesign false; only
                                    // Cancel ends it.
                                    TaskDialogResult answer = TaskDialog.Show(RevitRoundtrip.Information,
                                        warningStr, TaskDialogCommonButtons.Ok | TaskDialogCommonButtons.Cancel,
                                        TaskDialogResult.Ok);

                                    // if user selects Cancel then caller exits roundtrip
                                    if (answer == TaskDialogResult.Cancel)
                                        return DialogResult.Cancel;
                                }
                            }
                        }
                    }
                }
            }

            // check roundtrip parameters and DD_conn_mthd
            // update connection designs
            ddsp.HasConnectionRoundTripParameters(revitDoc);

            // get connection import version from the doc
            bool exportConnValid = false;
            bool connDesignAvailable = false;
            using (ConnDesignUpdate cdu = new ConnDesignUpdate(revitDoc))
            {
                // not the right version if flag becomes false 
                connDesignAvailable = cdu.ConnDesignAvailable;
                // m_shd.m_version is the SDS2 version attribute read by ReadXmlHeader, so this
                // check depends on the header having been read first.
                exportConnValid = cdu.IsCompatibleForImport(m_shd.m_version);
            }

            // check if the CD version and the roundtrip version are the same
            if (connDesignAvailable && (m_fileVersion == 3 || !exportConnValid))
            {
                // if not then offer the user the chance to cancel raoundtrip or set the
                // doc to use SDS2 connections
                TaskDialogResult answer = TaskDialog.Show(RevitRoundtrip.Information,
                    RevitRoundtrip.ConnDesignMismatch, TaskDialogCommonButtons.Ok | TaskDialogCommonButtons.Cancel,
                    TaskDialogResult.Ok);
                // Ok here forces useConnDesign to false even when the design method was supported;
                // Cancel ends the whole import.
                if (answer == TaskDialogResult.Cancel)
                    return DialogResult.Cancel;
                else
                    useConnDesign = false;
            }

            // For example, a version 4 file that is compatible and has a supported design method
            // returns OK with useConnDesign still true.
            return DialogResult.OK;
        }

        /// <summary>
        /// Lets the user review element changes and builds the transaction group name returned in
        /// repStr. When the user closes the change form with anything but OK, the form's own result
        /// is returned, and AddXmlToRevit passes it on unchanged.
        /// </summary>
        private DialogResult ShowChangeDialog(UIDocument uiRevitDoc, ConnDesignUpdate cdu,
            List<DDXmlElement> ddElemList, out string repStr)
        {
            repStr = string.Empty;

            // show select/change state dialog
            using (MemberChangeForm mcd = new MemberChangeForm(
                cdu.ConnDesignAvailable && cdu.UseConnDesign))
            {
                // SetupTree compares the element list with the document, using the export date
                // from the header, and reports whether anything needs updating.
                MemberChangeForm.UpdateState updateState = mcd.SetupTree(uiRevitDoc, ddElemList, m_shd.m_exportDate);
                switch(updateState)
                {
                    // When the document is already current, the message is shown and OK is
                    // returned with repStr still empty. The connection import flag and group name
                    // below are not set in that case.
                    case MemberChangeForm.UpdateState.DocIsCurrent:
                    {
                        Document revitDoc = uiRevitDoc.Document;
                        string message = string.Format(CultureInfo.CurrentCulture,
                            RevitRoundtrip.DocumentIsCurrent, 
                            revitDoc.ProjectInformation.Name);
                        TaskDialog.Show(RevitRoundtrip.Information, message);
                        return DialogResult.OK;
                    }

                    // Only this state shows the form. Any other state skips the form and goes on
                    // with the synchronize name.
                    case MemberChangeForm.UpdateState.ElementChanges:
                    {
                        DialogResult dialResult = mcd.ShowDialog();
                        if (dialResult != DialogResult.OK)
                            return dialResult;
                        break;
                    }
                }

                // Copies the user's choice on importing connections into the shared
                // ConnDesignUpdate, which later steps read.
                cdu.ImportConnections = mcd.ImportConnections;

                // save sequence stuff for the transaction group name
                repStr = string.Format(CultureInfo.CurrentCulture,
                    RevitRoundtrip.SyncFromSds2, m_shd.m_sequence.ToString(CultureInfo.CurrentCulture));

                // if we're only updating elements then get changed values to the doc
                if (updateState == MemberChangeForm.UpdateState.ElementChanges)
                {
                    // For element updates the group name switches to the update wording. Both
                    // names use the SDS2 sequence from the header; sequence 12 appears as "12" in
                    // the current culture.
                    mcd.UpdateResults();
                    repStr = string.Format(CultureInfo.CurrentCulture,
                        RevitRoundtrip.UpdateFromSds2,
                        m_shd.m_sequence.ToString(CultureInfo.CurrentCulture));
                }
            }

            return DialogResult.OK;
        }

        /// <summary>
        /// Called only after at least one element transaction committed, while the transaction
        /// group is still open. The unit change, both setup strings and their hashes therefore join
        /// the same undo step as the elements.
        /// </summary>
        private void UpdateJobFabSetupStrings(Document revitDoc, ConnDesignUpdate cdu,
            FormatOptions formatOp, ForgeTypeId newUnitType)
        {
            using (Transaction trans = new Transaction(revitDoc))
            {
                trans.Start("UpdateConnDesign");

                // change the doc units, if necessary
                bool unitsChanged = newUnitType != formatOp.GetUnitTypeId();
                // For example, a document in centimeters with newUnitType FeetFractionalInches
                // switches its length format to feet and inches. Equal unit types leave the units
                // untouched.
                if (unitsChanged)
                {
                    // the options are a copy, so they are set back into the project units
                    formatOp.SetUnitTypeId(newUnitType);
                    Units units = revitDoc.GetUnits();
                    units.SetFormatOptions(SpecTypeId.Length, formatOp);
                    revitDoc.SetUnits(units);
                }

                // update fab setup
                if (!string.IsNullOrEmpty(m_fabSetupStr))
                {
                    cdu.SetData<string>(revitDoc, DDElements.DDFabSetup, m_fabSetupStr);
                    // The hash parameter may be missing from the project information; the setup
                    // string is still stored, but no hash is written.
                    Parameter hashParam = revitDoc.ProjectInformation.get_Parameter(
                        RevitSentry.DormeNexParms.Sds2FsetupHash);
                    if (hashParam != null)
                    {
                        // The hash is taken from the string as reduced by
                        // RevitElementToXml.ReduceFabSetupString, not from the full text stored
                        // above.
                        string setupStr = RevitElementToXml.ReduceFabSetupString(m_fabSetupStr);
                        hashParam.Set(StructuralMember.GenerateHash(setupStr));
                    }
                }

                // update job setup
                if (!string.IsNullOrEmpty(m_jobSetupStr))
                {
                    cdu.SetData<string>(revitDoc, DDElements.DDJobSetup, m_jobSetupStr);
                    Parameter hashParam = revitDoc.ProjectInformation.get_Parameter(
                        RevitSentry.DormeNexParms.Sds2JsetupHash);
                    if (hashParam != null)
                    {
                        // As for the fab setup, the hash comes from the reduced job setup string,
                        // not from the stored full text.
                        string setupStr = RevitElementToXml.ReduceJobSetupString(m_jobSetupStr);
                        hashParam.Set(StructuralMember.GenerateHash(setupStr));
                    }
                }

                // finish up with parameters to transaction
                if (!string.IsNullOrEmpty(m_fabSetupStr) || 
                    !string.IsNullOrEmpty(m_jobSetupStr))
                {
                    // With at least one setup string, connection design is also told that the
                    // import is finished. Otherwise the transaction is committed only for a unit
                    // change.
                    trans.Commit();
                    // Finish runs after Commit, so connection design is told the import ended only
                    // once the setup data is in the document. ConnDesignDisable, set before the
                    // element loop, is then cleared.
                    cdu.Finish();
                    cdu.ConnDesignDisable = false;
                }
                else if (unitsChanged)
                {
                    trans.Commit();
                }
            }
        }

        /// <summary>
        /// Runs the whole import in order: header check, unit query, connection-design check,
        /// element list, status checks and change dialog. All writes then happen inside one
        /// transaction group. OK is returned for informational stops, and Cancel only when the user
        /// cancels a prompt or the header asks to exit.
        /// </summary>
        private DialogResult AddXmlToRevit(UIDocument uiRevitDoc, XmlDocument xmlDoc)
        {
            Document revitDoc = uiRevitDoc.Document;

            // ReadXmlHeader also fills m_shd, the setup strings and the file version used by every
            // later step. It throws on a malformed header instead of returning a status.
            ImportStatus importReturn = ReadXmlHeader(revitDoc, xmlDoc);
            switch (importReturn)
            {
                // For example, a stored SDS2 sequence of 5 and a file with sequence 5 end up here,
                // and only the message is shown.
                case ImportStatus.SequenceMismatch:
                    {
                        string message = string.Format(CultureInfo.CurrentCulture,
                            RevitRoundtrip.DocumentIsCurrent, 
                            revitDoc.ProjectInformation.Name);
                        TaskDialog.Show(RevitRoundtrip.Information, message);
                        return DialogResult.OK;
                    }

                case ImportStatus.DifferentJob:
                    {
                        // The message names both the file's job and the job stored with the
                        // project.
                        string message = string.Format(CultureInfo.CurrentCulture,
                            RevitRoundtrip.ThisTransferFileIsAssociatedToJob, m_shd.m_job, 
                            RevitSentry.Sds2HeaderParms.m_job);
                        TaskDialog.Show(RevitRoundtrip.Information, message);
                        return DialogResult.OK;
                    }

                case ImportStatus.DifferentProject:
                    {
                        string message = string.Format(CultureInfo.CurrentCulture,
                            RevitRoundtrip.ThisTransferFileIsMeantFor, m_transferProjectStr);
                        TaskDialog.Show(RevitRoundtrip.Information, message);
                        return DialogResult.OK;
                    }

                case ImportStatus.ExitPlugin:
                    return DialogResult.Cancel;
            }

            // This is the same root that ReadXmlHeader checked. The Model element is looked up by
            // name, and a file without one is treated as having nothing new to import.
            XmlNode root = xmlDoc.FirstChild.NextSibling;
            XmlNode xmlModelNode = root["Model"];   // model tree
            if (xmlModelNode == null)
            {
                string message = string.Format(CultureInfo.CurrentCulture,
                    RevitRoundtrip.DocumentIsCurrent, revitDoc.ProjectInformation.Name);
                TaskDialog.Show(RevitRoundtrip.Information, message);
                return DialogResult.OK;
            }

            Units units = revitDoc.GetUnits();
            FormatOptions formatOpLength = units.GetFormatOptions(SpecTypeId.Length);
            // Only asks the user here; the unit change itself happens later, in
            // UpdateJobFabSetupStrings.
            ForgeTypeId docUnitTypeId = QueryUnitChanges(xmlModelNode, formatOpLength);

            DormeNexSharedParameters ddsp = RevitSentry.DormeNexParms;
            // When no shared parameters object is set up, a new one is used for this import
            // without being stored in RevitSentry.
            if (ddsp == null)
            {
                ddsp = new DormeNexSharedParameters();
            }

            bool useConnDesign;
            DialogResult updateResult = UpdateConnDesignMethod(revitDoc, ddsp, out useConnDesign);
            if (updateResult == DialogResult.Cancel) return DialogResult.Cancel;

            List<DDXmlElement> ddElemList = new List<DDXmlElement>();

            foreach (XmlNode xmlChild in xmlModelNode)
            {
                DDXmlElement ddXmlElem = new DDXmlElement();
                // ReadElement is told whether connection design is installed.
                ddXmlElem.ReadElement(xmlChild, RevitSentry.IsConnDesignInstalled);
                // Only elements with a sequence above the stored SDS2 sequence are kept. For
                // example, a stored sequence of 7 keeps elements of sequence 8 and higher; with no
                // stored header every element is kept.
                if (RevitSentry.Sds2HeaderParms == null ||
                    ddXmlElem.Sequence > RevitSentry.Sds2HeaderParms.m_sequence)
                {
                    ddElemList.Add(ddXmlElem);
                }
            }

            // bail out when no elements were added to the list
            if (ddElemList.Count == 0)
            {
                TaskDialog.Show(RevitRoundtrip.Information, RevitRoundtrip.NoElementsToTransfer);
                return DialogResult.OK;
            }

            // process connection design status
            using (ConnDesignUpdate cdu = new ConnDesignUpdate(revitDoc))
            {
                cdu.UseConnDesign = useConnDesign;

                // Connection design maps are read from the root, and the file's SDS2 version is
                // recorded, only when connection design is in use and importing connections is
                // allowed.
                if (cdu.UseConnDesign && cdu.ImportConnections)
                {
                    cdu.UpdateConnDesignMaps(root, false);
                    cdu.SetImportedVersion(m_shd.m_version);
                }

                // up to this point no non-rolling changes have been made to the doc
                // update element states
                foreach (DDXmlElement ddElem in ddElemList)
                {
                    // DetermineStatus receives the whole list as well as the element. A false
                    // result ends the import with the wrong-project message before the change
                    // dialog appears.
                    if (!ddElem.DetermineStatus(revitDoc, ddElemList, ddsp, cdu))
                    {
                        string message = string.Format(CultureInfo.CurrentCulture,
                            RevitRoundtrip.ThisTransferFileIsMeantFor, m_transferProjectStr);
                        TaskDialog.Show(RevitRoundtrip.Information, message);
                        return DialogResult.OK;
                    }
                }

                // Set again before the dialog, because ShowChangeDialog reads it to decide what
                // the change form offers.
                cdu.UseConnDesign = useConnDesign;
                string repStr;
                // repStr names the transaction group and the history entry, and is passed again
                // when that entry is rolled back.
                DialogResult result = ShowChangeDialog(uiRevitDoc, cdu, ddElemList, out repStr);
                if (result != DialogResult.OK)
                    return result;

                using (TransactionGroup tg = new TransactionGroup(revitDoc))
                {
                    // All transactions below run inside this group, so they are either merged into
                    // one undo entry or discarded together.
                    tg.Start(repStr);
                    cdu.UpdateConnDormeNex(root);

                    // add the export info to the history (DormeNex Exports panel)
                    using (Transaction transAdd = new Transaction(revitDoc))
                    {
                        // The history entry is written only when the transaction actually starts.
                        if (TransactionStatus.Started == transAdd.Start("AddTransEntry"))
                        {
                            RevitSentry.AddTransEntry(revitDoc, repStr, cdu.UseConnDesign);
                            transAdd.Commit();
                        }
                    }

                    // determine number of elements we're going to attempt to import
                    int elemCount = 0;
                    // Counts only elements marked for replacement that were matched in the
                    // document. This total sizes the progress form, while the loop below calls
                    // UpdateElement for every element.
                    foreach (DDXmlElement ddXmlElem in ddElemList)
                    {
                        if (ddXmlElem.ReplaceElement == true &&
                            ddXmlElem.FoundElementList.Count != 0)
                        {
                            ++elemCount;
                        }
                    }

                    bool elementsAdded = false;
                    // Connection design processing stays off while elements are written. It is
                    // turned back on by UpdateJobFabSetupStrings when a setup string is present,
                    // or in the rollback branch.
                    cdu.ConnDesignDisable = true;   // disable processing in CD

                    using (ProgressForm progForm = new ProgressForm(elemCount))
                    {
                        progForm.Label = string.Format(CultureInfo.CurrentCulture,
                            RevitRoundtrip.ElemToTransfer,
                            elemCount.ToString(CultureInfo.CurrentCulture));
                        progForm.ShowModeless();
                        progForm.Refresh();
                        // The counter advances only for counted elements, so it runs in step with
                        // elemCount.
                        int i = 1;
                        foreach (DDXmlElement ddXmlElem in ddElemList)
                        {
                            if (ddXmlElem.ReplaceElement == true &&
                                ddXmlElem.FoundElementList.Count != 0)
                            {
                                // When UpdateCount returns true the loop stops and elementsAdded
                                // is cleared, so every element already committed is discarded with
                                // the group below.
                                if (progForm.UpdateCount(i++)) {
                                    elementsAdded = false;
                                    break;
                                }
                            }

                            string transName = "Importing section size: " + ddXmlElem.SectionSize;
                            // Each element gets its own named transaction, so a failure rolls back
                            // only that element.
                            using (Transaction elemTrans = new Transaction(revitDoc, transName))
                            {
                                // UpdateElement may start elemTrans itself, so whether it is open
                                // is checked before committing or rolling back.
                                if (ddXmlElem.UpdateElement(revitDoc, m_shd.m_revitSequence, cdu, elemTrans))
                                {
                                    // elementsAdded becomes true at the first successful commit
                                    // and stays true for the rest of the loop unless the loop is
                                    // stopped.
                                    if (elemTrans.HasStarted() && elemTrans.Commit() == TransactionStatus.Committed)
                                        elementsAdded = true;
                                }
                                else
                                {
                                    if (elemTrans.HasStarted()) elemTrans.RollBack();
                                }
                            }
                        }
                    }

                    // this code handles the setup strings, tells connection
                    // designs that processing is finished, and uses the
                    // transactions as a rolling model
                    if (elementsAdded == true)
                    {
                        // this puts the setup information with the project information
                        UpdateJobFabSetupStrings(revitDoc, cdu, formatOpLength, docUnitTypeId);
                        // Assimilate merges every committed transaction of the group, including
                        // the history entry and the setup changes, into one undo step named
                        // repStr.
                        tg.Assimilate();
                        RevitSentry.CommitTransEntry(true);

                        // update element sequence for removed elements
                        foreach (DDXmlElement ddXmlElem in ddElemList)
                        {
                            // Deleted elements get the Revit sequence from this file, and added
                            // ones get their SDS2 ID as text. Elements in other states, or with no
                            // modified element, are left as they are.
                            if (ddXmlElem.ElementModified != null)
                            {
                                if (ddXmlElem.ElementState == DDElemState.Deleted)
                                    RevitSentry.SetElementSequence(
                                        ddXmlElem.ElementModified,
                                        m_shd.m_revitSequence);
                                if (ddXmlElem.ElementState == DDElemState.Added)
                                    RevitSentry.SetElementSds2ID(
                                        ddXmlElem.ElementModified,
                                        ddXmlElem.Sds2ID.ToString());
                            }
                        }

                        // Storing the header makes this file's sequences the baseline for the next
                        // import's checks; this happens only on the success path.
                        RevitSentry.Sds2HeaderParms = m_shd;    // update shared parameters
                        RevitSentry.CleanupDeletedSet();
                    }
                    else
                    {
                        // The history entry is removed and the group rolled back, so the document
                        // keeps none of the element changes made in this import.
                        RevitSentry.RollbackTransEntry(revitDoc, repStr);
                        tg.RollBack();
                        cdu.ConnDesignDisable = false;
                    }
                }

                // display errors and warnings from update
                using (MemberChangeForm mcf = new MemberChangeForm())
                {
                    // Errors are collected even when the group was rolled back, and the form is
                    // shown only when at least one issue exists.
                    int countIssues = mcf.ShowElementErrors(ddElemList);
                    if (countIssues > 0)
                        mcf.ShowDialog();
                }
            }

            return DialogResult.OK;
        }

        /// <summary>
        /// Validates the transfer file's layout, copies its header values into m_shd and the setup
        /// fields, and decides whether the file belongs to this document. A bad layout throws an
        /// exception, while a mismatch returns a status. The checks run in a fixed order, so a
        /// wrong project is reported before any sequence or job check.
        /// </summary>
        private ImportStatus ReadXmlHeader(Document revitDoc, XmlDocument xmlDoc)
        {
            // check that this is an Revit/SDS2 transfer 
            XmlNode rootNode = xmlDoc.FirstChild.NextSibling;
            if (rootNode.Name != "RevitIntegration")
                throw new InvalidTransferFileException();

            XmlAttributeCollection rootAttrs = rootNode.Attributes;
            if (rootAttrs["from"] == null)
                throw new InvalidTransferFileException();
            // A from attribute with any value other than SDS2 means the file was written in the
            // other direction.
            if (rootAttrs["from"].Value != "SDS2")
                throw new WrongWayRoundtripException();

            // check xml format version number
            if (rootAttrs["fileVersion"] != null)
            {
                // Parse throws on text that is not a number.
                m_fileVersion = int.Parse(rootAttrs["fileVersion"].Value,
                    System.Globalization.CultureInfo.InvariantCulture);
            }

            // Only versions 3 and 4 pass. For example, a file with no fileVersion keeps the
            // initial 1 and throws here.
            if (m_fileVersion != 4 && m_fileVersion != 3)
                throw new FileVersionMismatchException();

            // temporary XML nodes, children of root
            XmlNode xmlRevitNode = rootNode.FirstChild;

            // old files don't have attributes version, just tool and format
            if (xmlRevitNode.Name != "Revit")
                throw new InvalidTransferFileException();

            rootAttrs = xmlRevitNode.Attributes;
            if (rootAttrs["version"] == null)
                throw new InvalidTransferFileException();

            // Revit node
            // get project info for the doc to see if this is where
            // the info was sent from...
            XmlNode xmlRevitDocNode = xmlRevitNode.SelectSingleNode("Document");
            if (xmlRevitDocNode == null)
                throw new InvalidTransferFileException();

            // check file name if <path> is available
            XmlNode xmlRevitPathNode = xmlRevitDocNode.SelectSingleNode("Path");
            // The project check is skipped entirely when Path or its text is missing, or when it
            // names no file.
            if (xmlRevitPathNode != null)
            {
                XmlNode xmlFilePathNode = xmlRevitPathNode.FirstChild;
                if (xmlFilePathNode != null)
                {
                    // get the file name (no path)
                    m_transferProjectStr = Path.GetFileName(xmlFilePathNode.Value);
                    if (!string.IsNullOrEmpty(m_transferProjectStr))
                    {
                        // For a workshared document the central model's name is tried first, then
                        // the local file's name; a match with either passes.
                        string revitProjFileStr = string.Empty;

                        // is this a worksharing model
                        if (revitDoc.IsWorkshared)
                        {
                            // central model path
                            revitProjFileStr = Path.GetFileName(ModelPathUtils.ConvertModelPathToUserVisiblePath(
                                revitDoc.GetWorksharingCentralModelPath()));

                            // check if open project is the central model
                            if (m_transferProjectStr != revitProjFileStr)
                            {
                                // if tf project name does not match the central model name
                                // check the active (local) model name
                                revitProjFileStr = Path.GetFileName(revitDoc.PathName);
                            }
                        }
                        else
                        {
                            revitProjFileStr = Path.GetFileName(revitDoc.PathName);
                        }

                        // check if open project is the one called out by the tf file
                        if (m_transferProjectStr != revitProjFileStr)
                        {
                            // if tf project name does not match the open project
                            // inform user and exit...
                            return ImportStatus.DifferentProject;
                        }
                    }
                }
            }

            // ProjectInfo must exist but is not read any further here.
            XmlNode xmlNode = xmlRevitNode.SelectSingleNode("ProjectInfo");
            if (xmlNode == null)
                throw new InvalidTransferFileException();

            // temporary XML nodes for looking into nodes
            XmlNode xmlNodeSequence = null;
            XmlNode xmlTextNode = null;

            // Revit sequence and header data
            xmlNodeSequence = xmlRevitNode.SelectSingleNode("Sequence");
            if (xmlNodeSequence == null)
                throw new InvalidTransferFileException();

            // trap sequence errors
            xmlTextNode = xmlNodeSequence.FirstChild;
            uint docSequence = uint.Parse(xmlTextNode.Value,
                System.Globalization.CultureInfo.InvariantCulture);
            // A sequence of 0 skips both checks. Otherwise the file must be newer than the value
            // already in m_shd and not older than the stored Revit sequence; a stored 4 accepts 4
            // or higher, because the second check is strict.
            if (docSequence > 0 && docSequence <= m_shd.m_revitSequence)
                return ImportStatus.SequenceMismatch;

            m_shd.m_revitSequence = docSequence;
            if (RevitSentry.Sds2HeaderParms != null &&
                docSequence > 0 && docSequence < RevitSentry.Sds2HeaderParms.m_revitSequence)
                return ImportStatus.SequenceMismatch;

            // SDS2
            XmlNode xmlSDS2Node = rootNode.SelectSingleNode("SDS2");
            if (xmlSDS2Node == null)
                throw new InvalidTransferFileException();

            rootAttrs = xmlSDS2Node.Attributes;
            if (rootAttrs["version"] == null)
                throw new InvalidTransferFileException();
            // This version string is later checked by ConnDesignUpdate for import compatibility
            // and recorded with the imported connection maps.
            m_shd.m_version = rootAttrs["version"].Value;

            XmlNode xmlSDS2ProjNode = xmlSDS2Node.SelectSingleNode("Project");
            if (xmlSDS2ProjNode == null)
                throw new InvalidTransferFileException();

            // get job for the doc to see if this is where
            // the info was supposed to be sent to
            XmlNode xmlJobNode = xmlSDS2ProjNode.SelectSingleNode("Job");
            if (xmlJobNode == null)
                throw new InvalidTransferFileException();
            xmlTextNode = xmlJobNode.FirstChild;
            // The text child of Job holds the job name, and an empty name makes the file invalid.
            m_shd.m_job = xmlTextNode.Value;
            if (string.IsNullOrEmpty(m_shd.m_job))
                throw new InvalidTransferFileException();

            // get fab for the doc to see if this is where
            // the info was supposed to be sent to
            XmlNode xmlFabNode = xmlSDS2ProjNode.SelectSingleNode("Fab");
            if (xmlFabNode == null)
                throw new InvalidTransferFileException();
            xmlTextNode = xmlFabNode.FirstChild;
            m_shd.m_fab = xmlTextNode.Value;

            // With a stored header but no stored job, the user is asked to link the project to the
            // file's job, and No exits. A different stored job stops the import, and with no
            // stored header no job check is done.
            if (RevitSentry.Sds2HeaderParms != null)
            {
                if (string.IsNullOrEmpty(RevitSentry.Sds2HeaderParms.m_job))
                {
                    string buttonStr = string.Format(CultureInfo.CurrentCulture,
                        RevitRoundtrip.AssociateProjectWith, m_shd.m_job);
                    TaskDialogResult dialResult = TaskDialog.Show(RevitRoundtrip.Information, buttonStr,
                        TaskDialogCommonButtons.Yes | TaskDialogCommonButtons.No,
                        TaskDialogResult.Yes);
                    if (dialResult == TaskDialogResult.No) return ImportStatus.ExitPlugin;
                }
                else if (RevitSentry.Sds2HeaderParms.m_job != m_shd.m_job)
                {
                    return ImportStatus.DifferentJob;
                }
            }

            // ProjectInfo and Sequence are found as the siblings that follow the SDS2 Project
            // node, not by name search, so their order in the file matters.
            xmlNode = xmlSDS2ProjNode.NextSibling;
            if (xmlNode == null || xmlNode.Name != "ProjectInfo")
                throw new InvalidTransferFileException();

            // SDS2 sequence
            xmlNodeSequence = xmlNode.NextSibling;
            if (xmlNodeSequence == null || xmlNodeSequence.Name != "Sequence")
                throw new InvalidTransferFileException();

            // trap sequence errors
            xmlTextNode = xmlNodeSequence.FirstChild;
            uint sdsSequence = uint.Parse(xmlTextNode.Value,
                System.Globalization.CultureInfo.InvariantCulture);
            if (sdsSequence > 0 && sdsSequence <= m_shd.m_sequence)
                return ImportStatus.SequenceMismatch;

            m_shd.m_sequence = sdsSequence;
            // Unlike the Revit sequence, an SDS2 sequence equal to the stored one is rejected: a
            // stored 5 rejects 5 and accepts 6.
            if (RevitSentry.Sds2HeaderParms != null &&
                sdsSequence > 0 && sdsSequence <= RevitSentry.Sds2HeaderParms.m_sequence)
                return ImportStatus.SequenceMismatch;

            // Timestamp
            XmlNode xmlTimeStampNode = xmlSDS2Node.NextSibling;
            // Timestamp must be the element directly after SDS2.
            if (xmlTimeStampNode == null || xmlTimeStampNode.Name != "Timestamp")
                throw new InvalidTransferFileException();
            xmlTextNode = xmlTimeStampNode.FirstChild;
            // RoundtripKind keeps the time zone kind written in the text, so a trailing Z gives a
            // UTC date. This date is later passed to SetupTree.
            m_shd.m_exportDate = DateTime.Parse(xmlTextNode.Value, null,
                DateTimeStyles.RoundtripKind);

            // grab setup string
            XmlNode xmlSetup = rootNode["SetupOptions"];
            if (xmlSetup != null)
            {
                XmlNode xmlFabSetup = xmlSetup["Fab"];
                if (xmlFabSetup != null)
                {
                    // need to check the sequence before putting this away...
                    uint fabSequence = 0;
                    XmlAttributeCollection xmlAttrs = xmlFabSetup.Attributes;
                    if (xmlAttrs["sequence"] != null)
                    {
                        fabSequence = uint.Parse(xmlAttrs["sequence"].Value,
                            System.Globalization.CultureInfo.InvariantCulture);
                    }
                    // A setup with no sequence attribute, read as 0, is always taken. Otherwise it
                    // is taken when there is no stored header or when its sequence is newer than
                    // the stored SDS2 sequence; a stored 5 takes fab sequence 6 and ignores 5.
                    if (fabSequence == 0
                     || RevitSentry.Sds2HeaderParms == null
                     || fabSequence > RevitSentry.Sds2HeaderParms.m_sequence)
                    {
                        xmlTextNode = xmlFabSetup.FirstChild;
                        // The text is base64 of UTF-8 bytes, and FromBase64String throws on
                        // invalid input.
                        if (xmlTextNode != null)
                            m_fabSetupStr = Encoding.UTF8.GetString(
                                Convert.FromBase64String(xmlTextNode.Value));
                    }
                }

                XmlNode xmlJobSetup = xmlSetup["Job"];
                if (xmlJobSetup != null)
                {
                    // need to check the sequence before putting this away...
                    uint jobSequence = 0;
                    XmlAttributeCollection xmlAttrs = xmlJobSetup.Attributes;
                    if (xmlAttrs["sequence"] != null)
                    {
                        jobSequence = uint.Parse(xmlAttrs["sequence"].Value,
                            System.Globalization.CultureInfo.InvariantCulture);
                    }
                    // The same sequence rule as for the fab setup decides whether the job setup is
                    // kept.
                    if (jobSequence == 0
                     || RevitSentry.Sds2HeaderParms == null
                     || jobSequence > RevitSentry.Sds2HeaderParms.m_sequence)
                    {
                        xmlTextNode = xmlJobSetup.FirstChild;
                        if (xmlTextNode != null)
                            m_jobSetupStr = Encoding.UTF8.GetString(
                                Convert.FromBase64String(xmlTextNode.Value));
                    }
                }
            }

            // Valid is returned only after every required node was found and no mismatch was
            // detected.
            return ImportStatus.Valid;
        }
    }
}
