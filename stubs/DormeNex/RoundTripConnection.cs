// Stand-in of the connection-design add-in (DormeNex): the members the round trip reaches by reflection, with its data in extensible storage.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace DormeNex
{
    /// <summary>
    /// The connection designs of one document. Each member carries its member options and its two
    /// end connections in the member-info schema; the project carries the setup strings, the
    /// versions and the grade and material file mappings in the project-info schema on a
    /// DataStorage. The stand-in designs nothing: it keeps the strings it is given and hands them
    /// back.
    /// </summary>
    public class RoundTripConnection : IDisposable
    {
        // versions of this stand-in
        const int ModelVersion = 1;
        const int Sds2MajorVersion = 2022;
        const string Sds2Version = "2022.10";
        const string Sds2DataVersion = "2022.10.0";

        static readonly Guid MemberInfoSchemaGuid = new Guid("9e4c1a37-5b2d-4f86-a0c3-7d18e2b6f954");
        static readonly Guid ProjectInfoSchemaGuid = new Guid("2f8b6d14-c7a9-4e53-9b21-e5a03c7d4f68");

        readonly Document m_doc;

        // mappings and version given while the document could not be written, stored at the next
        // call that can
        Dictionary<int, string> m_gradeMapping;
        Dictionary<int, string> m_mtrlFileMapping;
        string m_importedVersion;

        public RoundTripConnection(Document doc)
        {
            m_doc = doc;
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// Set while the round trip changes members, so the designer leaves them alone. The
        /// stand-in has no designer to hold back, so it only keeps the flag.
        /// </summary>
        public static bool DisableConnectionDesign { get; set; }

        public static Schema StorageSchemaForMemberInfo
        {
            get
            {
                Schema schema = Schema.Lookup(MemberInfoSchemaGuid);
                if (schema == null)
                {
                    SchemaBuilder builder = new SchemaBuilder(MemberInfoSchemaGuid);
                    builder.SetSchemaName("DormeNexMemberInfo");
                    builder.SetReadAccessLevel(AccessLevel.Public);
                    builder.SetWriteAccessLevel(AccessLevel.Public);
                    builder.AddSimpleField("MemberOptions", typeof(string));
                    builder.AddSimpleField("ConnectionLeft", typeof(string));
                    builder.AddSimpleField("ConnectionRight", typeof(string));
                    schema = builder.Finish();
                }
                return schema;
            }
        }

        public static Schema StorageSchemaForProjectInfo
        {
            get
            {
                Schema schema = Schema.Lookup(ProjectInfoSchemaGuid);
                if (schema == null)
                {
                    SchemaBuilder builder = new SchemaBuilder(ProjectInfoSchemaGuid);
                    builder.SetSchemaName("DormeNexProjectInfo");
                    builder.SetReadAccessLevel(AccessLevel.Public);
                    builder.SetWriteAccessLevel(AccessLevel.Public);
                    builder.AddSimpleField("DD_fsetup", typeof(string));
                    builder.AddSimpleField("DD_jsetup", typeof(string));
                    builder.AddSimpleField("ProjectVersion", typeof(int));
                    builder.AddSimpleField("SDS2Version", typeof(string));
                    builder.AddSimpleField("SDS2DataVersion", typeof(string));
                    // index<TAB>value lines
                    builder.AddSimpleField("GradeMapping", typeof(string));
                    builder.AddSimpleField("MtrlFileMapping", typeof(string));
                    schema = builder.Finish();
                }
                return schema;
            }
        }

        /// <summary>
        /// The first DataStorage carrying the project-info entity, or null.
        /// </summary>
        static DataStorage FindProjectStorage(Document doc)
        {
            Schema schema = StorageSchemaForProjectInfo;
            foreach (DataStorage storage in new FilteredElementCollector(doc).OfClass(typeof(DataStorage)))
            {
                if (storage.GetEntity(schema).IsValid())
                {
                    return storage;
                }
            }
            return null;
        }

        public static bool DocumentIsReady(Document doc)
        {
            return FindProjectStorage(doc) != null;
        }

        /// <summary>
        /// Puts the project-info entity with this stand-in's versions on a new DataStorage, in a
        /// transaction of its own.
        /// </summary>
        public bool Install()
        {
            if (DocumentIsReady(m_doc))
            {
                return true;
            }

            using (Transaction trans = new Transaction(m_doc, "Install connection design"))
            {
                trans.Start();
                Entity entity = new Entity(StorageSchemaForProjectInfo);
                entity.Set<int>("ProjectVersion", ModelVersion);
                entity.Set<string>("SDS2Version", Sds2Version);
                entity.Set<string>("SDS2DataVersion", Sds2DataVersion);
                DataStorage.Create(m_doc).SetEntity(entity);
                return trans.Commit() == TransactionStatus.Committed;
            }
        }

        /// <summary>
        /// 0 when the project has no connection design data.
        /// </summary>
        public int ProjectVersion
        {
            get
            {
                DataStorage storage = FindProjectStorage(m_doc);
                return storage == null ? 0 : storage.GetEntity(StorageSchemaForProjectInfo).Get<int>("ProjectVersion");
            }
        }

        public string GetSDS2Version()
        {
            DataStorage storage = FindProjectStorage(m_doc);
            return storage == null ? null : storage.GetEntity(StorageSchemaForProjectInfo).Get<string>("SDS2Version");
        }

        public string GetSDS2DataVersion()
        {
            DataStorage storage = FindProjectStorage(m_doc);
            return storage == null ? null : storage.GetEntity(StorageSchemaForProjectInfo).Get<string>("SDS2DataVersion");
        }

        /// <summary>
        /// The models of the project now come from this version of the detailing program.
        /// </summary>
        public void SetImportedVersion(string sds2Version)
        {
            m_importedVersion = sds2Version;
            StorePending();
        }

        public bool IsCompatibleForImport(string sds2Version)
        {
            return !string.IsNullOrEmpty(sds2Version) &&
                sds2Version.Split('.')[0] == Sds2MajorVersion.ToString(CultureInfo.InvariantCulture);
        }

        public bool IsCompatibleForImport2(int major)
        {
            return major == Sds2MajorVersion;
        }

        /// <summary>
        /// The stand-in designs with methods I to VI.
        /// </summary>
        public bool IsDesignMethodSupported(int designMethod)
        {
            return designMethod >= 1 && designMethod <= 6;
        }

        /// <summary>
        /// Grade index of the transfer file to the UniqueId of the Revit material.
        /// </summary>
        public void CreateGradesMapping(Dictionary<int, string> mapping, bool inTransaction)
        {
            m_gradeMapping = new Dictionary<int, string>(mapping);
            // the document tells itself whether it can be written now
            StorePending();
        }

        public Dictionary<int, string> GetGradeMapping()
        {
            DataStorage storage = FindProjectStorage(m_doc);
            return storage == null ? new Dictionary<int, string>() :
                ReadMapping(storage.GetEntity(StorageSchemaForProjectInfo).Get<string>("GradeMapping"));
        }

        /// <summary>
        /// Material file index of the transfer file to the file name.
        /// </summary>
        public void SetupMtrlFileMapping(Dictionary<int, string> mapping)
        {
            m_mtrlFileMapping = new Dictionary<int, string>(mapping);
            StorePending();
        }

        /// <summary>
        /// The material file names in index order.
        /// </summary>
        public List<string> GetMtrlFileList()
        {
            DataStorage storage = FindProjectStorage(m_doc);
            if (storage == null)
            {
                return new List<string>();
            }
            Dictionary<int, string> mapping = ReadMapping(storage.GetEntity(StorageSchemaForProjectInfo).Get<string>("MtrlFileMapping"));
            return mapping.OrderBy(item => item.Key).Select(item => item.Value).ToList();
        }

        /// <summary>
        /// Writes what was given while the document could not be written, once it can be and the
        /// project carries its storage.
        /// </summary>
        void StorePending()
        {
            if (!m_doc.IsModifiable)
            {
                return;
            }
            DataStorage storage = FindProjectStorage(m_doc);
            if (storage == null)
            {
                return;
            }

            Entity entity = storage.GetEntity(StorageSchemaForProjectInfo);
            if (m_gradeMapping != null)
            {
                entity.Set<string>("GradeMapping", WriteMapping(m_gradeMapping));
                m_gradeMapping = null;
            }
            if (m_mtrlFileMapping != null)
            {
                entity.Set<string>("MtrlFileMapping", WriteMapping(m_mtrlFileMapping));
                m_mtrlFileMapping = null;
            }
            if (m_importedVersion != null)
            {
                entity.Set<string>("SDS2Version", m_importedVersion);
                m_importedVersion = null;
            }
            storage.SetEntity(entity);
        }

        static string WriteMapping(Dictionary<int, string> mapping)
        {
            StringBuilder builder = new StringBuilder();
            foreach (KeyValuePair<int, string> item in mapping)
            {
                builder.Append(item.Key.ToString(CultureInfo.InvariantCulture)).Append('\t').Append(item.Value).Append('\n');
            }
            return builder.ToString();
        }

        static Dictionary<int, string> ReadMapping(string text)
        {
            Dictionary<int, string> mapping = new Dictionary<int, string>();
            foreach (string line in (text ?? "").Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int tab = line.IndexOf('\t');
                mapping[int.Parse(line.Substring(0, tab), CultureInfo.InvariantCulture)] = line.Substring(tab + 1);
            }
            return mapping;
        }

        /// <summary>
        /// end 0 is the left end, 1 the right end; "" when the member has none.
        /// </summary>
        public string GetConnectionFor(Element member, int end)
        {
            Entity entity = member.GetEntity(StorageSchemaForMemberInfo);
            if (!entity.IsValid())
            {
                return "";
            }
            return entity.Get<string>(end == 0 ? "ConnectionLeft" : "ConnectionRight") ?? "";
        }

        /// <summary>
        /// Stores the end's connection on the member, and its part number in the member's
        /// SDS2_ConnLeft or SDS2_ConnRight parameter where the round trip has bound one.
        /// </summary>
        public void SetConnectionFor(Element member, int end, string connection)
        {
            Schema schema = StorageSchemaForMemberInfo;
            Entity entity = member.GetEntity(schema);
            if (!entity.IsValid())
            {
                entity = new Entity(schema);
            }
            entity.Set<string>(end == 0 ? "ConnectionLeft" : "ConnectionRight", connection);
            member.SetEntity(entity);

            Parameter partParam = member.LookupParameter(end == 0 ? "SDS2_ConnLeft" : "SDS2_ConnRight");
            if (partParam != null)
            {
                partParam.Set(PartNumber(connection));
            }
        }

        /// <summary>
        /// Notifications of the round trip's member changes; the stand-in designs nothing, so there
        /// is nothing to redo.
        /// </summary>
        public void MemberChanged(Element member)
        {
        }

        public void MemberOptionsChanged(Element member)
        {
        }

        public void DeletingMember(Element member)
        {
        }

        public void Finish()
        {
        }

        /// <summary>
        /// Connections of the transfer file (1), native (0) and the old format (2) are the same
        /// text here.
        /// </summary>
        public static string TranslateConnection(string connection, int from, int to)
        {
            return connection;
        }

        /// <summary>
        /// connStr is the end's part number, as the member's SDS2_ConnLeft or SDS2_ConnRight
        /// parameter holds it.
        /// </summary>
        public static string ComputeConnectionHash(string memberStr, string connStr, int end)
        {
            return Hex(SHA1.Create(), (memberStr ?? "") + "\n" + (connStr ?? "") + "\n" + end.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// The hash the member gets once the transfer file's connection is stored with
        /// SetConnectionFor; the grade and material indexes in the text need no mapping here.
        /// </summary>
        public string MapAndComputeConnectionHash(string memberStr, string connection, int end)
        {
            return ComputeConnectionHash(memberStr, PartNumber(connection), end);
        }

        static string PartNumber(string connection)
        {
            return Hex(MD5.Create(), connection ?? "");
        }

        static string Hex(HashAlgorithm algorithm, string text)
        {
            using (algorithm)
            {
                byte[] hash = algorithm.ComputeHash(Encoding.UTF8.GetBytes(text));
                return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
            }
        }
    }
}
