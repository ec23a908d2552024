/*
 * Wraps a connection design component that is found and called only through reflection, so this
 * code builds and runs whether or not that component is present. The constructor looks up the
 * component's constructor, methods and properties by name and signature; every later call checks
 * that its looked-up member is non-null and otherwise returns a neutral value. Mapping data is
 * gathered from XML into two index-keyed dictionaries, then handed over by
 * UpdateConnDesignMappings, which also sets the ready flag that member and connection calls
 * require. UpdateElementResolver is a separate failure preprocessor that detaches elements once,
 * or records warnings and errors on a DDXmlElement.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Reflection;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace CalreDex
{

    /// <summary>
    /// Thrown by the member and connection methods when they run before UpdateConnDesignMappings
    /// has set the ready flag.
    /// </summary>
    [Serializable]
    class ConnDesignUpdateCallOrderException : Exception
    {
        public ConnDesignUpdateCallOrderException() : base() { }
    }

    /// <summary>
    /// Holds one reflected component instance per Revit document, plus the members looked up on its
    /// type; a null member means that name and signature was not found, and the matching wrapper
    /// call quietly does nothing.
    /// </summary>
    class ConnDesignUpdate : IDisposable
    {
        /// <summary>
        /// Set only by UpdateConnDesignMappings. MemberAdded, MemberChanged, MemberOptionsChanged,
        /// GetConnectionFor, SetConnectionFor and both hash methods throw while it is false.
        /// </summary>
        bool m_ready;
        bool m_hasConnDesign;

        object objConnDesign;
        PropertyInfo setConnDesignDisable;
        PropertyInfo getMemberInfoStorage;
        PropertyInfo getProjectInfoStorage;
        MethodInfo callComputeConnectionHash;
        MethodInfo callMapAndComputeConnectionHash;
        MethodInfo callSetupMtrlFileMapping;
        MethodInfo callMemberChanged;
        MethodInfo callMemberOptionsChanged;
        MethodInfo callGetConnectionFor; 
        MethodInfo callSetConnectionFor;
        MethodInfo callFinish;
        MethodInfo callDispose;
        MethodInfo callDeletingMember;
        MethodInfo callCreateGradesMapping;
        MethodInfo callInstall;
        MethodInfo callDocumentIsReady;
        MethodInfo callIsDesignMethodSupported;
        MethodInfo callTranslateConnection;
        MethodInfo callSetImportedVersion;
        MethodInfo callIsCompatibleForImport;
        MethodInfo callIsCompatibleForImport2;
        MethodInfo callGetSDS2Version;

        /// <summary>
        /// Both dictionaries are keyed by an index from the imported XML; a repeated index
        /// overwrites the earlier entry, so the last value read wins.
        /// </summary>
        Dictionary<int, string> mtrlFileMappings;
        Dictionary<int, string> gradeMappings;

        Document revitDoc;

        /// <summary>
        /// The setter stores only the caller's flag. The getter also requires RevitSentry to report
        /// the component as installed, so setting true cannot turn it on when the component is
        /// missing.
        /// </summary>
        internal bool UseConnDesign
        {
            get 
            {
                return m_hasConnDesign && RevitSentry.IsConnDesignInstalled;
            }
            set
            {
                m_hasConnDesign = value;
            }
        }

        /// <summary>
        /// Only the setter does anything: it writes the value to the component's static
        /// DisableConnectionDesign property, invoked with a null target. If that property was not
        /// found, the write is dropped.
        /// </summary>
        internal bool ConnDesignDisable
        {
            private get { return false; }
            set
            {
                if (setConnDesignDisable != null)
                {
                    setConnDesignDisable.GetSetMethod().Invoke(null, new object[] { value });
                }
            }
        }

        /// <summary>
        /// The document is stored before SetupMethods runs because SetupMethods passes it to the
        /// component's constructor.
        /// </summary>
        internal ConnDesignUpdate(Document revitDoc)
        {
            mtrlFileMappings = new Dictionary<int, string>();
            gradeMappings = new Dictionary<int, string>();
            this.m_hasConnDesign = true;

            // init to null
            callSetupMtrlFileMapping = null;
            callMemberChanged = null;
            callMemberOptionsChanged = null;
            callSetConnectionFor = null;
            callGetConnectionFor = null;
            callFinish = null;
            callDeletingMember = null;
            setConnDesignDisable = null;
            callCreateGradesMapping = null; 
            callComputeConnectionHash = null; 
            callMapAndComputeConnectionHash = null;
            callIsDesignMethodSupported = null;
            objConnDesign = null;

            this.revitDoc = revitDoc;
            m_ready = false;

            SetupMethods();


            // ImportConnections defaults to whether every required member was found, so almost
            // every wrapper becomes a no-op when any required member is missing. Callers can still
            // change it through the setter.
            ImportConnections = ConnDesignAvailable;
        }

        /// <summary>
        /// True only when the instance and each listed member were found. The optional members,
        /// such as IsDesignMethodSupported, TranslateConnection, DocumentIsReady and the version
        /// methods, are not part of this check.
        /// </summary>
        public bool ConnDesignAvailable
        {
            get
            {
                return callCreateGradesMapping != null
                    && callSetupMtrlFileMapping != null
                    && callMemberChanged != null
                    && callMemberOptionsChanged != null
                    && callGetConnectionFor != null
                    && callSetConnectionFor != null
                    && callFinish != null
                    && callDispose != null
                    && callDeletingMember != null
                    && setConnDesignDisable != null
                    && callComputeConnectionHash != null
                    && callMapAndComputeConnectionHash != null
                    && objConnDesign != null
                    && callInstall != null;
            }

        }

        public bool ImportConnections { get; set; }

        /// <summary>
        /// Unlike the member methods, this does not check the ready flag. It passes the document's
        /// IsModifiable state as the component's bool argument.
        /// </summary>
        internal void CreateGradesMapping(Dictionary<int, string> sds_mapping)
        {
            if (!ImportConnections) return;
            if( callCreateGradesMapping != null )
            {
                callCreateGradesMapping.Invoke(objConnDesign, new object[] { sds_mapping, revitDoc.IsModifiable });
            }
        }

        /// <summary>
        /// Also runs without the ready flag, so deletions are forwarded even before the mappings
        /// are set up.
        /// </summary>
        internal void DeletingMember(Element e)
        {
            if (!ImportConnections) return;
            if (callDeletingMember != null)
            {
                callDeletingMember.Invoke(objConnDesign, new object[] { e });
            }
        }

        /// <summary>
        /// A newly added member is reported to the component twice, once as a geometry change and
        /// once as an options change, in that order.
        /// </summary>
        internal void MemberAdded(Element e)
        {
            if (!ImportConnections) return;

            if (!m_ready) throw new ConnDesignUpdateCallOrderException();

            if (callMemberChanged != null)
            {
                callMemberChanged.Invoke(objConnDesign, new object[] { e });
            }

            if (callMemberOptionsChanged != null)
            {
                callMemberOptionsChanged.Invoke(objConnDesign, new object[] { e });
            }
        }

        internal void MemberChanged(Element e)
        {
            if (!ImportConnections) return;
            if (!m_ready) throw new ConnDesignUpdateCallOrderException();

            if (callMemberChanged != null)
            {
                callMemberChanged.Invoke(objConnDesign, new object[] { e });
            }
        }

        internal void MemberOptionsChanged(Element e)
        {
            if (!ImportConnections) return;
            if (!m_ready) throw new ConnDesignUpdateCallOrderException();

            if (callMemberOptionsChanged != null)
            {
                callMemberOptionsChanged.Invoke(objConnDesign, new object[] { e });
            }
        }

        /// <summary>
        /// Returns an empty string when imports are off or the component method is missing. A
        /// non-string result also becomes null because of the as-cast.
        /// </summary>
        internal string GetConnectionFor(Element e, int end)
        {
            if (!ImportConnections) return "";
            if (!m_ready) throw new ConnDesignUpdateCallOrderException();

            if (callGetConnectionFor != null)
            {
                return callGetConnectionFor.Invoke(objConnDesign, new object[] { e, end }) as string;
            }
            return "";
        }

        internal void SetConnectionFor(Element e, int end, string data)
        {
            if (!ImportConnections) return;
            if (!m_ready) throw new ConnDesignUpdateCallOrderException();
            if (callSetConnectionFor != null)
            {
                callSetConnectionFor.Invoke(objConnDesign, new object[] { e, end, data });
            }
        }

        /// <summary>
        /// Same guards as ComputeConnectionHash. The two differ only in which component method they
        /// reach, and both return an empty string when that method is missing.
        /// </summary>
        internal string MapAndComputeConnectionHash(string member, string conn, int end)
        {
            if (!ImportConnections) return "";
            if (!m_ready) throw new ConnDesignUpdateCallOrderException();
            if (callMapAndComputeConnectionHash != null)
            {
                return (string)callMapAndComputeConnectionHash.Invoke(objConnDesign, new object[] { member, conn, end });
            }
            return "";
        }

        internal string ComputeConnectionHash(string member, string conn, int end)
        {
            if (!ImportConnections) return "";
            if (!m_ready) throw new ConnDesignUpdateCallOrderException();

            if (callComputeConnectionHash != null)
            {
                return (string)callComputeConnectionHash.Invoke(objConnDesign, new object[] { member, conn, end });
            }
            return "";
        }

        /// <summary>
        /// Only records the value. Nothing reaches the component until UpdateConnDesignMappings
        /// pushes the whole dictionary.
        /// </summary>
        internal void UpdateGradeMapping(string section, int index)
        {
            gradeMappings[index] = section;
        }

        internal void UpdateMtrlFileMapping(string section, int index)
        {
            mtrlFileMappings[index] = section;
        }

        /// <summary>
        /// Does nothing unless RevitSentry reports the component as installed. The instance methods
        /// are looked up only when a constructor taking a Document exists, while the static members
        /// below are looked up regardless.
        /// </summary>
        void SetupMethods()
        {
            if (RevitSentry.IsConnDesignInstalled)
            {
                ConstructorInfo constructor = RevitSentry.ConnDesignClass.GetConstructor(new Type[] { typeof(Document) });

                if( constructor != null )
                {
                    // The as-cast leaves objConnDesign null when the created object is not
                    // IDisposable, which in turn makes ConnDesignAvailable false.
                    objConnDesign = constructor.Invoke(new object[] { revitDoc }) as IDisposable;

                    callSetupMtrlFileMapping = RevitSentry.ConnDesignClass.GetMethod("SetupMtrlFileMapping", new Type[] { typeof(Dictionary<int, string>) });
                    callMemberChanged = RevitSentry.ConnDesignClass.GetMethod("MemberChanged", new Type[] { typeof(Element) });
                    callMemberOptionsChanged = RevitSentry.ConnDesignClass.GetMethod("MemberOptionsChanged", new Type[] { typeof(Element) });
                    callGetConnectionFor = RevitSentry.ConnDesignClass.GetMethod("GetConnectionFor", new Type[] { typeof(Element), typeof(int) });
                    callSetConnectionFor = RevitSentry.ConnDesignClass.GetMethod("SetConnectionFor", new Type[] { typeof(Element), typeof(int), typeof(string) });
                    callFinish = RevitSentry.ConnDesignClass.GetMethod("Finish", new Type[] { });
                    callDispose = RevitSentry.ConnDesignClass.GetMethod("Dispose", new Type[] { });
                    callInstall = RevitSentry.ConnDesignClass.GetMethod("Install", new Type[] { });
                    callDeletingMember = RevitSentry.ConnDesignClass.GetMethod("DeletingMember", new Type[] { typeof(Element) });
                    callCreateGradesMapping = RevitSentry.ConnDesignClass.GetMethod("CreateGradesMapping", new Type[] { typeof(Dictionary<int, string>), typeof(bool) });
                    callComputeConnectionHash = RevitSentry.ConnDesignClass.GetMethod("ComputeConnectionHash", new Type[] { typeof(string), typeof(string), typeof(int) });
                    callMapAndComputeConnectionHash = RevitSentry.ConnDesignClass.GetMethod("MapAndComputeConnectionHash", new Type[] { typeof(string), typeof(string), typeof(int) });
                    callIsDesignMethodSupported = RevitSentry.ConnDesignClass.GetMethod("IsDesignMethodSupported", new Type[] { typeof(int) });
                    callSetImportedVersion = RevitSentry.ConnDesignClass.GetMethod("SetImportedVersion", new Type[] { typeof(string) });
                    callIsCompatibleForImport = RevitSentry.ConnDesignClass.GetMethod("IsCompatibleForImport", new Type[] { typeof(string) });
                    callIsCompatibleForImport2 = RevitSentry.ConnDesignClass.GetMethod("IsCompatibleForImport2", new Type[] { typeof(int) });
                    callGetSDS2Version = RevitSentry.ConnDesignClass.GetMethod("GetSDS2Version", new Type[] { });
                }
                // DocumentIsReady, DisableConnectionDesign, TranslateConnection and both schema
                // properties are used later with a null target, so they are treated as static
                // members of the component type.
                callDocumentIsReady = RevitSentry.ConnDesignClass.GetMethod("DocumentIsReady", new Type[] { typeof(Document) });
                setConnDesignDisable = RevitSentry.ConnDesignClass.GetProperty("DisableConnectionDesign", typeof(bool));

                callTranslateConnection = RevitSentry.ConnDesignClass.GetMethod("TranslateConnection", new Type[] { typeof(string), typeof(int), typeof(int) });
                getMemberInfoStorage = RevitSentry.ConnDesignClass.GetProperty("StorageSchemaForMemberInfo", typeof(Schema));
                getProjectInfoStorage = RevitSentry.ConnDesignClass.GetProperty("StorageSchemaForProjectInfo", typeof(Schema));
            }
        }

        /// <summary>
        /// Returns null when the component exposes no member-info schema; otherwise it reads the
        /// static property's getter.
        /// </summary>
        internal Schema StorageSchemaForMemberInfo
        {
            get
            {
                if( getMemberInfoStorage == null ) return null;
                return getMemberInfoStorage.GetMethod.Invoke(null, new object[] { }) as Schema;
            }
        }

        /// <summary>
        /// Returns the default when the member holds no valid entity for the member-info schema;
        /// otherwise it reads the named field as T.
        /// </summary>
        public T GetData<T>(Element member, string name, T default_)
        {
            Schema schema = StorageSchemaForMemberInfo;
            Entity entity = member.GetEntity(schema);
            if (!entity.IsValid()) return default_;
            return entity.Get<T>(name);
        }

        /// <summary>
        /// Creates a fresh entity for the schema when the member has none yet, then writes it back.
        /// Since this changes the element, Revit requires an open transaction here.
        /// </summary>
        public void SetData<T>(Element member, string name, T value)
        {
            Schema schema = StorageSchemaForMemberInfo;
            Entity entity = member.GetEntity(schema);
            if (!entity.IsValid())
            {
                entity = new Entity(schema);
            }
            entity.Set<T>(name, value);
            member.SetEntity(entity);
        }

        internal Schema StorageSchemaForProjectInfo
        {
            get
            {
                if( getProjectInfoStorage == null ) return null;
                return getProjectInfoStorage.GetMethod.Invoke(null, new object[] { }) as Schema;
            }
        }

        /// <summary>
        /// Scans every DataStorage element in the document and keeps the first one holding a valid
        /// entity for the project-info schema. When none matches, both out values stay null.
        /// </summary>
        void GetEntity(Document doc, out Entity entity, out DataStorage elem)
        {
            FilteredElementCollector collector = new FilteredElementCollector(doc);

            FilteredElementCollector storageIterator = collector.OfClass(typeof(DataStorage));

            entity = null;
            elem = null;

            foreach (DataStorage e in storageIterator)
            {
                Entity item = e.GetEntity(StorageSchemaForProjectInfo);

                if (item.IsValid())
                {
                    entity = item;
                    elem = e;
                    break;
                }
            }

            return;
        }

        /// <summary>
        /// Returns the default when no DataStorage holds a project-info entity.
        /// </summary>
        public T GetData<T>(Document doc, string name, T default_)
        {
            Entity entity;
            DataStorage elem;
            GetEntity(doc, out entity, out elem);

            if (entity == null) return default_;
            return entity.Get<T>(name);
        }

        /// <summary>
        /// Unlike the member overload, this creates no storage. When no DataStorage already holds
        /// the entity, the value is silently dropped.
        /// </summary>
        public void SetData<T>(Document doc, string name, T value)
        {
            Entity entity;
            DataStorage elem;
            GetEntity(doc, out entity, out elem);
            if (entity == null) return;

            entity.Set<T>(name, value);
            elem.SetEntity(entity);
        }

        /// <summary>
        /// False when the static check is missing; otherwise it asks the component whether this
        /// document is already prepared.
        /// </summary>
        internal bool DocumentIsReady()
        {
            return callDocumentIsReady != null && (bool)callDocumentIsReady.Invoke(null, new object[] { revitDoc });
           
        }

        internal bool Install()
        {
            if (!ImportConnections) return false; 
            return (callInstall != null && (bool)callInstall.Invoke(objConnDesign, new object[] { }));
        
        }

        /// <summary>
        /// Used when the component exposes no check: any value up to 6 passes, including zero and
        /// negatives.
        /// </summary>
        internal bool IsDesignMethodSupported(int designMethod)
        {
            if (!ImportConnections) return false;

            if (callIsDesignMethodSupported != null)
            {
                return (bool)callIsDesignMethodSupported.Invoke(objConnDesign, new object[] { designMethod });
            }
            else
            {
                // demand Conn Design I->VI
                return designMethod <= 6;
            }
        }

        /// <summary>
        /// Sets the ready flag before pushing the grade dictionary and then the material file
        /// dictionary, in that order. Because of the early return, the flag stays false while
        /// ImportConnections is off.
        /// </summary>
        internal void UpdateConnDesignMappings(bool inTransaction)
        {
            if (!ImportConnections) return;
            m_ready = true; // SetupMtrlFileMapping can be called at any time now.

            if( callCreateGradesMapping != null )
            {
                callCreateGradesMapping.Invoke(objConnDesign, new object[] { gradeMappings, inTransaction });
            }

            if( callSetupMtrlFileMapping != null )
            {
                callSetupMtrlFileMapping.Invoke(objConnDesign, new object[] { mtrlFileMappings });
            }
        }

        /// <summary>
        /// Returns the blob unchanged when imports are off or the static translator is missing, so
        /// callers always get a usable string back.
        /// </summary>
        internal string TranslateConnection(string blob, int from, int to)
        {
            if (!ImportConnections) return blob;
            if( callTranslateConnection != null )
            {
                blob = (string)callTranslateConnection.Invoke(null, new object[] { blob, from, to });
            }
            return blob;
        }

        internal void SetImportedVersion(string sds2_version)
        {
            if (!ImportConnections) return;
            if( callSetImportedVersion != null )
            {
                callSetImportedVersion.Invoke(objConnDesign, new object[] { sds2_version });
            }
        }

        internal bool IsCompatibleForImport(string sds2_version)
        {
            if (!ImportConnections) return false;
            return (callIsCompatibleForImport != null && (bool)callIsCompatibleForImport.Invoke(objConnDesign, new object[] { sds2_version }));
        }

        /// <summary>
        /// The integer overload reaches the component's separate IsCompatibleForImport2 method, so
        /// the two overloads can give different answers for the same version.
        /// </summary>
        internal bool IsCompatibleForImport(int major)
        {
            if (!ImportConnections) return false;
            return (callIsCompatibleForImport2 != null && (bool)callIsCompatibleForImport2.Invoke(objConnDesign, new object[] { major }));
        }

        /// <summary>
        /// Falls back to the fixed version string both when imports are off and when the component
        /// lacks the method.
        /// </summary>
        internal string GetSDS2Version()
        {
            if (!ImportConnections) return "2000.00"; 
            if( callGetSDS2Version != null )
            {
                return (string)callGetSDS2Version.Invoke(objConnDesign, new object[] { });
            }
            return "2000.00";
        }

        /// <summary>
        /// Finish and Dispose ignore ImportConnections and the ready flag; they run whenever the
        /// component method was found.
        /// </summary>
        internal void Finish()
        {
            if (callFinish != null)
            {
                callFinish.Invoke(objConnDesign, new object[] { });
            }
        }

        public void Dispose()
        {
            if (callDispose != null)
            {
                callDispose.Invoke(objConnDesign, new object[] { });
            }
        }

        /// <summary>
        /// Fills both dictionaries from the XML and then calls UpdateConnDesignMappings, which
        /// marks the wrapper ready. Missing list nodes are skipped, so an empty root still pushes
        /// whatever mappings were already held.
        /// </summary>
        public void UpdateConnDesignMaps(XmlNode root, bool inTransaction)
        {
            XmlNode list = root["ConnDesignMtrlList"];
            if (list != null)
            {
                foreach (XmlNode item in list.ChildNodes)
                {
                    XmlElement element = item as XmlElement;
                    if (element != null)
                    {
                        string name = element.GetAttribute("Name");
                        // An element whose Index does not parse as an integer is ignored; for
                        // example Name="X" Index="3" sets mtrlFileMappings[3] to "X", while
                        // Index="a" adds nothing.
                        string index = element.GetAttribute("Index");
                        int index_;
                        if (int.TryParse(index, out index_))
                        {
                            UpdateMtrlFileMapping(name, index_);
                        }
                    }
                }
            }


            XmlNode gradeMap = root["ConnDesignGradeMap"];
            if (gradeMap != null)
            {
                foreach (XmlNode item in gradeMap.ChildNodes)
                {
                    XmlElement element = item as XmlElement;
                    if (element != null)
                    {
                        string name = element.GetAttribute("Name");
                        string index = element.GetAttribute("Index");
                        int index_;
                        if (int.TryParse(index, out index_))
                        {
                            SortedList<string, double> props = new SortedList<string, double>();
                            XmlAttributeCollection attributes = element.Attributes;
                            if (attributes != null)
                            {
                                // Every attribute whose value parses as a double becomes a grade
                                // property under its name with underscores turned into spaces.
                                // Index itself is numeric, so it is included too; Name is included
                                // only if its value happens to be numeric.
                                foreach (XmlAttribute attribute in attributes)
                                {
                                    string name_ = attribute.Name.Replace('_', ' ');
                                    double val;
                                    if (double.TryParse(attribute.Value, out val))
                                    {
                                        // A zero poisson or elasticity value is replaced with the
                                        // fixed default here before the property is stored; any
                                        // nonzero value passes unchanged.
                                        switch (name_)
                                        {
                                            case "poisson":
                                                if (val == 0) val = 0.27;
                                                break;
                                            case "elasticity":
                                                if (val == 0) val = 29000.0;
                                                break;
                                        }

                                        props.Add(name_, val);
                                    }
                                }
                            }

                            // Looks for a matching existing grade first. A new grade is created
                            // only when the caller says a transaction is open, because adding one
                            // changes the document.
                            ElementId id = StructuralMember.SearchForGrade(revitDoc, name, props);
                            if (id == null && inTransaction)
                                id = StructuralMember.AddGrade(revitDoc, name, props, false);

                            if (id != null)
                            {
                                Element gradeElem = revitDoc.GetElement(id);
                                if (gradeElem != null)
                                {
                                    // The grade dictionary maps the XML index to the grade
                                    // element's UniqueId, not to its name. Grades that are neither
                                    // found nor created leave no entry.
                                    UpdateGradeMapping(gradeElem.UniqueId, index_);
                                }
                            }
                        }
                    }
                }
            }

            UpdateConnDesignMappings(inTransaction);
        }

        /// <summary>
        /// Installs the component into the document when it reports the document is not ready, then
        /// sets up the round-trip parameters in their own committed transaction before any grade
        /// mapping runs.
        /// </summary>
        public void UpdateConnDormeNex(XmlNode root)
        {
            if (!ImportConnections) return;

            if (!DocumentIsReady())
            {
                Install();
            }

            using (Transaction t = new Transaction(revitDoc, "Setup Parameters"))
            {
                t.Start();
                RevitSentry.SetupConnectionRoundTripParms(revitDoc);
                t.Commit();
            }

            // If the UpdateGrades transaction fails to start, no mapping runs and the ready flag
            // is left as it was, so later member calls can still throw.
            if (UseConnDesign)
            {
                using (Transaction trans = new Transaction(revitDoc))
                {
                    TransactionStatus status = trans.Start("UpdateGrades");
                    if (status == TransactionStatus.Started)
                    {
                        UpdateConnDesignMaps(root, true);
                        trans.Commit();
                    }
                }
            }
        }
    }
    /// <summary>
    /// Failure preprocessor for one imported element. It records the chosen resolution, the error
    /// text and a warning flag on the given DDXmlElement, which later imports of the same element
    /// read back.
    /// </summary>
    class UpdateElementResolver : IFailuresPreprocessor
    {
        DDXmlElement m_ddElem;

        internal UpdateElementResolver(DDXmlElement ddElem)
        {
            m_ddElem = ddElem;
        }

        /// <summary>
        /// Returns Continue at once when there are no failures at all.
        /// </summary>
        public FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor)
        {
            if (failuresAccessor.GetSeverity() == FailureSeverity.None)
            {
                return FailureProcessingResult.Continue;
            }

            IList<FailureMessageAccessor> messages = failuresAccessor.GetFailureMessages();

            System.Text.StringBuilder sb = new System.Text.StringBuilder();

            foreach (FailureMessageAccessor failureMessage in messages)
            {
                // The detach resolution is applied only while the element's FailureType is still
                // Invalid, so it happens at most once per element. The method returns on the first
                // message offering it, leaving any later messages in the list unread.
                if (m_ddElem.FailureType == FailureResolutionType.Invalid && failureMessage.HasResolutionOfType(FailureResolutionType.DetachElements))
                {
                    failureMessage.SetCurrentResolutionType(FailureResolutionType.DetachElements);
                    failuresAccessor.ResolveFailure(failureMessage);
                    m_ddElem.FailureType = FailureResolutionType.DetachElements;
                    return FailureProcessingResult.ProceedWithCommit;
                }
                else
                {
                    // Each description ends with a newline, so the text collected from any
                    // non-empty message is longer than two characters.
                    sb.Append(failureMessage.GetDescriptionText() + "\n");
                }
            }

            if (sb.Length > 2)
            {
                m_ddElem.SetErrorString(sb.ToString());
            }

            // Severity is read again after the loop, so the warning and error handling below runs
            // only when no detach resolution caused an early return.
            FailureSeverity severity = failuresAccessor.GetSeverity();
            if(severity == FailureSeverity.Warning)
            {
                // there are failures, but they are only warnings.  Delete them
                // and continue
                failuresAccessor.JournalFailures(messages);
                failuresAccessor.DeleteAllWarnings();

                // mark the element that it had a warning on import.
                m_ddElem.WarningOnImport = true;
               
            }
            else if(severity == FailureSeverity.Error)
            {
                // Ask Revit not to process the modifications and warnings
                // or commit the transaction.
                // This element will not be updated
                failuresAccessor.JournalFailures(messages);
                if (failuresAccessor.CanRollBackPendingTransaction())
                {
                    failuresAccessor.RollBackPendingTransaction();
                }

                return FailureProcessingResult.ProceedWithRollBack;
            }
            
            // Reached when there were no failures to collect, or when only warnings were present
            // and they have been deleted.
            return FailureProcessingResult.Continue;
        }
    }
}
