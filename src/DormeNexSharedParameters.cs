/*
 * Finds, and when they are missing creates and binds, the Revit shared parameter definitions the
 * plugin uses to store IDs, hashes, sequence numbers and connection data on structural framing,
 * structural columns and the project information element. HasParameters and
 * HasConnectionRoundTripParameters scan the document's parameter bindings by name and cache each
 * matching Definition in a property. Setup and SetupConnectionRoundTripParms run those scans
 * first. Only when a set is incomplete do they point the application at a definition file beside
 * the plugin assembly, insert the missing bindings, restore the previous file name and scan again.
 * The cached properties are the shared state: the setup methods skip any definition a scan already
 * cached, and Reset clears them so they can be reloaded for another document. Inserting bindings
 * changes the document, so the setup methods need an open transaction from their caller.
 */
using System;
using System.IO;
using System.Reflection;

using Autodesk.Revit.DB;

namespace CalreDex
{
    /// <summary>
    /// Holds one cached Definition per parameter name. Each stays null until a scan finds that name
    /// among the document's bindings, and goes back to null only through Reset or the reset at the
    /// start of the connection scan.
    /// </summary>
    internal class DormeNexSharedParameters
    {
        //
        // These are the plugin-specific parameter definitions
        // loaded into revit document in order to store SDS2 unique IDs...
        //
        internal Definition Sds2GuidDef { get; private set; }
        internal Definition Sds2HashDef { get; private set; }
        /// <summary>
        /// REVIT_SEQ and SDS2_RvtState are created as integer parameters, while SDS2_GUID,
        /// SDS2_HASH and SDS2_PROJ are created as text.
        /// </summary>
        internal Definition RevitSeqDef { get; private set; }
        /// <summary>
        /// Unlike the other four core definitions, which go on framing and columns, SDS2_PROJ is
        /// bound only to the project information category.
        /// </summary>
        internal Definition Sds2ProjDef { get; private set; }
        internal Definition RevitStateDef { get; private set; }

        // ..for project setup
        internal Definition Sds2FsetupHash { get; private set; }
        /// <summary>
        /// All four setup definitions are bound to project information. The two hash definitions
        /// are text and the two sequence definitions are integers.
        /// </summary>
        internal Definition Sds2FsetupSeq { get; private set; }
        internal Definition Sds2JsetupHash { get; private set; }
        internal Definition Sds2JsetupSeq { get; private set; }

        // ..for connection detail round-trip
        internal Definition MemberOpDef { get; private set; }
        /// <summary>
        /// All ten round-trip definitions share one instance binding on structural framing and
        /// columns. Hash definitions are text, sequence definitions are integers, and the member,
        /// end connection and version definitions are text.
        /// </summary>
        internal Definition MemOpHashDef { get; private set; }
        internal Definition MemOpSeqDef { get; private set; }
        internal Definition ConnLeftDef { get; private set; }
        internal Definition ConnLeftHashDef { get; private set; }
        internal Definition ConnLeftSeqDef { get; private set; }
        internal Definition ConnRightDef { get; private set; }
        internal Definition ConnRightHashDef { get; private set; }
        internal Definition ConnRightSeqDef { get; private set; }
        /// <summary>
        /// MemberOpDef and ConnVersionDef are scanned and created like the others, but
        /// HasConnectionRoundTripParameters returns true without them, so either may still be null
        /// when the round-trip set counts as complete.
        /// </summary>
        internal Definition ConnVersionDef { get; private set; }

        /// <summary>
        /// Ordered levels of completeness. Basic means the five core definitions are bound. All
        /// needs those five plus the four setup definitions. Setup definitions on their own,
        /// without the core five, still give None.
        /// </summary>
        internal enum ParmState
        {
            None,
            Basic,
            All
        };

        /// <summary>
        /// Walks every binding and caches any definition whose name matches one of the nine names
        /// it knows. A name not found leaves its property with whatever value it already held,
        /// including one cached from another document, which is why Reset nulls the properties
        /// before calling this. Setup relies on the properties this fills to skip definitions that
        /// are already bound.
        /// </summary>
        internal ParmState HasParameters(Document revitDoc)
        {
            var paramBindings = revitDoc.ParameterBindings;
            // With no binding map the properties are left untouched and None is returned, whatever
            // they still hold.
            if (paramBindings == null)
            {
                return ParmState.None;
            }

            // The iterator yields each bound Definition as Key. The binding itself (Current) is
            // never looked at, so the category a parameter is bound to does not affect the result.
            var it = paramBindings.ForwardIterator();

            while (it.MoveNext())
            {
                // Only the definition's name is compared, exactly and case-sensitively; its GUID
                // and group are ignored. If a name appears more than once, the last one the
                // iterator yields is kept.
                switch (it.Key.Name)
                {
                    case "SDS2_GUID":
                        Sds2GuidDef = it.Key;
                        break;
                    case "SDS2_HASH":
                        Sds2HashDef = it.Key;
                        break;
                    case "SDS2_PROJ":
                        Sds2ProjDef = it.Key;
                        break;
                    case "REVIT_SEQ":
                        RevitSeqDef = it.Key;
                        break;
                    case "SDS2_RvtState":
                        RevitStateDef = it.Key;
                        break;

                    // These four names are the setup definitions that Setup binds to project
                    // information. They only matter once all five core names are present.
                    case "DD_jsetup_Hash":
                        Sds2JsetupHash = it.Key;
                        break;
                    case "DD_fsetup_Hash":
                        Sds2FsetupHash = it.Key;
                        break;
                    case "DD_jsetup_Seq":
                        Sds2JsetupSeq = it.Key;
                        break;
                    case "DD_fsetup_Seq":
                        Sds2FsetupSeq = it.Key;
                        break;
                }
            }

            // Example: if all five core names are found but DD_fsetup_Seq is missing, the result
            // is Basic. If SDS2_PROJ is missing, the result is None even when all four setup names
            // are present.
            var hasCorePardefs = ParmState.None;
            if (Sds2GuidDef != null && Sds2HashDef != null && Sds2ProjDef != null &&
                RevitSeqDef != null && RevitStateDef != null)
            {
                hasCorePardefs = ParmState.Basic;

                if (Sds2JsetupHash != null && Sds2FsetupHash != null &&
                    Sds2JsetupSeq != null && Sds2FsetupSeq != null)
                {
                    hasCorePardefs = ParmState.All;
                }
            }

            return hasCorePardefs;
        }

        /// <summary>
        /// Same scan for the ten connection round-trip definitions. Unlike HasParameters, it clears
        /// its own fields first, so the result reflects only the current document. It returns true
        /// only when the six hash and sequence definitions and the two end connection definitions
        /// are bound.
        /// </summary>
        internal bool HasConnectionRoundTripParameters(Document revitDoc)
        {
            // An early false here happens before the reset below, so the ten connection properties
            // keep their earlier values.
            var paramBindings = revitDoc.ParameterBindings;
            if (paramBindings == null)
            {
                return false;
            }

            // so we can reload several times, reset these
            MemberOpDef = null;
            ConnLeftDef = null;
            ConnRightDef = null;
            ConnVersionDef = null;
            MemOpHashDef = null;
            MemOpSeqDef = null;
            ConnLeftHashDef = null;
            ConnLeftSeqDef = null;
            ConnRightHashDef = null;
            ConnRightSeqDef = null;

            var it = paramBindings.ForwardIterator();

            // A name matching none of the ten branches is skipped. If a name is bound more than
            // once, the later entry overwrites the earlier one.
            while (it.MoveNext())
            {
                if (it.Key.Name == "SDS2_MemOp")
                {
                    MemberOpDef = it.Key;
                }
                else if (it.Key.Name == "SDS2_ConnLeft")
                {
                    ConnLeftDef = it.Key;
                }
                else if (it.Key.Name == "SDS2_ConnRight")
                {
                    ConnRightDef = it.Key;
                }
                else if (it.Key.Name == "SDS2_ConnVersion")
                {
                    ConnVersionDef = it.Key;
                }
                else if (it.Key.Name == "SDS2_MemOp_Hash")
                {
                    MemOpHashDef = it.Key;
                }
                else if (it.Key.Name == "SDS2_MemOp_Seq")
                {
                    MemOpSeqDef = it.Key;
                }
                else if (it.Key.Name == "SDS2_ConnLeft_Hash")
                {
                    ConnLeftHashDef = it.Key;
                }
                else if (it.Key.Name == "SDS2_ConnLeft_Seq")
                {
                    ConnLeftSeqDef = it.Key;
                }
                else if (it.Key.Name == "SDS2_ConnRight_Hash")
                {
                    ConnRightHashDef = it.Key;
                }
                else if (it.Key.Name == "SDS2_ConnRight_Seq")
                {
                    ConnRightSeqDef = it.Key;
                }
            }

            // A partial set counts as absent, so SetupConnectionRoundTripParms will try to add the
            // missing ones. The two end connection definitions count too, because the export reads
            // them on every member (GetConnSequence) once this returns true.
            return MemOpHashDef != null && MemOpSeqDef != null &&
                   ConnLeftHashDef != null && ConnLeftSeqDef != null &&
                   ConnRightHashDef != null && ConnRightSeqDef != null &&
                   ConnLeftDef != null && ConnRightDef != null;
        }

        // in the following functions we need to run in "raw API mode", because Revit UI
        // would otherwise add a potentially unwanted "operation undo" element..
        internal bool Setup(Document revitDoc)
        {
            // Returns false without throwing when the document has no binding map, when the
            // assembly directory cannot be determined, or when the definition file is missing
            // beside the assembly. None of these exits changes the application's shared parameter
            // file name.
            var paramBindings = revitDoc.ParameterBindings;
            if (paramBindings == null)
            {
                return false;
            }

            // catch the case where the command started in another
            // document, and then we "open" or "switch" to another
            // (in which the .NET command hasn't run yet)
            //
            if (HasParameters(revitDoc) == ParmState.All)
            {
                // Only All short-circuits. With Basic or None the method goes on, and because
                // HasParameters has just cached whatever is bound, only the missing definitions
                // get created and inserted below.
                return true;
            }

            // if we're here, then either...
            // - the plugin has just initialized, and we need to load the parms
            // - or we're before/after Revit command, in "Idling" - esp after "edit family"
            //
            var assemblyPath = Assembly.GetExecutingAssembly().Location;
            // Example: an assembly in folder P makes the method look for
            // P\DormeNexSharedParms.txt. A null or empty directory ends setup with false.
            var assemblyDir = Path.GetDirectoryName(assemblyPath);

            if (String.IsNullOrEmpty(assemblyDir))
            {
                return false;
            }
            var sharedParmDefFile = Path.Combine(assemblyDir, "DormeNexSharedParms.txt");
            if (!File.Exists(sharedParmDefFile))
            {
                return false;
            }
            // The shared parameter file name is application-wide. It is saved here and restored on
            // both the success path and the exception path, so the caller's own setting survives
            // the temporary switch.
            var currentSharedParmDefFile = revitDoc.Application.SharedParametersFilename;

            // OpenSharedParameterFile reads whichever file this property names, so the switch has
            // to happen before that call.
            revitDoc.Application.SharedParametersFilename = sharedParmDefFile;

            // Any exception from here on, from reading the file to inserting a binding, restores
            // the saved file name and is then rethrown to the caller.
            try
            {
                var parmDefinitionFile = revitDoc.Application.OpenSharedParameterFile();
                var definitionGroups = parmDefinitionFile.Groups;

                // The DormeNex group is looked up by name and created in the definition file only
                // when absent, so repeated runs reuse it.
                var assemblyGroup = definitionGroups.get_Item("DormeNex");
                if (assemblyGroup == null)
                {
                    assemblyGroup = definitionGroups.Create("DormeNex");
                }

                // all SDS2 parameters in one "instance binding" ie on CategorySetA,
                // other ones on project info (project setup) and struct member type (round-trip)

                var catSetA = revitDoc.Application.Create.NewCategorySet();
                // Framing and columns share one category set. Every definition bound with bindingA
                // appears on each framing and column element.
                var catA = revitDoc.Settings.Categories.get_Item(BuiltInCategory.OST_StructuralFraming);
                var catB = revitDoc.Settings.Categories.get_Item(BuiltInCategory.OST_StructuralColumns);
                catSetA.Insert(catA);
                catSetA.Insert(catB);
                // An instance binding gives each element its own value, rather than one value per
                // type.
                var bindingA = revitDoc.Application.Create.NewInstanceBinding(catSetA);

                // Each block like this runs only when the scan above found no binding with that
                // name. It reuses the definition already in the file's group and creates one only
                // when the group lacks it, so repeated runs do not add duplicates to the file.
                if (Sds2GuidDef == null)
                {
                    var definition = assemblyGroup.Definitions.get_Item("SDS2_GUID") as ExternalDefinition;
                    if (definition == null)
                    {
                        // The options make the parameter hidden and not editable by users. The
                        // using block disposes the options once the definition exists.
                        using (var optionGuid = new ExternalDefinitionCreationOptions("SDS2_GUID", SpecTypeId.String.Text) { UserModifiable = false, Visible = false })
                        {
                            definition = assemblyGroup.Definitions.Create(optionGuid) as ExternalDefinition;
                        }
                    }
                    // Insert's return value is not checked here. Whether the bindings took effect
                    // is decided only by the final HasParameters scan.
                    paramBindings.Insert(definition, bindingA, BuiltInParameterGroup.PG_DATA);
                }

                if (Sds2HashDef == null)
                {
                    var definition = assemblyGroup.Definitions.get_Item("SDS2_HASH") as ExternalDefinition;
                    if (definition == null)
                    {
                        using (var optionHash = new ExternalDefinitionCreationOptions("SDS2_HASH", SpecTypeId.String.Text) { UserModifiable = false, Visible = false })
                        {
                            definition = assemblyGroup.Definitions.Create(optionHash) as ExternalDefinition;
                        }
                    }
                    paramBindings.Insert(definition, bindingA, BuiltInParameterGroup.PG_DATA);
                }

                if (RevitSeqDef == null)
                {
                    var definition = assemblyGroup.Definitions.get_Item("REVIT_SEQ") as ExternalDefinition;
                    if (definition == null)
                    {
                        using (var optionSeq = new ExternalDefinitionCreationOptions("REVIT_SEQ", SpecTypeId.Int.Integer) { UserModifiable = false, Visible = false })
                        {
                            definition = assemblyGroup.Definitions.Create(optionSeq) as ExternalDefinition;
                        }
                    }
                    // The sequence and state parameters go under the Identity Data group, while
                    // the text parameters go under Data.
                    paramBindings.Insert(definition, bindingA, BuiltInParameterGroup.PG_IDENTITY_DATA);
                }

                if (RevitStateDef == null)
                {
                    var definition = assemblyGroup.Definitions.get_Item("SDS2_RvtState") as ExternalDefinition;
                    if (definition == null)
                    {
                        using (var optionSeq = new ExternalDefinitionCreationOptions("SDS2_RvtState", SpecTypeId.Int.Integer) { UserModifiable = false, Visible = false })
                        {
                            definition = assemblyGroup.Definitions.Create(optionSeq) as ExternalDefinition;
                        }
                    }
                    paramBindings.Insert(definition, bindingA, BuiltInParameterGroup.PG_IDENTITY_DATA);
                }

                // project info only for project into go here =>
                catSetA = revitDoc.Application.Create.NewCategorySet();
                catA = revitDoc.Settings.Categories.get_Item(BuiltInCategory.OST_ProjectInformation);
                catSetA.Insert(catA);
                bindingA = revitDoc.Application.Create.NewInstanceBinding(catSetA);

                if (Sds2ProjDef == null)
                {
                    var definition = assemblyGroup.Definitions.get_Item("SDS2_PROJ") as ExternalDefinition;
                    if (definition == null)
                    {
                        using (var optionGuid = new ExternalDefinitionCreationOptions("SDS2_PROJ", SpecTypeId.String.Text) { UserModifiable = false, Visible = false })
                        {
                            definition = assemblyGroup.Definitions.Create(optionGuid) as ExternalDefinition;
                        }
                    }
                    paramBindings.Insert(definition, bindingA, BuiltInParameterGroup.PG_DATA);
                }

                if (Sds2FsetupHash == null)
                {
                    var definition = assemblyGroup.Definitions.get_Item("DD_fsetup_Hash") as ExternalDefinition;
                    if (definition == null)
                    {
                        using (var optionHash = new ExternalDefinitionCreationOptions("DD_fsetup_Hash", SpecTypeId.String.Text) { UserModifiable = false, Visible = false })
                        {
                            definition = assemblyGroup.Definitions.Create(optionHash) as ExternalDefinition;
                        }
                    }
                    paramBindings.Insert(definition, bindingA, BuiltInParameterGroup.PG_DATA);
                }

                if (Sds2JsetupHash == null)
                {
                    var definition = assemblyGroup.Definitions.get_Item("DD_jsetup_Hash") as ExternalDefinition;
                    if (definition == null)
                    {
                        using (var optionHash = new ExternalDefinitionCreationOptions("DD_jsetup_Hash", SpecTypeId.String.Text) { UserModifiable = false, Visible = false })
                        {
                            definition = assemblyGroup.Definitions.Create(optionHash) as ExternalDefinition;
                        }
                    }
                    paramBindings.Insert(definition, bindingA, BuiltInParameterGroup.PG_DATA);
                }

                // The two setup sequence definitions are integers, using the same spec as
                // REVIT_SEQ.
                if (Sds2FsetupSeq == null)
                {
                    var definition = assemblyGroup.Definitions.get_Item("DD_fsetup_Seq") as ExternalDefinition;
                    if (definition == null)
                    {
                        using (var optionSeq = new ExternalDefinitionCreationOptions("DD_fsetup_Seq", SpecTypeId.Int.Integer) { UserModifiable = false, Visible = false })
                        {
                            definition = assemblyGroup.Definitions.Create(optionSeq) as ExternalDefinition;
                        }
                    }
                    paramBindings.Insert(definition, bindingA, BuiltInParameterGroup.PG_DATA);
                }

                if (Sds2JsetupSeq == null)
                {
                    var definition = assemblyGroup.Definitions.get_Item("DD_jsetup_Seq") as ExternalDefinition;
                    if (definition == null)
                    {
                        using (var optionSeq = new ExternalDefinitionCreationOptions("DD_jsetup_Seq", SpecTypeId.Int.Integer) { UserModifiable = false, Visible = false })
                        {
                            definition = assemblyGroup.Definitions.Create(optionSeq) as ExternalDefinition;
                        }
                    }
                    paramBindings.Insert(definition, bindingA, BuiltInParameterGroup.PG_DATA);
                }

                // The saved name is restored before the rescan. The rescan reads the document's
                // bindings, not the file, so the restore cannot change its result. True only when
                // all nine definitions are now bound.
                revitDoc.Application.SharedParametersFilename = currentSharedParmDefFile;
                return HasParameters(revitDoc) == ParmState.All;
            }
            catch (Exception)
            {
                revitDoc.Application.SharedParametersFilename = currentSharedParmDefFile;
                throw;
            }
        }

        // ..for connection detail round-trip
        // (split out, because they were added in a later point release..)
        internal bool SetupConnectionRoundTripParms(Document revitDoc)
        {
            // Same early exits as Setup: no binding map, no assembly directory, or no definition
            // file all give false without touching the shared parameter file name.
            var paramBindings = revitDoc.ParameterBindings;
            if (paramBindings == null)
            {
                return false;
            }

            // in this case, we only support "All"..
            if (HasConnectionRoundTripParameters(revitDoc))
            {
                // On the path past this point, the ten connection properties have just been reset
                // and refilled from this document. The null checks below therefore create bindings
                // only for names this document lacks, never for ones cached from another document.
                return true;
            }

            // if we're here, then either...
            // - the plugin has just initialized, and we need to load the parms
            // - or we're before/after Revit command, in "Idling" - esp after "edit family"
            //
            var assemblyPath = Assembly.GetExecutingAssembly().Location;
            var assemblyDir = Path.GetDirectoryName(assemblyPath);

            if (String.IsNullOrEmpty(assemblyDir))
            {
                return false;
            }
            var sharedParmDefFile = Path.Combine(assemblyDir, "DormeNexSharedParms.txt");
            if (!File.Exists(sharedParmDefFile))
            {
                return false;
            }
            var currentSharedParmDefFile = revitDoc.Application.SharedParametersFilename;

            revitDoc.Application.SharedParametersFilename = sharedParmDefFile;

            try
            {
                var parmDefinitionFile = revitDoc.Application.OpenSharedParameterFile();
                var definitionGroups = parmDefinitionFile.Groups;

                var assemblyGroup = definitionGroups.get_Item("DormeNex");
                if (assemblyGroup == null)
                {
                    assemblyGroup = definitionGroups.Create("DormeNex");
                }

                // all SDS2 parameters in one "instance binding" ie on CategorySetA,
                // other ones on project info (project setup) and struct member type (round-trip)

                var catSetA = revitDoc.Application.Create.NewCategorySet();
                var catA = revitDoc.Settings.Categories.get_Item(BuiltInCategory.OST_StructuralFraming);
                var catB = revitDoc.Settings.Categories.get_Item(BuiltInCategory.OST_StructuralColumns);
                catSetA.Insert(catA);
                catSetA.Insert(catB);
                // All ten round-trip definitions use this framing-and-column binding; none of them
                // is placed on project information.
                var bindingA = revitDoc.Application.Create.NewInstanceBinding(catSetA);

                // for a better listing in the instances:
                if (MemOpHashDef == null)
                {
                    var definition = assemblyGroup.Definitions.get_Item("SDS2_MemOp_Hash") as ExternalDefinition;
                    if (definition == null)
                    {
                        using (var optionHash = new ExternalDefinitionCreationOptions("SDS2_MemOp_Hash", SpecTypeId.String.Text) { UserModifiable = false, Visible = false })
                        {
                            definition = assemblyGroup.Definitions.Create(optionHash) as ExternalDefinition;
                        }
                    }
                    paramBindings.Insert(definition, bindingA, BuiltInParameterGroup.PG_DATA);
                }
                if (MemOpSeqDef == null)
                {
                    var definition = assemblyGroup.Definitions.get_Item("SDS2_MemOp_Seq") as ExternalDefinition;
                    if (definition == null)
                    {
                        using (var optionSeq = new ExternalDefinitionCreationOptions("SDS2_MemOp_Seq", SpecTypeId.Int.Integer) { UserModifiable = false, Visible = false })
                        {
                            definition = assemblyGroup.Definitions.Create(optionSeq) as ExternalDefinition;
                        }
                    }
                    paramBindings.Insert(definition, bindingA, BuiltInParameterGroup.PG_DATA);
                }

                if (ConnLeftHashDef == null)
                {
                    var definition = assemblyGroup.Definitions.get_Item("SDS2_ConnLeft_Hash") as ExternalDefinition;
                    if (definition == null)
                    {
                        using (var optionHash = new ExternalDefinitionCreationOptions("SDS2_ConnLeft_Hash", SpecTypeId.String.Text) { UserModifiable = false, Visible = false })
                        {
                            definition = assemblyGroup.Definitions.Create(optionHash) as ExternalDefinition;
                        }
                    }
                    paramBindings.Insert(definition, bindingA, BuiltInParameterGroup.PG_DATA);
                }
                if (ConnLeftSeqDef == null)
                {
                    var definition = assemblyGroup.Definitions.get_Item("SDS2_ConnLeft_Seq") as ExternalDefinition;
                    if (definition == null)
                    {
                        using (var optionSeq = new ExternalDefinitionCreationOptions("SDS2_ConnLeft_Seq", SpecTypeId.Int.Integer) { UserModifiable = false, Visible = false })
                        {
                            definition = assemblyGroup.Definitions.Create(optionSeq) as ExternalDefinition;
                        }
                    }
                    paramBindings.Insert(definition, bindingA, BuiltInParameterGroup.PG_DATA);
                }

                if (ConnRightHashDef == null)
                {
                    var definition = assemblyGroup.Definitions.get_Item("SDS2_ConnRight_Hash") as ExternalDefinition;
                    if (definition == null)
                    {
                        using (var optionHash = new ExternalDefinitionCreationOptions("SDS2_ConnRight_Hash", SpecTypeId.String.Text) { UserModifiable = false, Visible = false })
                        {
                            definition = assemblyGroup.Definitions.Create(optionHash) as ExternalDefinition;
                        }
                    }
                    paramBindings.Insert(definition, bindingA, BuiltInParameterGroup.PG_DATA);
                }
                if (ConnRightSeqDef == null)
                {
                    var definition = assemblyGroup.Definitions.get_Item("SDS2_ConnRight_Seq") as ExternalDefinition;
                    if (definition == null)
                    {
                        using (var optionSeq = new ExternalDefinitionCreationOptions("SDS2_ConnRight_Seq", SpecTypeId.Int.Integer) { UserModifiable = false, Visible = false })
                        {
                            definition = assemblyGroup.Definitions.Create(optionSeq) as ExternalDefinition;
                        }
                    }
                    paramBindings.Insert(definition, bindingA, BuiltInParameterGroup.PG_DATA);
                }

                // the member options and the two end connections, and the version they were made
                // with, are text
                if (MemberOpDef == null)
                {
                    // MemberOpDef and ConnVersionDef get created here even though the completeness
                    // check ignores them, so a document that lacks only these two never reaches
                    // this code.
                    var definition = assemblyGroup.Definitions.get_Item("SDS2_MemOp") as ExternalDefinition;
                    if (definition == null)
                    {
                        using (var optionText = new ExternalDefinitionCreationOptions("SDS2_MemOp", SpecTypeId.String.Text) { UserModifiable = false, Visible = false })
                        {
                            definition = assemblyGroup.Definitions.Create(optionText) as ExternalDefinition;
                        }
                    }
                    paramBindings.Insert(definition, bindingA, BuiltInParameterGroup.PG_DATA);
                }

                if (ConnLeftDef == null)
                {
                    var definition = assemblyGroup.Definitions.get_Item("SDS2_ConnLeft") as ExternalDefinition;
                    if (definition == null)
                    {
                        using (var optionText = new ExternalDefinitionCreationOptions("SDS2_ConnLeft", SpecTypeId.String.Text) { UserModifiable = false, Visible = false })
                        {
                            definition = assemblyGroup.Definitions.Create(optionText) as ExternalDefinition;
                        }
                    }
                    paramBindings.Insert(definition, bindingA, BuiltInParameterGroup.PG_DATA);
                }

                if (ConnRightDef == null)
                {
                    var definition = assemblyGroup.Definitions.get_Item("SDS2_ConnRight") as ExternalDefinition;
                    if (definition == null)
                    {
                        using (var optionText = new ExternalDefinitionCreationOptions("SDS2_ConnRight", SpecTypeId.String.Text) { UserModifiable = false, Visible = false })
                        {
                            definition = assemblyGroup.Definitions.Create(optionText) as ExternalDefinition;
                        }
                    }
                    paramBindings.Insert(definition, bindingA, BuiltInParameterGroup.PG_DATA);
                }

                if (ConnVersionDef == null)
                {
                    var definition = assemblyGroup.Definitions.get_Item("SDS2_ConnVersion") as ExternalDefinition;
                    if (definition == null)
                    {
                        using (var optionText = new ExternalDefinitionCreationOptions("SDS2_ConnVersion", SpecTypeId.String.Text) { UserModifiable = false, Visible = false })
                        {
                            definition = assemblyGroup.Definitions.Create(optionText) as ExternalDefinition;
                        }
                    }
                    paramBindings.Insert(definition, bindingA, BuiltInParameterGroup.PG_DATA);
                }

                revitDoc.Application.SharedParametersFilename = currentSharedParmDefFile;
                // The rescan resets all ten properties, so afterwards they describe only what is
                // bound now. It returns true when the eight required definitions are bound.
                return HasConnectionRoundTripParameters(revitDoc);
            }
            catch (Exception)
            {
                revitDoc.Application.SharedParametersFilename = currentSharedParmDefFile;
                throw;
            }
        }

        /// <summary>
        /// Clears cached definitions so a later scan reflects revitDoc rather than an earlier
        /// document. Each group is cleared only when its first property is set. The nine
        /// HasParameters definitions are cleared when Sds2GuidDef is non-null and then rescanned.
        /// The four text connection definitions are cleared when MemberOpDef is non-null. The six
        /// hash and sequence definitions are cleared when MemOpHashDef is non-null and followed by
        /// a connection scan that refills all ten. Example: with Sds2GuidDef null but Sds2ProjDef
        /// set, the first group is left as it is.
        /// </summary>
        internal void Reset(Document revitDoc)
        {
            if (Sds2GuidDef != null)
            {
                Sds2GuidDef = Sds2HashDef = RevitSeqDef = Sds2ProjDef = null;
                RevitStateDef = null;
                Sds2FsetupHash = Sds2JsetupHash = Sds2FsetupSeq = Sds2JsetupSeq = null;

                // ..and re-load them
                HasParameters(revitDoc);
            }

            if (MemberOpDef != null)
            {
                // These four are not rescanned in this branch. They are refilled only if the
                // MemOpHashDef branch below runs, or by the next connection scan.
                MemberOpDef = ConnLeftDef = ConnRightDef = null;
                ConnVersionDef = null;
            }

            if (MemOpHashDef != null)
            {
                MemOpHashDef = MemOpSeqDef =
                ConnLeftHashDef = ConnLeftSeqDef = ConnRightHashDef = ConnRightSeqDef = null;

                // ..and re-load them
                HasConnectionRoundTripParameters(revitDoc);
            }
        }
    }
}
