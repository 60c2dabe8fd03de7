/*
 * Caches external-data link details for each Revit document in two static dictionaries. One maps
 * instance id to its info, and the other maps type id to its instance ids. Add and Remove update
 * both maps together. Readers get copies, so changing a returned set or info object leaves the
 * cache as it was.
 */
using Autodesk.Revit.DB;
using System.Collections.Generic;

namespace Autodesk.LightboxDB
{
    /// <summary>
    /// Holds the ids and data source of one external data instance. The copy constructor duplicates
    /// the five properties so that the cache and its callers hold separate objects.
    /// </summary>
    class ExternalDataInstanceInfo
    {
        public ElementId ExternalDataTypeId { get; set; }
        public ElementId ExternalDataInstanceId { get; set; }
        public string ExternalProjectId { get; set; }
        public string ExternalItemId { get; set; }
        public string DataSource { get; set; }

        public ExternalDataInstanceInfo(ElementId typeId, ElementId instanceId, string projectId, string itemId, string dataSource)
        {
            ExternalDataTypeId = typeId;
            ExternalDataInstanceId = instanceId;
            ExternalProjectId = projectId;
            ExternalItemId = itemId;
            DataSource = dataSource;
        }

        public ExternalDataInstanceInfo(ExternalDataInstanceInfo other)
        {
            ExternalDataTypeId = other.ExternalDataTypeId;
            ExternalDataInstanceId = other.ExternalDataInstanceId;
            ExternalProjectId = other.ExternalProjectId;
            ExternalItemId = other.ExternalItemId;
            DataSource = other.DataSource;
        }
    }

    /// <summary>
    /// Static cache per document with two views of the same data: instance id to info, and type id
    /// to its instance ids. An instance leaves it when it is removed from the document (for a
    /// removal deferred to the user, once the resolution has run), and all go with RemoveAll.
    /// </summary>
    static class ExternalDataInstanceInfoCache
    {
        /// <summary>
        /// Document → instance id → info; read by GetExternalDataInstanceInfo.
        /// </summary>
        static Dictionary<Document, Dictionary<ElementId, ExternalDataInstanceInfo>> _mapDoc2EdiInfo = new Dictionary<Document, Dictionary<ElementId, ExternalDataInstanceInfo>>();
        /// <summary>
        /// Document → type id → instance ids; read by GetInstanceIds.
        /// </summary>
        static Dictionary<Document, Dictionary<ElementId, HashSet<ElementId>>> _mapDoc2typeInstances = new Dictionary<Document, Dictionary<ElementId, HashSet<ElementId>>>();

        /// <summary>
        /// A null doc makes this a no-op.
        /// </summary>
        public static void Add(Document doc, ElementId typeId, ElementId instanceId, string projectId, string itemId, string dataSource)
        {
            if(null != doc)
            {
                ExternalDataInstanceInfo ediInfo = new ExternalDataInstanceInfo(typeId, instanceId, projectId, itemId, dataSource);
                Dictionary<ElementId, ExternalDataInstanceInfo> heInfo = null;
                if (_mapDoc2EdiInfo.TryGetValue(doc, out heInfo)==false)
                {
                    heInfo = new Dictionary<ElementId, ExternalDataInstanceInfo>();
                }
                // Dictionary.Add throws on an instance id already cached for this document. That
                // happens before the type map is touched, so the two maps stay in step.
                heInfo.Add(instanceId, ediInfo);
                // Stores the inner dictionary, which is needed when it was just created; for an
                // existing one it reassigns the same object.
                _mapDoc2EdiInfo[doc] = heInfo;

                Dictionary<ElementId, HashSet<ElementId>> heTypeInstances = null;
                if (_mapDoc2typeInstances.TryGetValue(doc, out heTypeInstances) == false)
                {
                    heTypeInstances = new Dictionary<ElementId, HashSet<ElementId>>();
                }
                HashSet<ElementId> setInstances = null;
                if (heTypeInstances.TryGetValue(typeId, out setInstances) == false)
                {
                    setInstances = new HashSet<ElementId>();
                }
                // A duplicate instance id is ignored by the HashSet.
                setInstances.Add(instanceId);
                heTypeInstances[typeId] = setInstances;
                _mapDoc2typeInstances[doc] = heTypeInstances;
            }
        }

        /// <summary>
        /// Unknown documents, types or instances are ignored. An emptied instance set stays under
        /// its type id, so GetInstanceIds then returns an empty set instead of null.
        /// </summary>
        public static void Remove(Document doc, ElementId typeId, ElementId instanceId)
        {
            if(null != doc)
            {
                Dictionary<ElementId, ExternalDataInstanceInfo> heInfo = null;
                if (_mapDoc2EdiInfo.TryGetValue(doc, out heInfo) == true)
                {
                    heInfo.Remove(instanceId);
                }

                Dictionary<ElementId, HashSet<ElementId>> heTypeInstances = null;
                if (_mapDoc2typeInstances.TryGetValue(doc, out heTypeInstances) == true)
                {
                    HashSet<ElementId> setInstances = null;
                    if (heTypeInstances.TryGetValue(typeId, out setInstances) == true)
                    {
                        setInstances.Remove(instanceId);
                    }
                }
            }
        }

        /// <summary>
        /// Drops both maps' entries for the document in one step.
        /// </summary>
        public static void RemoveAll(Document doc)
        {
            if (null != doc)
            {
                _mapDoc2EdiInfo.Remove(doc);
                _mapDoc2typeInstances.Remove(doc);
            }
        }

        /// <summary>
        /// Returns null for a null doc, an uncached document or an unknown type. Otherwise it
        /// returns a new set: for example, two instances cached under a type give a fresh
        /// two-element set that the caller may change freely.
        /// </summary>
        public static HashSet<ElementId> GetInstanceIds(Document doc, ElementId typeId)
        {
            HashSet<ElementId> setInstances = null;
            if (null != doc)
            {
                Dictionary<ElementId, HashSet<ElementId>> heTypeInstances = null;
                if (_mapDoc2typeInstances.TryGetValue(doc, out heTypeInstances) == true)
                {
                    HashSet<ElementId> setTypeInstances = null;
                    if (heTypeInstances.TryGetValue(typeId, out setTypeInstances) == true)
                    {
                        setInstances =  new HashSet<ElementId>(setTypeInstances);
                    }
                }
            }
            return setInstances;
        }

        /// <summary>
        /// Returns a new copy of the cached info, or null when the document or instance is not
        /// cached.
        /// </summary>
        public static ExternalDataInstanceInfo GetExternalDataInstanceInfo(Document doc, ElementId instanceId)
        {
            ExternalDataInstanceInfo info = null;
            Dictionary<ElementId, ExternalDataInstanceInfo> heInfo = null;
            if (_mapDoc2EdiInfo.TryGetValue(doc, out heInfo) == true)
            {
                ExternalDataInstanceInfo tmpInfo = null;
                if (heInfo.TryGetValue(instanceId, out tmpInfo) == true)
                {
                    info = new ExternalDataInstanceInfo(tmpInfo);
                }
            }
            return info;
        }

    }
}
