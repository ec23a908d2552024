using System;
using System.Reflection;
using System.Collections.Generic;

using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace CalreDex
{
    /// <summary>
    /// All functionality with DormeNex.dll is isolated to this class, which is loaded through
    /// RevitSentry.
    /// </summary>
    class ConnDesignPull : IDisposable
    {
        object objConnDesign;

        MethodInfo callComputeConnectionHash = null;
        MethodInfo callDispose = null;
        MethodInfo callGetMtrlFileList = null;
        MethodInfo callGetGradeMapping = null;
        MethodInfo callTranslateConnection = null;
        PropertyInfo setConnDesignDisable = null;

        PropertyInfo getMemberInfoStorage;
        PropertyInfo getProjectInfoStorage;
        PropertyInfo getProjectVersion;

        MethodInfo getSDS2Version;
        MethodInfo getSDS2DataVersion;

        MethodInfo callGetConnectionFor;
        MethodInfo callSetConnectionFor;

        MethodInfo callDocumentIsReady;

        /// <summary>
        /// Load the DormeNex class and all its methods on initialization.
        /// </summary>
        /// <param name="revitDoc"></param>
        internal ConnDesignPull(Document revitDoc)
        {
            if (RevitSentry.IsConnDesignInstalled)
            {
                ConstructorInfo ctor = RevitSentry.ConnDesignClass.GetConstructor(new Type[] { typeof(Document) });
                if(ctor != null)
                {
                    // Only instance-bound calls (material files, grade mapping, Dispose, per-end
                    // get/set) depend on a (Document) constructor; without one they stay null and
                    // their wrappers fall back to empty results.
                    objConnDesign = ctor.Invoke(new object[] { revitDoc });
                    callGetMtrlFileList = RevitSentry.ConnDesignClass.GetMethod("GetMtrlFileList", new Type[] { });
                    callGetGradeMapping = RevitSentry.ConnDesignClass.GetMethod("GetGradeMapping", new Type[] { });
                    callDispose = RevitSentry.ConnDesignClass.GetMethod("Dispose", new Type[] { });
                    callGetConnectionFor = RevitSentry.ConnDesignClass.GetMethod("GetConnectionFor", new Type[] { typeof(Element), typeof(int) });
                    callSetConnectionFor = RevitSentry.ConnDesignClass.GetMethod("SetConnectionFor", new Type[] { typeof(Element), typeof(int), typeof(string) });
                }

                // Static entry points are looked up whether or not the constructor exists, since
                // they are invoked with a null target and need no instance.
                callTranslateConnection = RevitSentry.ConnDesignClass.GetMethod("TranslateConnection", new Type[] { typeof(string), typeof(int), typeof(int) });
                callComputeConnectionHash = RevitSentry.ConnDesignClass.GetMethod("ComputeConnectionHash", new Type[] { typeof(string), typeof(string), typeof(int) });
                callDocumentIsReady = RevitSentry.ConnDesignClass.GetMethod("DocumentIsReady", new Type[] { typeof(Document) });

                setConnDesignDisable = RevitSentry.ConnDesignClass.GetProperty("DisableConnectionDesign", typeof(bool));
                // Connection design is switched off for as long as this bridge lives; Dispose
                // switches it back on, so every instance must be disposed. A library without the
                // property has nothing to switch.
                setConnDesignDisable?.GetSetMethod().Invoke(null, new object[] { true });

                getMemberInfoStorage = RevitSentry.ConnDesignClass.GetProperty("StorageSchemaForMemberInfo", typeof(Schema));
                getProjectVersion = RevitSentry.ConnDesignClass.GetProperty("ProjectVersion", typeof(int));
                getSDS2Version = RevitSentry.ConnDesignClass.GetMethod("GetSDS2Version", new Type[] { });
                getSDS2DataVersion = RevitSentry.ConnDesignClass.GetMethod("GetSDS2DataVersion", new Type[] { });
                getProjectInfoStorage = RevitSentry.ConnDesignClass.GetProperty("StorageSchemaForProjectInfo", typeof(Schema));
            }
        }

        /// <summary>
        /// end selects the member end; with no library the result is an empty string, never null.
        /// </summary>
        internal string GetConnectionFor(Element e, int end)
        {
            if (callGetConnectionFor != null)
            {
                return callGetConnectionFor.Invoke(objConnDesign, new object[] { e, end }) as string;
            }
            else return "";
        }

        /// <summary>
        /// Silently does nothing when the library is absent, so callers cannot tell a skipped write
        /// from a stored one.
        /// </summary>
        internal void SetConnectionFor(Element e, int end, string data)
        {
            if (callSetConnectionFor != null)
            {
                callSetConnectionFor.Invoke(objConnDesign, new object[] { e, end, data });
            }
        }

        /// <param name="blob"></param>
        /// <param name="from"> 0: native data; 1: SDS/2 export file; 2: old format</param>
        /// <param name="to"> 0: native data; 1: SDS/2 export file; 2: old format</param>
        internal string TranslateConnection(string blob, int from, int to)
        {
            if (callTranslateConnection != null)
            {
                // The result is cast directly, so a null return from the library replaces the
                // input with null rather than keeping the original blob.
                blob = (string)callTranslateConnection.Invoke(null, new object[] { blob, from, to });
            }
            // When the library is absent, the blob comes back unchanged whatever from and to are.
            return blob;
        }

        /// <summary>
        /// we can't generate the connection hash using the member otherwise we'd start a 
        /// chicken-and-egg optimisation problem in the connection designer (remove slider bug).
        /// Because of this all hashes are generated inside the connection modelling code.
        /// </summary>
        /// <param name="end"> 0 for end1, 1 for end2. </param>
        public string ComputeConnectionHash(string memberStr, string connStr, int end)
        {
            if (callComputeConnectionHash != null)
            {
                return (string)callComputeConnectionHash.Invoke(objConnDesign, new object[] { memberStr, connStr, end });
            }
            else
            {
                // Without the library, the hash comes from the connection string alone; memberStr
                // and end are ignored, so both member ends with identical data hash the same.
                return StructuralMember.GenerateHash(connStr);
            }
        }

        internal bool DocumentIsReady(Document revitDoc)
        {
            // False both when the library lacks this method and when it reports the document not
            // ready.
            return callDocumentIsReady != null && (bool)callDocumentIsReady.Invoke(null, new object[] { revitDoc });
        }

        public Dictionary<int, string> GetGradeMapping()
        {
            if (callGetGradeMapping != null)
            {
                return (Dictionary<int, string>)callGetGradeMapping.Invoke(objConnDesign, new object[] { });
            }
            else return new Dictionary<int, string>();
        }

        public List<string> GetMtrlFileList()
        {
            if (callGetMtrlFileList != null)
            {
                return (List<string>)callGetMtrlFileList.Invoke(objConnDesign, new object[] { });
            }
            else return new List<string>();
        }

        /// <summary>
        /// Dispose objConnDesign if it exists.
        /// </summary>
        public void Dispose()
        {
            // Re-enabling comes before disposing the library object, so the static flag is
            // restored even if Dispose on the instance throws.
            if (setConnDesignDisable != null)
            {
                setConnDesignDisable.GetSetMethod().Invoke(null, new object[] { false });
            }

            if (callDispose != null)
            {
                callDispose.Invoke(objConnDesign, new object[] { });
            }
        }

        /// <summary>
        /// Returns the storage schema for member info
        /// for this version of the Connection Design code.
        /// </summary>
        internal Schema StorageSchemaForMemberInfo
        {
            get
            {
                if (getMemberInfoStorage == null)
                {
                    return null;
                }
                else return getMemberInfoStorage.GetMethod.Invoke(null, new object[] { }) as Schema;
            }
        }

        /// <summary>
        /// It's the data storage of some common info about the Connection Design dll.
        /// 
        /// The SDS/2 version string for the _model_ can only be in here, which is lame, as that
        /// information has to be moved when the project version X model and Y connection design code
        /// versions don't match.
        /// </summary>
        internal Schema StorageSchemaForProjectInfo
        {
            get
            {
                if (getProjectInfoStorage == null)
                {
                    return null;
                }
                else return getProjectInfoStorage.GetMethod.Invoke(null, new object[] { }) as Schema;
            }
        }

        /// <summary>
        /// Finds the first DataStorage holding a valid project info entity.
        /// </summary>
        private void GetEntity(Document doc, out Entity entity, out DataStorage elem)
        {
            FilteredElementCollector col = new FilteredElementCollector(doc);
            FilteredElementCollector filteredList = col.OfClass(typeof(DataStorage));
            entity = null;
            elem = null;
            foreach (DataStorage item in filteredList)
            {
                // The schema getter runs again on every loop pass because the property re-invokes
                // reflection each time.
                Entity e = item.GetEntity(StorageSchemaForProjectInfo);
                if (e.IsValid())
                {
                    entity = e;
                    elem = item;
                    // Only the first DataStorage holding a valid entity is used; any later ones
                    // are ignored for both reads and writes.
                    return;
                }
            }
        }

        /// <summary>
        /// default_ is returned only when no DataStorage carries the project schema; if one does,
        /// the field value is read as is.
        /// </summary>
        public T GetData<T>(Document doc, string name, T default_)
        {
            DataStorage elem = null;
            Entity entity = null;
            GetEntity(doc, out entity, out elem);

            if (entity == null)
            {
                return default_;
            }
            else return entity.Get<T>(name);
        }

        public void SetData<T>(Document doc, string name, T value)
        {
            DataStorage elem = null;
            Entity entity = null;
            GetEntity(doc, out entity, out elem);

            // Unlike the per-member SetData, no new entity or DataStorage is created here, so the
            // write is dropped when project info storage does not exist yet.
            if (entity == null)
            {
                return;
            }
            else
            {
                entity.Set<T>(name, value);
                // Entity is a value copy, so it must be written back to the element for the change
                // to persist.
                elem.SetEntity(entity);
            }
        }

        /// <summary>
        /// Return the version of the connection designer models in this project revitDoc.
        /// -1 -> read error
        ///  0 -> no data found
        /// >0 -> normal read
        /// </summary>
        internal int ProjectVersion
        {
            get
            {
                if(getProjectVersion == null)
                {
                    return -1;
                }
                // Read as an instance getter on objConnDesign, unlike the two storage schemas,
                // which are read statically.
                return (int)getProjectVersion.GetMethod.Invoke(objConnDesign, new object[] { });
            }
        }

        /// <summary>
        /// Return the semantic version number of the ConnectionDesignLibrary that created
        /// this project revitDoc.
        /// null when ProjectVersion is 0.
        /// </summary>
        public string GetSDS2Version()
        {
            if(getSDS2Version == null)
            {
                return null;
            }
            return (string)getSDS2Version.Invoke(objConnDesign, new object[] { });
        }

        /// <summary>
        /// Old versions only fetch the first four digits of SDS/2 version.
        /// </summary>
        public string GetSDS2DataVersion()
        {
            if (getSDS2DataVersion == null)
            {
                return null;
            }
            return (string)getSDS2DataVersion.Invoke(objConnDesign, new object[] { });
        }

        public T GetData<T>(Element member, string name, T default_)
        {
            Schema schema = StorageSchemaForMemberInfo;
            Entity entity = member.GetEntity(schema);

            // An element without the member schema gives an invalid entity, not null, so the
            // default is chosen by validity.
            if (!entity.IsValid())
            {
                return default_;
            }
            else return entity.Get<T>(name);
        }

        public void SetData<T>(Element member, string name, T value)
        {
            Schema schema = StorageSchemaForMemberInfo;
            Entity entity = member.GetEntity(schema);

            // if we don't do this, then we'll segfault the Connection Design renderer and probably Revit.
            if (!entity.IsValid())
            {
                // A fresh entity is built against the current schema, so the element then carries
                // only the field being set, with other fields at their schema defaults.
                entity = new Entity(schema);
            }
            entity.Set<T>(name, value);
            // Writing an entity needs an open transaction on the element's document.
            member.SetEntity(entity);
        }
    }
}
