/*
 * Builds an XML payload describing the structural framing of the active Revit model and saves it
 * to a file the user picks. Export opens one transaction and registers it with RevitSentry. It
 * then calls BuildRevitXml, which writes header nodes (document, project info, sequences, setup
 * options, phases, material and grade lists) and hands the Model node to BuildMemberXml for one
 * Element per changed member plus deletion records. Change detection compares freshly generated
 * hashes and stored sequence parameters with RevitSentry.Sds2HeaderParms.m_revitSequence and
 * stamps RevitSentry.CurSequence onto parameters, so every build step must run inside Export's
 * transaction. Export rolls that transaction back when the user cancels or nothing needs sending,
 * and commits it only after the file is saved.
 */
using static CalreDex.BasenameFamily;
using Ionic.Zlib;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;

namespace CalreDex
{
    // This class exports the Revit XML file from the revit structural elements that can be translated into steel shapes

    internal class RevitElementToXml
    {

        /// <summary>
        /// Private so the class is never instantiated; every member here is static and is reached
        /// through the class name.
        /// </summary>
        private RevitElementToXml()
        {
            // static class - constructor not used
        }

        /// <summary>
        /// Runs one complete export. useSelected limits members to the current selection when it is
        /// non-empty, resetElements restarts numbering through RevitSentry.ResetToBeginning, and
        /// useUnmodified also sends members that have not changed. Returns Cancelled when the
        /// dialog is cancelled, the reset fails, the model has nothing new, progress is cancelled
        /// or the save dialog is dismissed, and Succeeded after the file is written and the
        /// transaction committed.
        /// </summary>
        internal static Result Export(UIApplication revitApp, bool useSelected, bool resetElements, bool useUnmodified)
        {
            UIDocument uiRevitDoc = revitApp.ActiveUIDocument;
            Autodesk.Revit.DB.Document revitDoc = uiRevitDoc.Document;

            using (Transaction trans = new Transaction(revitDoc))
            {
                // create transaction name string
                string strVal = (!resetElements) ? RevitSentry.CurSequence.ToString(CultureInfo.InvariantCulture) : "1";
                // The transaction name doubles as the key for AddTransEntry, RollbackTransEntry
                // and CommitTransEntry; for example CurSequence 7 fills the format with "7", while
                // a reset always uses "1".
                string transName = string.Format(CultureInfo.InvariantCulture, RevitRoundtrip.SyncToSds2, strVal);

                DormeNexSharedParameters dormeNexParm = RevitSentry.DormeNexParms;
                if (dormeNexParm == null)
                    dormeNexParm = new DormeNexSharedParameters();

                // map base name to family types
                List<FamilyBaseSet> baseNameMap = RevitSentry.BasenameFamilyMap.DetermineExistingFamilyBases(revitDoc);

                // if only one option then bypass dialog
                if (BaseTypeSelect.IsDialogNeeded(baseNameMap))
                {
                    // The dialog receives baseNameMap by ref and may change it; a cancel here
                    // returns before any transaction starts, so there is nothing to roll back.
                    using (BaseTypeSelect dlg = new BaseTypeSelect(revitApp.Application, ref baseNameMap, true))
                    {
                        if (dlg.ShowDialog() == DialogResult.Cancel)
                            return Result.Cancelled;
                    }

                    // save the new settings
                    RevitSentry.BasenameFamilyMap.UpdateUserFamilyList(baseNameMap);
                    // Persists the mapping only after the user accepted the dialog, so later
                    // exports bypass the dialog when IsDialogNeeded allows it.
                    RevitSentry.BasenameFamilyMap.SaveUserFamilyList();
                }

                // cdp lives for the whole export and is passed down to BuildRevitXml and the
                // member loop, which read connection data and hashes through it.
                using (ConnDesignPull cdp = new ConnDesignPull(revitDoc))
                {
                    // check if SDS2 and Conn Design are active and setup
                    bool isConnDesignActive = RevitSentry.IsConnDesignInstalled;
                    // Connection design only counts as active when it is installed and cdp reports
                    // a ProjectVersion of zero or more; a negative version leaves it off for the
                    // transaction entry.
                    if (isConnDesignActive)
                        isConnDesignActive = cdp.ProjectVersion >= 0;

                    // If the transaction cannot start, the whole export body is skipped and no
                    // file is written.
                    if (trans.Start(transName) == TransactionStatus.Started)
                    {
                        if (resetElements)
                        {
                            // Resetting happens inside the transaction, so a failed reset is
                            // undone by the rollback below together with anything it already
                            // changed.
                            if (!RevitSentry.ResetToBeginning(revitDoc))
                            {
                                trans.RollBack();
                                return Result.Cancelled;
                            }
                        }

                        // Registers this run before any element is stamped; every exit below
                        // either rolls this entry back with the transaction or commits it after
                        // the save.
                        RevitSentry.AddTransEntry(revitDoc, transName, isConnDesignActive);

                        XmlDocument xmlDoc;
                        // Failed means there were no elements or none were written; Cancelled
                        // means the progress dialog was cancelled. Both roll back, which also
                        // discards the hash and sequence stamps written during the build.
                        Result res = BuildRevitXml(uiRevitDoc, out xmlDoc, useSelected, useUnmodified, cdp);
                        if (res == Result.Failed)
                        {
                            // no elements - rollback all transactions
                            RevitSentry.RollbackTransEntry(revitDoc, transName);
                            trans.RollBack();
                            // The message is filled with the project name to tell the user the
                            // model is already current.
                            string msg = string.Format(CultureInfo.InvariantCulture, RevitRoundtrip.DocumentIsCurrent,
                                revitDoc.ProjectInformation.Name);
                            TaskDialog.Show(RevitRoundtrip.RevitToSds2, msg);
                            return Result.Cancelled;
                        }

                        if (res == Result.Cancelled)
                        {
                            // cancelled/no save selection - rollback
                            RevitSentry.RollbackTransEntry(revitDoc, transName);
                            trans.RollBack();
                            return Result.Cancelled;
                        }

                        // save the XML file as encrypted format
                        SaveFileDialog saveFileDlg = new SaveFileDialog();
                        // Offers only .xml files; FilterIndex is 1-based, so 1 selects that single
                        // filter.
                        saveFileDlg.Filter = "xml files (*.xml)|*.xml";
                        saveFileDlg.FilterIndex = 1;
                        saveFileDlg.RestoreDirectory = true;

                        // Dismissing the save dialog after the XML is built still discards the
                        // work, so no element stamps survive without a saved file.
                        if (saveFileDlg.ShowDialog() == DialogResult.Cancel)
                        {
                            RevitSentry.RollbackTransEntry(revitDoc, transName);
                            trans.RollBack();
                            return Result.Cancelled;
                        }

                        string etag = @"http://roundtrip.example/RevitRoundtrip/2011_04_25";

                        // Get file name without extension
                        string fileNameWithoutExtension = string.Empty;
                        // A workshared model takes its base name from the central model's
                        // user-visible path, so every local copy yields the same name; otherwise
                        // the document's own PathName is used.
                        if (revitDoc.IsWorkshared)
                        {
                            fileNameWithoutExtension = Path.GetFileNameWithoutExtension(ModelPathUtils.ConvertModelPathToUserVisiblePath(revitDoc.GetWorksharingCentralModelPath()));
                        }
                        else
                        {
                            fileNameWithoutExtension = Path.GetFileNameWithoutExtension(revitDoc.PathName);
                        }

                        // salts for encryption
                        byte[] salt1 = new byte[16];
                        byte[] salt2 = new byte[16];
                        // The plain xmlDoc is never saved; TwofishXmlEncrypt returns a new
                        // document built from it together with the application version name, the
                        // job, the base file name and the tag, and that result is what goes to
                        // disk.
                        XmlDocument encXmlDoc = TwofishXmlEncryption.TwofishXmlEncrypt(xmlDoc, revitDoc.Application.VersionName,
                            RevitSentry.Sds2HeaderParms.m_job, fileNameWithoutExtension, etag, salt1, salt2);

                        // Saving happens before the sequence is advanced and the transaction
                        // committed, so an exception here leaves both untouched.
                        encXmlDoc.Save(saveFileDlg.FileName);

                        // Advancing the sequence only after a successful save means the stamps
                        // written in this run carry the old CurSequence, and the next export
                        // compares against a higher value.
                        RevitSentry.IncrementSequence();

                        // Commit makes the hash, sequence and state parameter updates permanent,
                        // then the matching transaction entry is committed.
                        trans.Commit();
                        RevitSentry.CommitTransEntry(true);
                    }
                }
            }

            return Result.Succeeded;
        }

        /// <summary>
        /// Builds the whole XML document and assigns xmlDoc before returning the result of
        /// BuildMemberXml. The root carries fileVersion 3, or 4 when connection design is active.
        /// The Revit node holds document path, GUID, project info, sequence and a ConnDesign
        /// marker. A sibling node holds job, fab and its own sequence, followed by Timestamp,
        /// SetupOptions, Phases, optional material and grade lists, and finally Model.
        /// </summary>
        internal static Result BuildRevitXml(UIDocument uiRevitDoc, out XmlDocument xmlDoc, bool useSelected, bool useUnmodified, ConnDesignPull cdp)
        {
            Autodesk.Revit.DB.Document revitDoc = uiRevitDoc.Document;

            // include Conn Design
            string sds2Version = null;
            string sds2DataVersion = null;
            int fileVersion = 3;
            // The checks short-circuit, so SetupConnectionRoundTripParms is only called when
            // connection design is installed and the document is ready.
            bool isConnDesignActive = (RevitSentry.IsConnDesignInstalled && cdp.DocumentIsReady(revitDoc)
                && RevitSentry.DormeNexParms.SetupConnectionRoundTripParms(revitDoc));
            if (isConnDesignActive)
            {
                sds2Version = cdp.GetSDS2Version();
                sds2DataVersion = cdp.GetSDS2DataVersion();
                // Version 4 signals connection data; sds2Version being non-null is also the gate
                // used below for the material and grade lists and for member connection output.
                fileVersion = 4;
            }

            xmlDoc = new XmlDocument();

            XmlElement xmlRevitIntEl;
            // LoadXml creates the declaration and root in one step; with connection design active
            // the root reads RevitIntegration from='Revit' fileVersion='4'.
            xmlDoc.LoadXml("<?xml version='1.0' ?><RevitIntegration from='Revit' fileVersion='" +
                fileVersion.ToString(CultureInfo.InvariantCulture) + "'></RevitIntegration>");
            xmlRevitIntEl = xmlDoc.DocumentElement;

            XmlElement revitEl = xmlDoc.CreateElement("Revit");
            revitEl.SetAttribute("version", revitDoc.Application.VersionNumber);
            XmlNode revitNode = xmlRevitIntEl.AppendChild(revitEl);

            XmlElement docEl = xmlDoc.CreateElement("Document");
            XmlNode docNode = revitNode.AppendChild(docEl);

            XmlElement pathEl = xmlDoc.CreateElement("Path");
            String revitPath;
            // Path choice falls back in order: central server path for workshared models, then the
            // local PathName, then the document Title for a model that has never been saved.
            if (revitDoc.IsWorkshared)
            {
                revitPath = revitDoc.GetWorksharingCentralModelPath().CentralServerPath;
                if (string.IsNullOrEmpty(revitPath))
                {
                    revitPath = revitDoc.PathName;
                }
            }
            else
            {
                revitPath = revitDoc.PathName;
            }
            if (string.IsNullOrEmpty(revitPath))
                revitPath = revitDoc.Title;
            XmlText pathText = xmlDoc.CreateTextNode(revitPath);
            docNode.AppendChild(pathEl);
            // The Path element was just appended, so LastChild is that element and the text lands
            // inside it; the same append-then-LastChild pattern builds every text element in this
            // file.
            docNode.LastChild.AppendChild(pathText);

            XmlElement guidEl = xmlDoc.CreateElement("GUID");
            // The document GUID comes from the stored header parameters rather than from Revit
            // itself.
            XmlText guidText = xmlDoc.CreateTextNode(RevitSentry.Sds2HeaderParms.m_docGuid.ToString());
            docNode.AppendChild(guidEl);
            docNode.LastChild.AppendChild(guidText);

            XmlElement projInfoEl = xmlDoc.CreateElement("ProjectInfo");
            XmlNode projInfoNode = docNode.AppendChild(projInfoEl);

            // export ProjectInfo address
            Autodesk.Revit.DB.ProjectInfo projInfo = revitDoc.ProjectInformation;

            XmlElement addressEl = xmlDoc.CreateElement("Address");
            // Each ProjectInfo child reuses addressEl and textNode; the element names, not the
            // variable names, identify Address, ClientName, Name, IssueDate and Status.
            XmlText textNode = xmlDoc.CreateTextNode(projInfo.Address);
            projInfoNode.AppendChild(addressEl);
            projInfoNode.LastChild.AppendChild(textNode);

            addressEl = xmlDoc.CreateElement("ClientName");
            textNode = xmlDoc.CreateTextNode(projInfo.ClientName);
            projInfoNode.AppendChild(addressEl);
            projInfoNode.LastChild.AppendChild(textNode);

            addressEl = xmlDoc.CreateElement("Name");
            textNode = xmlDoc.CreateTextNode(projInfo.Name);
            projInfoNode.AppendChild(addressEl);
            projInfoNode.LastChild.AppendChild(textNode);

            addressEl = xmlDoc.CreateElement("IssueDate");
            textNode = xmlDoc.CreateTextNode(projInfo.IssueDate);
            projInfoNode.AppendChild(addressEl);
            projInfoNode.LastChild.AppendChild(textNode);

            addressEl = xmlDoc.CreateElement("Status");
            textNode = xmlDoc.CreateTextNode(projInfo.Status);
            projInfoNode.AppendChild(addressEl);
            projInfoNode.LastChild.AppendChild(textNode);

            XmlElement seqEl = xmlDoc.CreateElement("Sequence");
            // This Sequence under the Revit node is the current Revit sequence; a second Sequence
            // under the SDS2 node below carries the header's own m_sequence.
            textNode = xmlDoc.CreateTextNode(RevitSentry.CurSequence.ToString(CultureInfo.InvariantCulture));
            revitNode.AppendChild(seqEl);
            revitNode.LastChild.AppendChild(textNode);

            XmlElement connDesignEl = xmlDoc.CreateElement("ConnDesign");
            // The ConnDesign marker always reports version 4, whether or not connection design is
            // active for this export.
            connDesignEl.SetAttribute("version", 4.ToString(CultureInfo.InvariantCulture));
            revitNode.AppendChild(connDesignEl);

            XmlElement sds2El = xmlDoc.CreateElement("SDS2");
            sds2El.SetAttribute("version", sds2Version);
            sds2El.SetAttribute("data_version", sds2DataVersion);
            XmlNode sds2Node = xmlRevitIntEl.AppendChild(sds2El);

            XmlElement projectEl = xmlDoc.CreateElement("Project");
            XmlNode projectNode = sds2Node.AppendChild(projectEl);

            XmlElement jobEl = xmlDoc.CreateElement("Job");
            textNode = xmlDoc.CreateTextNode(RevitSentry.Sds2HeaderParms.m_job);
            projectNode.AppendChild(jobEl);
            projectNode.LastChild.AppendChild(textNode);

            XmlElement fabEl = xmlDoc.CreateElement("Fab");
            textNode = xmlDoc.CreateTextNode(RevitSentry.Sds2HeaderParms.m_fab);
            projectNode.AppendChild(fabEl);
            projectNode.LastChild.AppendChild(textNode);

            XmlElement jfSeqEl = xmlDoc.CreateElement("Sequence");
            textNode = xmlDoc.CreateTextNode(RevitSentry.Sds2HeaderParms.m_sequence.ToString(CultureInfo.InvariantCulture));
            sds2Node.AppendChild(jfSeqEl);
            sds2Node.LastChild.AppendChild(textNode);

            XmlElement timeEl = xmlDoc.CreateElement("Timestamp");
            // The round-trip "O" format records local time with its UTC offset and
            // culture-independent digits.
            textNode = xmlDoc.CreateTextNode(DateTime.Now.ToString("O", CultureInfo.InvariantCulture));
            xmlRevitIntEl.AppendChild(timeEl);
            xmlRevitIntEl.LastChild.AppendChild(textNode);

            // export Job and Fab Setup Options to XML
            ExportJobFabSetup(revitDoc, xmlDoc, xmlRevitIntEl, cdp);

            // export phases to XML
            XmlElement phasesEl = xmlDoc.CreateElement("Phases");
            // Phases are listed at root level in the order Revit's PhaseArray enumerates them.
            XmlNode phasesNode = xmlRevitIntEl.AppendChild(phasesEl);

            PhaseArray phaseArray = revitDoc.Phases;
            XmlAttribute phaseGuid = null;
            foreach (Phase phase in phaseArray)
            {
                XmlElement phaseEl = xmlDoc.CreateElement("Phase");
                textNode = xmlDoc.CreateTextNode(phase.Name);
                phaseGuid = xmlDoc.CreateAttribute("GUID");
                // Each Phase element has the phase name as text and its UniqueId as a GUID
                // attribute, so member Phase entries can be matched by name to this list.
                phaseGuid.Value = phase.UniqueId;
                phaseEl.Attributes.Append(phaseGuid);
                phasesNode.AppendChild(phaseEl);
                phasesNode.LastChild.AppendChild(textNode);
            }

            if (sds2Version != null)
            {
                // Only reached when connection design supplied a version; material file names are
                // listed in the order GetMtrlFileList returns them.
                List<string> mtrlList = cdp.GetMtrlFileList();

                XmlElement mtrlEl = xmlDoc.CreateElement("ConnDesignMtrlList");
                xmlRevitIntEl.AppendChild(mtrlEl);
                for (int mtrlIndex = 0; mtrlIndex < mtrlList.Count; mtrlIndex++)
                {
                    XmlElement mtrlItemEl = xmlDoc.CreateElement("MtrlItem");
                    // Indexes are 1-based positions in the list, so the third material file gets
                    // Index "3".
                    mtrlItemEl.SetAttribute("Index", (mtrlIndex + 1).ToString(CultureInfo.InvariantCulture));
                    mtrlItemEl.SetAttribute("Name", mtrlList[mtrlIndex]);
                    mtrlEl.AppendChild(mtrlItemEl);
                }

                var gradeMap = cdp.GetGradeMapping();
                XmlElement gradeMapEl = xmlDoc.CreateElement("ConnDesignGradeMap");
                xmlRevitIntEl.AppendChild(gradeMapEl);
                foreach (var gradeEntry in gradeMap)
                {
                    // Grade map entries whose element id does not resolve to a Material are
                    // skipped; Index comes from the map key, not the position, so gaps can appear.
                    Material gradeValue = revitDoc.GetElement(gradeEntry.Value) as Material;
                    if (gradeValue != null)
                    {
                        XmlElement gradeItemEl = xmlDoc.CreateElement("GradeItem");
                        gradeItemEl.SetAttribute("Index", gradeEntry.Key.ToString(CultureInfo.InvariantCulture));
                        gradeItemEl.SetAttribute("Name", gradeValue.Name);
                        StructuralMember.SetGradeAttributes(gradeItemEl, gradeValue);
                        gradeMapEl.AppendChild(gradeItemEl);
                    }
                }
            }

            // now generate the Revit model size, arrayed by framing types in the XML file
            XmlElement modelEl = xmlDoc.CreateElement("Model");

            // Add the model rounding factor
            FormatOptions modelFormat = revitDoc.GetUnits().GetFormatOptions(SpecTypeId.Length);
            XmlAttribute modelProp = xmlDoc.CreateAttribute("rounding");
            // Accuracy is scaled by 12 and written with "R" so it parses back exactly; an Accuracy
            // of 0.0625 becomes 0.75.
            modelProp.Value = (modelFormat.Accuracy * 12.0).ToString("R", NumberFormatInfo.InvariantInfo);
            modelEl.Attributes.Append(modelProp);

            // Add the model default units
            ForgeTypeId unitTypeId = modelFormat.GetUnitTypeId();
            // Only centimeters, meters, millimeters and meters-with-centimeters count as metric;
            // any other length unit, such as decimeters or feet and inches, is reported as
            // imperial.
            string modelUnits = (unitTypeId == UnitTypeId.Centimeters || unitTypeId == UnitTypeId.Meters || unitTypeId == UnitTypeId.Millimeters
                || unitTypeId == UnitTypeId.MetersCentimeters) ? "metric" : "imperial";
            modelProp = xmlDoc.CreateAttribute("units");
            modelProp.Value = modelUnits;
            modelEl.Attributes.Append(modelProp);

            // BuildMemberXml appends every member and deletion Element under this node; connection
            // data is included only when sds2Version was found.
            XmlNode modelNode = xmlRevitIntEl.AppendChild(modelEl);

            // construct Structural Members
            return BuildMemberXml(uiRevitDoc, xmlDoc, modelNode, useSelected, (null != sds2Version), useUnmodified, cdp);
        }

        /// <summary>
        /// Splits setupStr on either '\n' or '\r', drops empty lines and lines starting with any
        /// prefix in prefixArray (ordinal, case-sensitive), rejoins the rest with '\n', appends
        /// "EOF\n" and returns the UTF-8 bytes as Base64. Text after the last delimiter is not
        /// copied. For example "a=1\r\nabm.x=2\n" with the fab list keeps "a=1\n" and encodes
        /// "a=1\nEOF\n".
        /// </summary>
        private static string ReduceSetupString(string setupStr, string[] prefixArray)
        {
            // Half the input length is only an initial capacity guess; the builder grows as
            // needed.
            StringBuilder builder = new StringBuilder(setupStr.Length / 2);

            const char eolDelimiter = '\n';

            int startPos = 0;
            // Either line ending is accepted, so "\r\n" yields an empty slice between the two
            // characters, which the empty check then skips.
            int eolPos = setupStr.IndexOfAny(new char[] { eolDelimiter, '\r' });
            while (-1 != eolPos)
            {
                string setupLine = setupStr.Substring(startPos, eolPos - startPos);
                if (!string.IsNullOrEmpty(setupLine))
                {
                    bool should_copy = true;
                    foreach (string prefix in prefixArray)
                    {
                        // The first matching prefix excludes the line; for example "dim.scale=1"
                        // is dropped by "dim." while "dims=1" is kept.
                        if (setupLine.StartsWith(prefix, StringComparison.Ordinal))
                        {
                            should_copy = false;
                            break;
                        }
                    }
                    if (should_copy)
                    {
                        builder.Append(setupLine);
                        builder.Append(eolDelimiter);
                    }
                }
                // Moving one past the delimiter lets the next search start on the following
                // character, whether it was '\r' or '\n'.
                startPos = eolPos + 1;
                eolPos = setupStr.IndexOfAny(new char[] { eolDelimiter, '\r' }, startPos);
            }
            builder.Append("EOF\n");
            // InsertLineBreaks wraps the Base64 text every 76 characters, so the XML text node
            // spans several lines.
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(builder.ToString()), Base64FormattingOptions.InsertLineBreaks);
        }

        internal static string ReduceFabSetupString(string setupStr)
        {
            // Uses the fab exclusion list; the result is Base64, so it also feeds GenerateHash for
            // change detection.
            return ReduceSetupString(setupStr, s_FabExclusionPrefixes);
        }

        internal static string ReduceJobSetupString(string setupStr)
        {
            // Uses the job exclusion list; otherwise identical to the fab reduction.
            return ReduceSetupString(setupStr, s_JobExclusionPrefixes);
        }

        /// <summary>
        /// Setup keys whose lines are left out of the exported fab setup; entries ending in "["
        /// match indexed keys and entries ending in "." match dotted key groups, and "pcmk_"
        /// matches any key with that start.
        /// </summary>
        private static string[] s_FabExclusionPrefixes = new string[]
        {
            "abm.",
            "abm_hdr[",
            "abm_layout.",
            "auto_pcmk.",
            "auto_sel.",
            "avail_beam[",
            "avail_col[",
            "avail_brace[",
            "avail_joist[",
            "bill_mtrl.",
            "bom_hdr[",
            "clip_marks[",
            "cosmetics.",
            "crane.",
            "diagram_viewer_options.",
            "dim.",
            "dxf.",
            "end_pl_pcmk[",
            "evu_dtl.",
            "fabtrol.",
            "kiss.",
            "mtrl_marks.",
            "pcmk_",
            "pen_data[",
            "shear_pl_pcmk[",
            "std_end_pl_pcmk[",
            "std_shear_pl_pcmk[",
        };

        /// <summary>
        /// Setup keys left out of the exported job setup, matched the same way as the fab list.
        /// </summary>
        private static string[] s_JobExclusionPrefixes = new string[]
        {
            "area_beam.",
            "area_col.",
            "ead_design.",
            "kiss_info.",
            "named_colors[",
            "modeling_colors.",
            "rebar.",
            "seq_info[",
            "zone_info[",
        };

        /// <summary>
        /// Writes a SetupOptions node only when cdp exposes a project-info storage schema; the node
        /// is appended even if neither setup is then written. Each of the fab ("DD_fsetup") and job
        /// ("DD_jsetup") blobs is reduced, hashed and compared with hash and sequence parameters on
        /// ProjectInformation. A changed or missing hash restamps the hash and CurSequence in a
        /// subtransaction. The blob is written when it changed, when no hash parameter exists, or
        /// when its stored sequence is newer than the last sync.
        /// </summary>
        private static void ExportJobFabSetup(Autodesk.Revit.DB.Document revitDoc, XmlDocument xmlDoc, XmlNode parentNode, ConnDesignPull cdp)
        {
            if (cdp != null && null != cdp.StorageSchemaForProjectInfo)
            {
                XmlElement setupOptionsEl = xmlDoc.CreateElement("SetupOptions");
                XmlNode setupOptionsNode = parentNode.AppendChild(setupOptionsEl);

                ////////////////////////////////
                // Fab Setup
                ////////////////////////////////
                string setupStr = cdp.GetData<string>(revitDoc, "DD_fsetup", "");
                if (!string.IsNullOrEmpty(setupStr))
                {
                    string reducedSetupStr = ReduceFabSetupString(setupStr);
                    if (reducedSetupStr.Length > 0)
                    {
                        Parameter seqParam = revitDoc.ProjectInformation.get_Parameter(RevitSentry.DormeNexParms.Sds2FsetupSeq);
                        // A missing sequence parameter forces output; otherwise output is forced
                        // when the stored sequence is newer than the last sync, e.g. stored 5 with
                        // last sync 4, even if the hash still matches.
                        bool doWriteNode = (null == seqParam || seqParam.AsInteger() > RevitSentry.Sds2HeaderParms.m_revitSequence);

                        string hashStr = StructuralMember.GenerateHash(reducedSetupStr);
                        Parameter hashParam = revitDoc.ProjectInformation.get_Parameter(RevitSentry.DormeNexParms.Sds2FsetupHash);
                        if (null == hashParam)
                        {
                            doWriteNode = true;
                        }
                        else
                        {
                            // An empty or different stored hash means the reduced setup changed;
                            // the SubTransaction nests inside Export's transaction, so a later
                            // rollback undoes this update too.
                            if (string.IsNullOrEmpty(hashParam.AsString()) || hashParam.AsString() != hashStr)
                            {
                                using (SubTransaction subTrans = new SubTransaction(revitDoc))
                                {
                                    if (subTrans.Start() == TransactionStatus.Started)
                                    {
                                        hashParam.Set(hashStr);
                                        if (null != seqParam)
                                        {
                                            seqParam.Set((int)RevitSentry.CurSequence);
                                        }
                                        subTrans.Commit();
                                    }
                                }
                                doWriteNode = true;
                            }
                        }

                        if (doWriteNode)
                        {
                            XmlElement setupNode = xmlDoc.CreateElement("Fab");
                            if (null != seqParam)
                            {
                                XmlAttribute setupSeqAttr = xmlDoc.CreateAttribute("sequence");
                                // The sequence is read after any update above, so a just-changed
                                // setup reports CurSequence rather than its old value.
                                setupSeqAttr.Value = seqParam.AsInteger().ToString(CultureInfo.InvariantCulture);
                                setupNode.Attributes.Append(setupSeqAttr);
                            }
                            XmlText setupText = xmlDoc.CreateTextNode(reducedSetupStr);
                            setupOptionsNode.AppendChild(setupNode);
                            setupOptionsNode.LastChild.AppendChild(setupText);
                        }
                    }
                }

                ////////////////////////////////
                // Job Setup
                ////////////////////////////////
                setupStr = cdp.GetData<string>(revitDoc, "DD_jsetup", "");
                // The job setup repeats the fab steps with the job parameter definitions and a Job
                // node.
                if (!string.IsNullOrEmpty(setupStr))
                {
                    string reducedSetupStr = ReduceJobSetupString(setupStr);
                    if (reducedSetupStr.Length > 0)
                    {
                        Parameter seqParam = revitDoc.ProjectInformation.get_Parameter(RevitSentry.DormeNexParms.Sds2JsetupSeq);
                        bool doWriteNode = (null == seqParam || seqParam.AsInteger() > RevitSentry.Sds2HeaderParms.m_revitSequence);

                        string hashStr = StructuralMember.GenerateHash(reducedSetupStr);
                        Parameter hashParam = revitDoc.ProjectInformation.get_Parameter(RevitSentry.DormeNexParms.Sds2JsetupHash);
                        if (null == hashParam)
                        {
                            doWriteNode = true;
                        }
                        else
                        {
                            if (string.IsNullOrEmpty(hashParam.AsString()) || hashParam.AsString() != hashStr)
                            {
                                using (SubTransaction subTrans = new SubTransaction(revitDoc))
                                {
                                    if (subTrans.Start() == TransactionStatus.Started)
                                    {
                                        hashParam.Set(hashStr);
                                        if (null != seqParam)
                                        {
                                            // Stamps the current sequence so the next export's
                                            // comparison against m_revitSequence sees this change.
                                            seqParam.Set((int)RevitSentry.CurSequence);
                                        }
                                        subTrans.Commit();
                                    }
                                }
                                doWriteNode = true;
                            }
                        }

                        if (doWriteNode)
                        {
                            XmlElement setupNode = xmlDoc.CreateElement("Job");
                            if (null != seqParam)
                            {
                                XmlAttribute setupSeqAttr = xmlDoc.CreateAttribute("sequence");
                                setupSeqAttr.Value = seqParam.AsInteger().ToString(CultureInfo.InvariantCulture);
                                setupNode.Attributes.Append(setupSeqAttr);
                            }
                            XmlText setupText = xmlDoc.CreateTextNode(reducedSetupStr);
                            setupOptionsNode.AppendChild(setupNode);
                            setupOptionsNode.LastChild.AppendChild(setupText);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Decides how a member changed since the last sync and returns its stored sequence, or 0
        /// when the sequence parameter is missing. An absent or empty stored hash gives Added and a
        /// different hash gives Modified. A matching hash with a sequence above m_revitSequence
        /// gives Modified, or the stored state when it lies after None up to Guided. Only Added and
        /// Modified restamp the hash and CurSequence. E.g. last sync 4, stored sequence 5, same
        /// hash, stored state Guided: nothing is restamped and 5 is returned.
        /// </summary>
        private static int GetMainSequence(Autodesk.Revit.DB.Document revitDoc, FamilyInstance member, Definition seqDef, Definition hashDef, Definition stateDef, ref DDChangeState changeState)
        {
            // Reset first so the early return for a missing sequence parameter reports None.
            changeState = DDChangeState.None;

            // find the sequence parameter
            Parameter seqParam = member.get_Parameter(seqDef);
            if (null == seqParam)
                return 0; // internal failure, don't export this member

            // compare generated hash against the stored value
            string genHash = StructuralMember.GenerateHash(member);
            // A missing hash parameter still yields Added; the ?.Set below then skips the hash,
            // and only the sequence is stamped.
            Parameter hashParam = member.get_Parameter(hashDef);
            if (null == hashParam || string.IsNullOrEmpty(hashParam.AsString()))
                changeState = DDChangeState.Added;
            else if (genHash != hashParam.AsString())
                changeState = DDChangeState.Modified;

            // if it appears unmodified by the hash, then check the sequence param
            if (changeState == DDChangeState.None && seqParam.AsInteger() > RevitSentry.Sds2HeaderParms.m_revitSequence)
            {
                changeState = DDChangeState.Modified;
                if (null != stateDef)
                {
                    Parameter stateParam = member.get_Parameter(stateDef);
                    if (null != stateParam)
                    {
                        DDChangeState paramVal = (DDChangeState)(stateParam.AsInteger());
                        // Only the stored state refines the result; a value outside this range
                        // leaves Modified in place.
                        if (paramVal > DDChangeState.None && paramVal <= DDChangeState.Guided)
                            changeState = paramVal;
                    }
                }
            }

            if (changeState == DDChangeState.Added || changeState == DDChangeState.Modified)
            {
                // set the new hash and storage seq number
                using (SubTransaction subTrans = new SubTransaction(revitDoc))
                {
                    if (subTrans.Start() == TransactionStatus.Started)
                    {
                        hashParam?.Set(genHash);
                        seqParam.Set((int)RevitSentry.CurSequence);
                        subTrans.Commit();
                    }
                }
            }

            // Read after the possible Set, so an Added or Modified member returns CurSequence.
            return seqParam.AsInteger();
        }

        /// <summary>
        /// Numeric values match the end indexes passed to ComputeConnectionHash and
        /// GetConnectionFor: 0 for the left end and 1 for the right.
        /// </summary>
        private enum EndDef
        {
            Left = 0,
            Right = 1,
        }

        /// <summary>
        /// Same detection as GetMainSequence, for one connection end and without the stored-state
        /// refinement. The hash comes from the member options string and that end's part number
        /// parameter through cdp. A missing sequence parameter returns 0, which BuildMemberXml
        /// compares against m_revitSequence when deciding whether the end rose.
        /// </summary>
        private static int GetConnSequence(Autodesk.Revit.DB.Document revitDoc, FamilyInstance member, string memOpStr, ConnDesignPull cdp, EndDef end)
        {
            DDChangeState changeState = DDChangeState.None;

            // find the sequence parameter
            Parameter seqParam = member.get_Parameter(end == EndDef.Left ? RevitSentry.DormeNexParms.ConnLeftSeqDef : RevitSentry.DormeNexParms.ConnRightSeqDef);
            if (null == seqParam)
                return 0; // internal failure, don't export this member

            // determine connection hash
            string partNumStr = null;
            // partNumStr stays null when the end's part parameter is missing; that null is passed
            // to ComputeConnectionHash.
            Parameter partParam = member.get_Parameter(end == EndDef.Left ? RevitSentry.DormeNexParms.ConnLeftDef : RevitSentry.DormeNexParms.ConnRightDef);
            if (null != partParam)
                partNumStr = partParam.AsString();

            // Passes 0 for the left end and 1 for the right, matching the EndDef values.
            string genHash = cdp.ComputeConnectionHash(memOpStr, partNumStr, end == EndDef.Left ? 0 : 1);

            // compare generated hash against the stored value
            Parameter hashParam = member.get_Parameter(end == EndDef.Left ? RevitSentry.DormeNexParms.ConnLeftHashDef : RevitSentry.DormeNexParms.ConnRightHashDef);
            if (null == hashParam || string.IsNullOrEmpty(hashParam.AsString()))
                changeState = DDChangeState.Added;
            else if (genHash != hashParam.AsString())
                changeState = DDChangeState.Modified;

            // if it appears unmodified by the hash, then check the sequence param
            if (changeState == DDChangeState.None && seqParam.AsInteger() > RevitSentry.Sds2HeaderParms.m_revitSequence)
            {
                changeState = DDChangeState.Modified;
            }

            if (changeState == DDChangeState.Added || changeState == DDChangeState.Modified)
            {
                // set the new hash and storage seq number
                using (SubTransaction subTrans = new SubTransaction(revitDoc))
                {
                    if (subTrans.Start() == TransactionStatus.Started)
                    {
                        hashParam?.Set(genHash);
                        seqParam.Set((int)RevitSentry.CurSequence);
                        subTrans.Commit();
                    }
                }
            }

            // Returns CurSequence after a restamp; otherwise it returns the stored value.
            return seqParam.AsInteger();
        }

        /// <summary>
        /// Walks the structural elements from GetStructuralFilter and writes an Element under
        /// modelNode for each member that passes the selection, family, change and error checks,
        /// then appends deleted members recorded since the last sync. Returns Failed when there is
        /// nothing to scan or nothing was written, and Cancelled as soon as the progress form
        /// reports a cancel. Parameter stamps written along the way depend on Export's rollback
        /// when the result is not Succeeded.
        /// </summary>
        private static Result BuildMemberXml(UIDocument uiRevitDoc, XmlDocument xmlDoc, XmlNode modelNode, bool useSelected, bool includeConnDesign, bool useUnmodified, ConnDesignPull cdp)
        {
            // get all Structural Members
            FilteredElementCollector filter = StructuralMember.GetStructuralFilter(uiRevitDoc.Document);
            IList<Element> memberList = filter.ToElements();
            List<RevitSentry.DeleteItem> deletedSet = RevitSentry.GetDeletedSet();
            // The progress total counts every member and every deleted item, including ones
            // skipped later; adjustedCount tracks only what is actually written.
            int totalCount = deletedSet.Count + memberList.Count;
            if (0 == totalCount)
                return Result.Failed;

            int adjustedCount = 0; // may not include all calculated count
            int batchCount = 1;

            ProgressForm progressForm = new ProgressForm(totalCount);
            progressForm.Label = string.Format(RevitRoundtrip.ElemTransferToSds2, adjustedCount.ToString());
            progressForm.ShowModeless();

            // The selection is read once before the loop; it only filters when useSelected is set
            // and the selection is non-empty, so an empty selection exports the whole model.
            var uiSelIds = uiRevitDoc.Selection.GetElementIds();
            foreach (Element element in memberList)
            {
                // UpdateCount returning true means the user cancelled; returning Cancelled makes
                // Export roll back all stamps made so far.
                if (progressForm.UpdateCount(batchCount++))
                    return Result.Cancelled;

                if (uiSelIds.Count > 0 && useSelected && !uiSelIds.Contains(element.Id))
                    continue; // skip, not in selection set

                if (!(element is FamilyInstance))
                    continue; // skip, ignore non-family instances

                FamilyInstance familyInstance = element as FamilyInstance;
                BaseItem baseMaterialName = RevitSentry.BasenameFamilyMap.GetBaseMaterialName(uiRevitDoc.Document, familyInstance.Symbol);
                // Members whose type has no base material mapping, and in-place families, are not
                // exported.
                if (null == baseMaterialName || familyInstance.Symbol.Family.IsInPlace)
                    continue; // skip

                // Remember if this element is being exported from Model Line elements - members with those types do not
                // require a connection design to export their data elements and attributes properly
                bool isLineType = baseMaterialName.baseItem.Name == "Series Bar Joist";
                DDChangeState memberState = DDChangeState.None;
                int mainMemberSeq = 0;
                try
                {
                    // Hash and sequence stamps happen here, before the unmodified check, so an
                    // Added or Modified member is restamped even if later steps skip it.
                    mainMemberSeq = GetMainSequence(uiRevitDoc.Document, familyInstance, RevitSentry.DormeNexParms.RevitSeqDef,
                        RevitSentry.DormeNexParms.Sds2HashDef, RevitSentry.DormeNexParms.RevitStateDef, ref memberState);
                }
                catch (ArgumentsInconsistentException)
                {
                    // Elements that raise ArgumentsInconsistentException while being hashed are
                    // left out.
                    continue;   // skip, this element has inconsistent argument values
                }

                int connLeftSeq = 0;
                int connRightSeq = 0;
                // Connection ends are only evaluated when connection data is included and the
                // member is not the joist line type; otherwise both stay 0.
                if (includeConnDesign && !isLineType)
                {
                    string memOpStr = cdp.GetData<string>(familyInstance, "MemberOptions", null);
                    connLeftSeq = GetConnSequence(uiRevitDoc.Document, familyInstance, memOpStr, cdp, EndDef.Left);
                    connRightSeq = GetConnSequence(uiRevitDoc.Document, familyInstance, memOpStr, cdp, EndDef.Right);
                }

                // determine if the member is unmodified and skip if not using unmodified
                bool connLeftRose = connLeftSeq > RevitSentry.Sds2HeaderParms.m_revitSequence;
                // An end "rose" when its sequence is newer than the last sync.
                bool connRightRose = connRightSeq > RevitSentry.Sds2HeaderParms.m_revitSequence;
                // Unchanged members are omitted unless useUnmodified is set; then they are sent as
                // "unmodified" and, except for line types, both connection ends are treated as
                // changed so the full connection design goes out when it is included.
                if (memberState == DDChangeState.None && !connLeftRose && !connRightRose)
                {
                    if (!useUnmodified)
                        continue;
                    // overload meaing to force synching instead of omitting into the payload
                    memberState = DDChangeState.Unmodified;
                    connLeftRose = connRightRose = !isLineType && includeConnDesign;
                }

                // Counts written elements; the label shows this count rather than the scan
                // position.
                adjustedCount++;
                progressForm.Label = string.Format(RevitRoundtrip.ElemTransferToSds2, adjustedCount.ToString());

                // if state was inferred from param or hash, save it cleanly to model for next detect
                if (memberState != DDChangeState.Unmodified)
                {
                    // The state is written directly into Export's transaction, not a
                    // subtransaction, so the next export's GetMainSequence can read it back.
                    Parameter stateParam = familyInstance.get_Parameter(RevitSentry.DormeNexParms.RevitStateDef);
                    if (null != stateParam)
                        stateParam.Set((int)memberState);
                }

                XmlElement elementEl = xmlDoc.CreateElement("Element");
                XmlAttribute typeAttr = xmlDoc.CreateAttribute("type");
                typeAttr.Value = "member";
                elementEl.Attributes.Append(typeAttr);

                XmlAttribute memberStateAttr = xmlDoc.CreateAttribute("state");
                // Guided is upgraded to "modified" when connection data is included and either end
                // rose; it may be set back to "guided" below if no connection data is actually
                // written.
                switch (memberState)
                {
                    case DDChangeState.Added:
                        memberStateAttr.Value = "added";
                        break;
                    case DDChangeState.Guided:
                        memberStateAttr.Value = (connLeftRose || connRightRose) && includeConnDesign ? "modified" : "guided";
                        break;
                    case DDChangeState.Unmodified:
                        memberStateAttr.Value = "unmodified";
                        break;
                    default: // DDChangeState.Modified:
                        memberStateAttr.Value = "modified";
                        break;
                }
                elementEl.Attributes.Append(memberStateAttr);


                XmlNode elementNode = modelNode.AppendChild(elementEl);

                XmlElement uniqueIdEl = xmlDoc.CreateElement("UniqueID");
                XmlText uniqueIdText = xmlDoc.CreateTextNode(familyInstance.UniqueId);
                elementNode.AppendChild(uniqueIdEl);
                elementNode.LastChild.AppendChild(uniqueIdText);

                // export member unique ID
                XmlElement sds2IdEl = xmlDoc.CreateElement("SDS2_GUID");
                elementNode.AppendChild(sds2IdEl);
                Parameter memberGuidParm = familyInstance.get_Parameter(RevitSentry.DormeNexParms.Sds2GuidDef);
                // The SDS2_GUID element is always appended; it stays empty when the parameter is
                // missing or has no string value.
                if (null != memberGuidParm && memberGuidParm.AsString() != null)
                {
                    XmlText memberGuidText = xmlDoc.CreateTextNode(memberGuidParm.AsString());
                    elementNode.LastChild.AppendChild(memberGuidText);
                }

                // The member's sequence is the largest of its main sequence and any end that rose:
                // with last sync 6, main 5, left 7 and right 3, it is 7.
                int memberSeq = mainMemberSeq;
                if (includeConnDesign)
                {
                    if (connLeftRose && memberSeq < connLeftSeq)
                        memberSeq = connLeftSeq;
                    if (connRightRose && memberSeq < connRightSeq)
                        memberSeq = connRightSeq;
                }

                XmlElement seqEl = xmlDoc.CreateElement("Sequence");
                XmlText seqText = xmlDoc.CreateTextNode(memberSeq.ToString());
                elementNode.AppendChild(seqEl);
                elementNode.LastChild.AppendChild(seqText);


                // Guided members skip geometry and member details unless useUnmodified is set;
                // every other state always includes them.
                if (memberState != DDChangeState.Guided || useUnmodified)
                {
                    // export work point (a yellow point for newly placed framing or a placement line for drafted framing
                    // found at beginning of every framing member)

                    XmlElement workPointEl = xmlDoc.CreateElement("WorkPoint");
                    XmlNode workPointNode = elementNode.AppendChild(workPointEl);

                    // ...get end points of the rectangle that will represent this framing member
                    StructuralMember.WorkCurve workCurve = StructuralMember.GetWorkCurve(familyInstance, includeConnDesign);
                    // determine if this member is a column early, so that the end points can be swapped
                    bool isColumn = (familyInstance.StructuralType == Autodesk.Revit.DB.Structure.StructuralType.Column);
                    string firstSideName = (isColumn ? "Bottom" : "Left");
                    // Columns label endpoint 0 as Bottom and endpoint 1 as Top; every other member
                    // uses Left and Right.
                    string secondSideName = (isColumn ? "Top" : "Right");

                    // build rotation relative to work plane
                    double rotRadians = StructuralMember.GetRotation(familyInstance);

                    // create first side end point element with point coordinates
                    XmlElement firstSideEl = xmlDoc.CreateElement(firstSideName);

                    // Revit's internal lengths are in feet and are scaled by 12 to inches; an X of
                    // 10.5 is written as 126.
                    XYZ startPt = workCurve.workCurve.GetEndPoint(0) * 12.0;
                    XmlAttribute ptProp;
                    ptProp = xmlDoc.CreateAttribute("x");
                    ptProp.Value = startPt.X.ToString("R",NumberFormatInfo.InvariantInfo);
                    firstSideEl.Attributes.Append(ptProp);
                    ptProp = xmlDoc.CreateAttribute("y");
                    ptProp.Value = startPt.Y.ToString("R", NumberFormatInfo.InvariantInfo);
                    firstSideEl.Attributes.Append(ptProp);
                    ptProp = xmlDoc.CreateAttribute("z");
                    ptProp.Value = startPt.Z.ToString("R", NumberFormatInfo.InvariantInfo);
                    firstSideEl.Attributes.Append(ptProp);

                    workPointNode.AppendChild(firstSideEl);

                    // create second side end point element with point coordinates
                    XmlElement secondSideEl = xmlDoc.CreateElement(secondSideName);

                    XYZ endPt = workCurve.workCurve.GetEndPoint(1) * 12.0;
                    ptProp = xmlDoc.CreateAttribute("x");
                    ptProp.Value = endPt.X.ToString("R", NumberFormatInfo.InvariantInfo);
                    secondSideEl.Attributes.Append(ptProp);
                    ptProp = xmlDoc.CreateAttribute("y");
                    ptProp.Value = endPt.Y.ToString("R", NumberFormatInfo.InvariantInfo);
                    secondSideEl.Attributes.Append(ptProp);
                    ptProp = xmlDoc.CreateAttribute("z");
                    ptProp.Value = endPt.Z.ToString("R", NumberFormatInfo.InvariantInfo);
                    secondSideEl.Attributes.Append(ptProp);

                    workPointNode.AppendChild(secondSideEl);

                    // Is this an arced member?
                    if (workCurve.workCurve is Arc)
                    {
                        // Get the center point
                        XmlElement centerPtEl = xmlDoc.CreateElement("MidArcPoint");
                        // Evaluate with normalized parameter 0.5 returns the point halfway along
                        // the arc, not the arc center.
                        XYZ midPt = workCurve.workCurve.Evaluate(0.5, true) * 12.0;
                        ptProp = xmlDoc.CreateAttribute("x");
                        ptProp.Value = midPt.X.ToString("R", NumberFormatInfo.InvariantInfo);
                        centerPtEl.Attributes.Append(ptProp);
                        ptProp = xmlDoc.CreateAttribute("y");
                        ptProp.Value = midPt.Y.ToString("R", NumberFormatInfo.InvariantInfo);
                        centerPtEl.Attributes.Append(ptProp);
                        ptProp = xmlDoc.CreateAttribute("z");
                        ptProp.Value = midPt.Z.ToString("R", NumberFormatInfo.InvariantInfo);
                        centerPtEl.Attributes.Append(ptProp);

                        workPointNode.AppendChild(centerPtEl);

                        // True when all three points share the same Z within 0.001, i.e. the arc
                        // lies in a horizontal plane.
                        bool isHorizontalArc = (Math.Abs(startPt.Z - midPt.Z) < 0.001 &&
                                                Math.Abs(endPt.Z - midPt.Z) < 0.001);

                        // Determine the arc's rotation
                        Parameter rollAngle = familyInstance.get_Parameter(Autodesk.Revit.DB.BuiltInParameter.STRUCTURAL_BEND_DIR_ANGLE);
                        // For arcs the roll angle replaces the rotation from GetRotation, and this
                        // value also drives the Rotation element written later.
                        if (null != rollAngle)
                            rotRadians = rollAngle.AsDouble();
                        double testForWeakAxis = Math.Abs(rotRadians);
                        // Weak axis means the roll is within 0.001 radians of 0 or of plus or
                        // minus pi.
                        bool isWeakAxis = testForWeakAxis < 0.001 ||
                                          Math.Abs((testForWeakAxis - Math.PI)) < 0.001;

                        // Determine from the rotation if we need a rolltype
                        if ((!isHorizontalArc && isWeakAxis) || (isHorizontalArc && !isWeakAxis))
                        {
                            XmlElement rolltypeEl = xmlDoc.CreateElement("RollType");
                            XmlText rolltypeText = xmlDoc.CreateTextNode("Strong");
                            workPointNode.AppendChild(rolltypeEl);
                            workPointNode.LastChild.AppendChild(rolltypeText);
                        }
                    }

                    // create member element
                    XmlElement memberEl = xmlDoc.CreateElement("Member");
                    XmlNode memberNode = elementNode.AppendChild(memberEl);

                    // create section size element with section size name text
                    XmlElement sectionSizeEl = xmlDoc.CreateElement("SectionSize");
                    memberNode.AppendChild(sectionSizeEl);

                    // create SDS2 section size units element with units type text
                    XmlElement sectionSizeUnitsEl = xmlDoc.CreateElement("Units");
                    // Units follow the base item's Metric flag, independent of the model's display
                    // units reported on the Model node.
                    XmlText sectSizeUnitsText = xmlDoc.CreateTextNode(baseMaterialName.baseItem.Metric ? "Metric" : "Imperial");
                    sectionSizeEl.AppendChild(sectionSizeUnitsEl);
                    sectionSizeEl.LastChild.AppendChild(sectSizeUnitsText);

                    // create SDS2 section size type element with section size type text
                    XmlElement sectionSizeTypeEl = xmlDoc.CreateElement("Type");
                    XmlText sectSizeTypeText = xmlDoc.CreateTextNode(baseMaterialName.baseItem.Name);
                    sectionSizeEl.AppendChild(sectionSizeTypeEl);
                    sectionSizeEl.LastChild.AppendChild(sectSizeTypeText);

                    // The Hint element is only written when the base mapping supplies a non-empty
                    // hint string.
                    if (!string.IsNullOrEmpty(baseMaterialName.HintStr))
                    {
                        // create SDS2 section size hint element with partner hint string
                        XmlElement sectionSizeHintEl = xmlDoc.CreateElement("Hint");
                        XmlText sectSizeHintText = xmlDoc.CreateTextNode(baseMaterialName.HintStr);
                        sectionSizeEl.AppendChild(sectionSizeHintEl);
                        sectionSizeEl.LastChild.AppendChild(sectSizeHintText);
                    }

                    // create SDS2 section size name element with section size name text
                    XmlElement sectionSizeNameEl = xmlDoc.CreateElement("Name");
                    // The section name is the family type name as shown in Revit.
                    XmlText sectSizeNameText = xmlDoc.CreateTextNode(familyInstance.Symbol.Name);
                    sectionSizeEl.AppendChild(sectionSizeNameEl);
                    sectionSizeEl.LastChild.AppendChild(sectSizeNameText);

                    // create SDS2 dimensions element with related attribute text
                    XmlElement dimensionsEl = xmlDoc.CreateElement("Dimensions");
                    Dictionary<BuiltInParameter, string> dimTable = new Dictionary<BuiltInParameter, string>();
                    StructuralSectionBase sectionBase = familyInstance.Symbol.GetStructuralSection();
                    // Dimensions come first from the structural section's parameter table. Names
                    // have spaces replaced by underscores to form valid attribute names, and
                    // values are scaled by 12, so a name "A B" with value 0.5 becomes A_B="6".
                    if (null != sectionBase)
                    {
                        dimTable = BasenameFamily.GetBaseSymbolParmSet(sectionBase);
                        foreach (KeyValuePair<BuiltInParameter, string> dim in dimTable)
                        {
                            Parameter dimParm = familyInstance.Symbol.get_Parameter(dim.Key);
                            if (null != dimParm)
                            {
                                string attKey = dim.Value.Replace(' ', '_');
                                XmlAttribute dimProp = xmlDoc.CreateAttribute(attKey);
                                dimProp.Value = (dimParm.AsDouble() * 12.0).ToString("R", NumberFormatInfo.InvariantInfo);
                                dimensionsEl.Attributes.Append(dimProp);
                            }
                        }
                    }
                    // With no structural section, or an empty table, the names listed for the base
                    // item are looked up by name on the type instead.
                    if (null == dimTable || dimTable.Count == 0)
                    {
                        // empty table -- fallback to deprecated form
                        List<string> dimNames = BasenameFamily.GetBaseSymbolParmSet(baseMaterialName.baseItem.Name);
                        foreach (string dimName in dimNames) 
                        {
                            Parameter dimParm = familyInstance.Symbol.LookupParameter(dimName);
                            if (null != dimParm)
                            {
                                string attKey = dimName.Replace(' ', '_');
                                XmlAttribute dimProp = xmlDoc.CreateAttribute(attKey);
                                dimProp.Value = (dimParm.AsDouble() * 12.0).ToString("R", NumberFormatInfo.InvariantInfo);
                                dimensionsEl.Attributes.Append(dimProp);
                            }
                        }
                    }
                    sectionSizeEl.AppendChild(dimensionsEl);

                    // create grade element with name text
                    XmlElement gradeEl = xmlDoc.CreateElement("Grade");
                    // The Grade element is always present; without a material it is empty and has
                    // no attributes.
                    Material gradeInfo = StructuralMember.GetGrade(familyInstance);
                    if (null != gradeInfo)
                    {
                        XmlText gradeText = xmlDoc.CreateTextNode(gradeInfo.Name);
                        memberNode.AppendChild(gradeEl);
                        memberNode.LastChild.AppendChild(gradeText);
                        gradeEl.SetAttribute("Name", gradeInfo.Name);
                        StructuralMember.SetGradeAttributes(gradeEl, gradeInfo);
                    }
                    else
                    {
                        memberNode.AppendChild(gradeEl);
                    }


                    // create SDS2 phase element with phase text
                    XmlElement phaseEl = xmlDoc.CreateElement("Phase");
                    // The phase is the one the member was created in, written by name so it
                    // matches the Phases list.
                    Element phaseInfo = uiRevitDoc.Document.GetElement(familyInstance.CreatedPhaseId);
                    XmlText phaseText = xmlDoc.CreateTextNode(phaseInfo.Name);

                    memberNode.AppendChild(phaseEl);
                    memberNode.LastChild.AppendChild(phaseText);

                    // create SDS2 type element with type text
                    string memberType = StructuralMember.GetMemberTypeName(familyInstance);
                    XmlElement typeEl = xmlDoc.CreateElement("Type");
                    XmlText typeText = xmlDoc.CreateTextNode(memberType);
                    memberNode.AppendChild(typeEl);
                    memberNode.LastChild.AppendChild(typeText);

                    // Channel types get a Mirrored flag when exactly one of Revit mirroring and
                    // the swapped state applies; the rotation is then reduced by pi, e.g. 0.2
                    // becomes 0.2 minus pi.
                    if (baseMaterialName.baseItem.Name == "C-Channel" || baseMaterialName.baseItem.Name == "Miscellaneous Channel")
                    {
                        // if this channel is swapped flange/web then mirroring is necessary to present flanges towards the integration layers
                        if (familyInstance.Mirrored ^ StructuralMember.IsSDS2Swapped(familyInstance))
                        {
                            XmlElement mirroredEl = xmlDoc.CreateElement("Mirrored");
                            XmlText mirroredText = xmlDoc.CreateTextNode("1");
                            memberNode.AppendChild(mirroredEl);
                            memberNode.LastChild.AppendChild(mirroredText);
                            // reverse the orientation for this specific channel case
                            rotRadians -= Math.PI;
                        }
                    }

                    // build centering of work curve, implied for beams, emitting explicit flag for floor framing
                    if (memberType == "Beam" && workCurve.isCentered)
                    {
                        XmlElement centeredEl = xmlDoc.CreateElement("Centered");
                        XmlText centeredText = xmlDoc.CreateTextNode("1");
                        memberNode.AppendChild(centeredEl);
                        memberNode.LastChild.AppendChild(centeredText);
                    }

                    // build studCount if stud
                    Parameter studCountParam = familyInstance.get_Parameter(BuiltInParameter.STRUCTURAL_NUMBER_OF_STUDS);
                    // The stud count is copied as its string form and only when that string is
                    // non-empty.
                    if (null != studCountParam && !string.IsNullOrEmpty(studCountParam.AsString()))
                    {
                        XmlElement studCountEl = xmlDoc.CreateElement("StudCount");
                        XmlText studCountText = xmlDoc.CreateTextNode(studCountParam.AsString());
                        memberNode.AppendChild(studCountEl);
                        memberNode.LastChild.AppendChild(studCountText);
                    }

                    // build camber if metal joist
                    Parameter camberParam = familyInstance.get_Parameter(BuiltInParameter.STRUCTURAL_CAMBER);
                    // Camber is copied the same way, only when its string form is non-empty.
                    if (null != camberParam && !string.IsNullOrEmpty(camberParam.AsString()))
                    {
                        XmlElement camberEl = xmlDoc.CreateElement("Camber");
                        XmlText camberText = xmlDoc.CreateTextNode(camberParam.AsString());
                        memberNode.AppendChild(camberEl);
                        memberNode.LastChild.AppendChild(camberText);
                    }


                    // export rotation as degrees if it's not zero
                    if (Math.Abs(rotRadians) > 0.001)
                    {
                        // member rotation needs to be inverted, reason currently unknown
                        double conversion = memberType == "Column" ? rotRadians : -rotRadians;

                        // create rotation element with angle text
                        XmlElement rotationEl = xmlDoc.CreateElement("Rotation");
                        // The value stays in radians, written with "R"; columns keep the sign
                        // while other members are negated, so a beam at 0.5 is written as -0.5.
                        string rotStr = conversion.ToString("R", NumberFormatInfo.InvariantInfo);
                        XmlText rotationText = xmlDoc.CreateTextNode(rotStr);
                        memberNode.AppendChild(rotationEl);
                        memberNode.LastChild.AppendChild(rotationText);
                    }

                    // build swapEnds if angle brace
                    if (memberType == "Horizontal_Brace" && baseMaterialName.baseItem.Name == "Angle" &&
                        StructuralMember.IsSDS2Swapped(familyInstance) && !familyInstance.Mirrored)
                    {
                        // when the angle brace's orientation attribute resolves to a container/continous 
                        // rotation (different fixed positions), set the swap ends attribute
                        double posRotation = Math.Abs(rotRadians);
                        // Using the absolute value lets -pi match as well; rotations near 0, pi or
                        // 2pi trigger SwapEnds for a swapped, unmirrored angle horizontal brace.
                        if (posRotation < 0.001 || Math.Abs(posRotation - Math.PI) < 0.001
                            || Math.Abs(posRotation - (2.0 * Math.PI)) < 0.001)
                        {
                            XmlElement swapEndsEl = xmlDoc.CreateElement("SwapEnds");
                            XmlText swapEndsText = xmlDoc.CreateTextNode("1");
                            memberNode.AppendChild(swapEndsEl);
                            memberNode.LastChild.AppendChild(swapEndsText);
                        }
                    }
                }

                // if new object or unmodified member and include connection parm set
                if (connLeftRose || connRightRose || ((memberState == DDChangeState.Added || useUnmodified) && includeConnDesign))
                {
                    // line types always will fail to generate a ConnDesign
                    if (!isLineType)
                    {
                        // create connection design element
                        XmlElement connDesignEl = xmlDoc.CreateElement("ConnDesign");
                        // ConnDesign is appended first and removed below if no member options or
                        // connection string is written into it.
                        XmlNode connDesignNode = elementNode.AppendChild(connDesignEl);

                        bool shouldRemoveNode = true;

                        // Member options
                        if (connLeftRose || connRightRose || useUnmodified || memberState == DDChangeState.Added)
                        {
                            string memOpStr = cdp.GetData<string>(familyInstance, "MemberOptions", null);
                            if (!string.IsNullOrEmpty(memOpStr))
                            {
                                XmlElement memOpEl = xmlDoc.CreateElement("MemberOptions");
                                XmlAttribute memberOptsSequenceProp = xmlDoc.CreateAttribute("sequence");
                                // The member options carry the larger of the two end sequences,
                                // e.g. left 7 and right 3 give 7.
                                memberOptsSequenceProp.Value = Math.Max(connLeftSeq, connRightSeq).ToString(CultureInfo.InvariantCulture);
                                memOpEl.Attributes.Append(memberOptsSequenceProp);

                                XmlText memOpText = xmlDoc.CreateTextNode(memOpStr);
                                connDesignNode.AppendChild(memOpEl);
                                connDesignNode.LastChild.AppendChild(memOpText);
                                shouldRemoveNode = false;
                            }
                        }


                        // Left Connection
                        if (connLeftRose || useUnmodified || memberState == DDChangeState.Added)
                        {
                            // End index 0 fetches the left connection; an empty string writes
                            // nothing for that end.
                            string connLeftStr = cdp.GetConnectionFor(familyInstance, 0);
                            if (!string.IsNullOrEmpty(connLeftStr))
                            {
                                XmlElement connLeftEl = xmlDoc.CreateElement("ConnectionLeft");
                                XmlAttribute connLeftSequenceProp = xmlDoc.CreateAttribute("sequence");
                                connLeftSequenceProp.Value = connLeftSeq.ToString(CultureInfo.InvariantCulture);
                                connLeftEl.Attributes.Append(connLeftSequenceProp);

                                XmlText connLeftText = xmlDoc.CreateTextNode(connLeftStr);
                                connDesignNode.AppendChild(connLeftEl);
                                connDesignNode.LastChild.AppendChild(connLeftText);
                                shouldRemoveNode = false;
                            }
                        }


                        // Right Connection
                        if (connRightRose || useUnmodified || memberState == DDChangeState.Added)
                        {
                            // End index 1 fetches the right connection, written with the right
                            // end's own sequence.
                            string connRightStr = cdp.GetConnectionFor(familyInstance, 1);
                            if (!string.IsNullOrEmpty(connRightStr))
                            {
                                XmlElement connRightEl = xmlDoc.CreateElement("ConnectionRight");
                                XmlAttribute connRightSequenceProp = xmlDoc.CreateAttribute("sequence");
                                connRightSequenceProp.Value = connRightSeq.ToString(CultureInfo.InvariantCulture);
                                connRightEl.Attributes.Append(connRightSequenceProp);

                                XmlText connRightText = xmlDoc.CreateTextNode(connRightStr);
                                connDesignNode.AppendChild(connRightEl);
                                connDesignNode.LastChild.AppendChild(connRightText);
                                shouldRemoveNode = false;
                            }
                        }

                        // if neither is written out, then remove the ConnDesign - app fallback to legacy behavior
                        if (shouldRemoveNode)
                        {
                            // An empty ConnDesign is dropped, and a Guided member upgraded to
                            // "modified" above reverts to "guided" because no connection data went
                            // out.
                            elementNode.RemoveChild(connDesignNode);
                            if (memberState == DDChangeState.Guided)
                                memberStateAttr.Value = "guided";
                        }
                    }
                }
            }

            // add deleted elements
            foreach (RevitSentry.DeleteItem delItem in deletedSet)
            {
                // Deleted items continue the same progress count, so the bar reaches the total
                // computed earlier.
                if (progressForm.UpdateCount(batchCount++))
                    return Result.Cancelled;

                // only write delete nodes added since the last sync
                if (delItem.m_revitSequence <= RevitSentry.Sds2HeaderParms.m_revitSequence)
                    continue;

                adjustedCount++;
                progressForm.Label = string.Format(RevitRoundtrip.ElemTransferToSds2, adjustedCount.ToString());

                // A deletion record mirrors a member Element with state "deleted", holding only
                // UniqueID, the stored SDS2_GUID and the sequence at which the deletion was
                // recorded.
                XmlElement deleteEl = xmlDoc.CreateElement("Element");
                XmlAttribute typeAttr = xmlDoc.CreateAttribute("type");
                typeAttr.Value = "member";
                deleteEl.Attributes.Append(typeAttr);

                XmlAttribute deleteState = xmlDoc.CreateAttribute("state");
                deleteState.Value = "deleted";
                deleteEl.Attributes.Append(deleteState);

                XmlNode deleteNode = modelNode.AppendChild(deleteEl);

                XmlElement uniqueIdEl = xmlDoc.CreateElement("UniqueID");
                XmlText uniqueIdText = xmlDoc.CreateTextNode(delItem.m_uniqueId);
                deleteNode.AppendChild(uniqueIdEl);
                deleteNode.LastChild.AppendChild(uniqueIdText);

                // export deleted SDS2 guid
                XmlElement sds2IdEl = xmlDoc.CreateElement("SDS2_GUID");
                deleteNode.AppendChild(sds2IdEl);
                XmlText memberGuidText = xmlDoc.CreateTextNode(delItem.m_sds2Id);
                deleteNode.LastChild.AppendChild(memberGuidText);

                XmlElement seqEl = xmlDoc.CreateElement("Sequence");
                // uniqueIdText is reused here for the deletion's sequence text.
                uniqueIdText = xmlDoc.CreateTextNode(delItem.m_revitSequence.ToString(CultureInfo.InvariantCulture));
                deleteNode.AppendChild(seqEl);
                deleteNode.LastChild.AppendChild(uniqueIdText);
            }

            // shut down progress form onscreen progress bar
            progressForm.Hide();

            // Members and deletions may all be filtered out; writing nothing returns Failed, which
            // Export reports as an already-current document and rolls back.
            if (adjustedCount <= 0)
                return Result.Failed;

            return Result.Succeeded;
        }
    }
}
