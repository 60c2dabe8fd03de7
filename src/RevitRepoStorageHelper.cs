/*
 * Keeps Lightbox entity repositories for Revit documents and saves them inside each document's
 * generic local storage, one store of JSON strings per entity type. Each open document gets a
 * generated project id, held in two static maps so that lookups work in both directions.
 * DocumentOpened loads the stored JSON into the engine's in-memory repositories; under a debug
 * mode, workshared models can instead load it from a JSON file beside the central model.
 * CommitChanges writes each unit-of-work change set back to the stores, and for workshared or
 * cloud models it also keeps add, delete and modify journals of local edits. It records undo items
 * keyed by Guid. Sync to central is a set order of calls: PrepareForSaveToCentral backs up and
 * hides the local data, then SaveToCentralSucceeded or SaveToCentralFailed ends the cycle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LightboxCore;
using LightboxCore.Repository;
using LightboxCore.Model;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;

using Autodesk.Revit.ExternalService;
using Autodesk.LightboxDB.WorkSharing;

using System.IO;

using Newtonsoft.Json;
using Autodesk.LightboxDB.UndoRedo;
using LightboxCoreImpl.UnitOfWork;
using Autodesk.LightboxDB;

using LightboxCoreImpl.MemoryRepositoryImpl;
using Reference = LightboxCore.Model.Reference;

namespace Autodesk.LightboxDB
{
    public class RevitRepoStorageHelper : IChangesCommitHelper, IGenericRepoHelper
    {
        /// <summary>
        /// Document-to-id half of a pair of static maps kept in step: GetOrCreateLightboxProjectId
        /// adds to both and DocumentClosing removes from both, so they are shared by every
        /// instance.
        /// </summary>
        private static Dictionary<Autodesk.Revit.DB.Document, string> _LBIdByDocuments = new Dictionary<Document, string>();
        /// <summary>
        /// Id-to-document half of the pair, used by GetRevitDocument to resolve the project id that
        /// CommitChanges receives.
        /// </summary>
        private static Dictionary<string, Autodesk.Revit.DB.Document> _DocumentsByLBId = new Dictionary<string, Document>();

        /// <summary>
        /// Undo items grouped first by project id and then by the item's Guid; CommitChanges fills
        /// it when bAddUndoInfo is true, and GetUndoItem reads it.
        /// </summary>
        private static
            Dictionary<string, Dictionary<Guid, Autodesk.LightboxDB.UndoRedo.GenericRepoUndoItem>>
            _UndoItems = new Dictionary<string, Dictionary<Guid, Autodesk.LightboxDB.UndoRedo.GenericRepoUndoItem>>();



        /// <summary>
        /// Merger created by PrepareForSaveToCentral to hold the backed-up local data across a sync
        /// to central; SaveToCentralSucceeded and SaveToCentralFailed set it back to null.
        /// </summary>
        private RepositoriesMerger _rmSTCHelper;

        /// <summary>
        /// Base store names, one per entity type; GetRepoName maps a type to one of these, and the
        /// local journal names extend them with a suffix.
        /// </summary>
        private const string _refsRepoName = "LB_References";
        private const string _rulesSetsRepoName = "LB_RulesSets";
        private const string _assocsRepoName = "LB_Associations";
        private const string _changesRepoName = "LB_Changes";
        private const string _elemsGroupsRepoName = "LB_ElementsGroups";

        /// <summary>
        /// Metadata store; CommitChanges creates it with a version entry when it is missing, and
        /// DocumentOpened reads external data only if it exists.
        /// </summary>
        private const string _metaRepoName = "LB_MetaData";


        private static RevitRepoStorageHelper _Instance = null;

        /// <summary>
        /// Created on the first read and reused afterwards; the sync-to-central state in
        /// _rmSTCHelper lives on this single object.
        /// </summary>
        public static RevitRepoStorageHelper Instance
        {
            get
            {
                if (_Instance == null)
                {
                    _Instance = new RevitRepoStorageHelper();
                }
                return _Instance;
            }
        }

        /// <summary>
        /// Returns the main store name for the five supported entity types, or null for any other
        /// T; for example, GetRepoName&lt;Reference&gt;() gives "LB_References".
        /// </summary>
        public static string GetRepoName<T>()
        {
            string strRet = null;
            if (typeof(T) == typeof(Association))
            {
                strRet = _assocsRepoName;
            }
            else if (typeof(T) == typeof(Reference))
            {
                strRet = _refsRepoName;
            }
            else if (typeof(T) == typeof(RulesSet))
            {
                strRet = _rulesSetsRepoName;
            }
            else if (typeof(T) == typeof(ChangeInfo))
            {
                strRet = _changesRepoName;
            }
            else if (typeof(T) == typeof(ElementsGroup))
            {
                strRet = _elemsGroupsRepoName;
            }
            return strRet;
        }

        /// <summary>
        /// Name of the store that records entities added locally in a workshared or cloud model;
        /// null for unsupported types, like GetRepoName.
        /// </summary>
        public static string GetRepoName_LocalAdd<T>()
        {
            string strRet = null;
            if (typeof(T) == typeof(Association))
            {
                strRet = "LB_Associations_local_add";
            }
            else if (typeof(T) == typeof(Reference))
            {
                strRet = "LB_References_local_add";
            }
            else if (typeof(T) == typeof(RulesSet))
            {
                strRet = "LB_RulesSets_local_add";
            }
            else if (typeof(T) == typeof(ChangeInfo))
            {
                strRet = "LB_Changes_local_add";
            }
            else if (typeof(T) == typeof(ElementsGroup))
            {
                strRet = "LB_ElementsGroups_local_add";
            }
            return strRet;
        }

        /// <summary>
        /// Name of the store that records entities deleted locally; each value is the entity's JSON
        /// as it was when removed.
        /// </summary>
        public static string GetRepoName_LocalDel<T>()
        {
            string strRet = null;
            if (typeof(T) == typeof(Association))
            {
                strRet = "LB_Associations_local_del";
            }
            else if (typeof(T) == typeof(Reference))
            {
                strRet = "LB_References_local_del";
            }
            else if (typeof(T) == typeof(RulesSet))
            {
                strRet = "LB_RulesSets_local_del";
            }
            else if (typeof(T) == typeof(ChangeInfo))
            {
                strRet = "LB_Changes_local_del";
            }
            else if (typeof(T) == typeof(ElementsGroup))
            {
                strRet = "LB_ElementsGroups_local_del";
            }
            return strRet;
        }

        /// <summary>
        /// Name of the store that records entities modified locally; each value is the entity's
        /// latest JSON.
        /// </summary>
        public static string GetRepoName_LocalMod<T>()
        {
            string strRet = null;
            if (typeof(T) == typeof(Association))
            {
                strRet = "LB_Associations_local_mod";
            }
            else if (typeof(T) == typeof(Reference))
            {
                strRet = "LB_References_local_mod";
            }
            else if (typeof(T) == typeof(RulesSet))
            {
                strRet = "LB_RulesSets_local_mod";
            }
            else if (typeof(T) == typeof(ChangeInfo))
            {
                strRet = "LB_Changes_local_mod";
            }
            else if (typeof(T) == typeof(ElementsGroup))
            {
                strRet = "LB_ElementsGroups_local_mod";
            }
            return strRet;
        }

        /// <summary>
        /// The metadata store exists once any change has been committed, so DocumentOpened treats
        /// it as the sign that stored data may exist.
        /// </summary>
        public static string GetRepoName_Meta()
        {
            return _metaRepoName;
        }

        /// <summary>
        /// Looks up the document's id, and on the first call makes a new Guid string and registers
        /// it in both maps; later calls for the same document return that same id until
        /// DocumentClosing drops it.
        /// </summary>
        public static string GetOrCreateLightboxProjectId(Autodesk.Revit.DB.Document doc)
        {
            string strRet = null;
            _LBIdByDocuments.TryGetValue(doc, out strRet);
            if (strRet == null)
            {
                strRet = System.Guid.NewGuid().ToString();
                _LBIdByDocuments.Add(doc, strRet);
                _DocumentsByLBId.Add(strRet, doc);
            }
            return strRet;
        }

        /// <summary>
        /// This call must be protected by a transaction.
        /// </summary>
        public static string GetCentralModelPath(Autodesk.Revit.DB.Document doc)
        {
            // Stays empty when the document has no valid central path or when the lookup throws;
            // errors are posted as debug warnings and not rethrown.
            string strRet = "";
            try
            {

                ModelPath projectModelPath = doc.GetWorksharingCentralModelPath();
                if (projectModelPath != null && projectModelPath.IsValidObject)
                {
                    strRet = ModelPathUtils.ConvertModelPathToUserVisiblePath(projectModelPath);
                }
            }
            catch (Exception ex)
            {
                string strErr = "Error obtaining central model path for file " + doc.PathName + System.Environment.NewLine + ex.Message;
                Autodesk.Revit.ApplicationServices.Application.PostInHouseDbgWarn(strErr, "Dana Reyes", "2021/10/28");
            }
            return strRet;
        }

        /// <summary>
        /// Derives the external data file as a sibling of the central model, with "_data.json"
        /// replacing the extension; for example, a central file Model.rvt in folder F gives
        /// F/Model_data.json.
        /// </summary>
        public static string GetCentralDataPath(Autodesk.Revit.DB.Document doc)
        {
            // This call must be protected by a transaction.
            string strRet = "";
            string strCentralPath = GetCentralModelPath(doc);

            // Without an existing central file on disk the result stays empty, and callers then
            // skip file reading and writing.
            if (!string.IsNullOrEmpty(strCentralPath) && System.IO.File.Exists(strCentralPath))
            {
                try
                {
                    string strDirName = System.IO.Path.GetDirectoryName(strCentralPath);
                    string strFileName = System.IO.Path.GetFileNameWithoutExtension(strCentralPath);
                    strFileName += "_data.json";

                    strRet = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(strCentralPath), strFileName);
                }
                catch (Exception ex)
                {
                    string strErr = "Error obtaining data path for file " + strCentralPath + System.Environment.NewLine + ex.Message;
                    Autodesk.Revit.ApplicationServices.Application.PostInHouseDbgWarn(strErr, "Dana Reyes", "2021/10/28");
                }
            }

            return strRet;
        }

        /// <summary>
        /// Returns null when no document is registered under the id, for example after the document
        /// was closed.
        /// </summary>
        public static Document GetRevitDocument(string lightboxProjectId)
        {
            Document doc = null;
            _DocumentsByLBId.TryGetValue(lightboxProjectId, out doc);
            return doc;
        }

        /// <summary>
        /// Removes the document from both maps, so the document will get a fresh id if it is opened
        /// again.
        /// </summary>
        public static void DocumentClosing(Autodesk.Revit.DB.Document rvtDoc)
        {
            string LBId = null;
            _LBIdByDocuments.TryGetValue(rvtDoc, out LBId);
            if (LBId != null)
            {
                _LBIdByDocuments.Remove(rvtDoc);
                _DocumentsByLBId.Remove(LBId);
            }
        }

        /// <summary>
        /// Takes the presence of the References store as the marker that Lightbox data was saved
        /// inside the document; the other stores are not checked.
        /// </summary>
        static private bool LBDataInRepo(GenericRepoLocalStorage grls)
        {
            bool bLBDataExists = true;

            string strRepoName = GetRepoName<Reference>();
            GenericRepo localRepo = grls.GetRepoData(strRepoName);
            if (localRepo == null)
            {
                bLBDataExists = false;
            }
            return bLBDataExists;
        }

        /// <summary>
        /// Loads one entity type from its document store into the engine repository for the
        /// project; each stored value is one entity's JSON, and the keys are not used here.
        /// </summary>
        public static void InitRepo<T>(GenericRepoLocalStorage grls, string strLBProjectId)
        {
            IRepository<T> mr_abstract = LightboxCore.Engine.GetRepository<T>(strLBProjectId);
            // Only repositories that expose IInternalRepoSetup can be filled; any other repository
            // leaves this call without effect.
            if (mr_abstract is IInternalRepoSetup<T> mr)
            {
                string strRepoName = GetRepoName<T>();
                GenericRepo localRepo = grls.GetRepoData(strRepoName);
                if (localRepo != null)
                {
                    try
                    {
                        foreach (var kvp in localRepo)
                        {
                            T obj = JsonConvert.
                                DeserializeObject<T>(kvp.Value);
                            // Values that deserialize to null are skipped, and an exception ends
                            // the loop for this type after the entries added so far, with a debug
                            // warning.
                            if (obj != null)
                            {
                                mr.InternalAdd(obj);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        string strErr = "Cannot initialiaze " + strRepoName + System.Environment.NewLine + ex.Message;
                        Autodesk.Revit.ApplicationServices.Application.PostInHouseDbgWarn(strErr, "Lee Carter", "2021/08/04");
                    }
                }
            }
        }

        /// <summary>
        /// Overload used for arrays read from the external file; a null array, which fillLBData
        /// produces for an empty repository, loads nothing.
        /// </summary>
        public static void InitRepo<T>(T[] data, string strLBProjectId)
        {
            if (data != null)
            {
                IRepository<T> mr_abstract = LightboxCore.Engine.GetRepository<T>(strLBProjectId);
                if (mr_abstract is IInternalRepoSetup<T> mr)
                {
                    foreach (T obj in data)
                    {
                        mr.InternalAdd(obj);
                    }

                }
            }

        }

        /// <summary>
        /// Loads a document's stored data at open time; nothing happens if the document has no
        /// generic local storage.
        /// </summary>
        public static void DocumentOpened(Autodesk.Revit.DB.Document rvtDoc)
        {
            GenericRepoLocalStorage grls = GenericRepoLocalStorage.GetGenericRepoLocalStorage(rvtDoc);
            if (grls != null)
            {
                // The id is registered even if nothing is loaded, so that CommitChanges can later
                // find this document through GetRevitDocument.
                string strLBid = GetOrCreateLightboxProjectId(rvtDoc);

                // In the external-data debug mode, workshared models load only when the metadata
                // store exists: from the document if its References store is there, otherwise from
                // the JSON file, which is then copied into the document.
                if (rvtDoc.IsWorkshared &&
                    Application.IsDebugModeSet("Lightbox_SaveCentralDataExternally"))
                {
                    string strRepoName = GetRepoName_Meta();
                    GenericRepo metaRepo = grls.GetRepoData(strRepoName);
                    if (metaRepo != null)
                    {
                        if (LBDataInRepo(grls))
                        {
                            ReadLBDataFromGRLS(grls, strLBid);
                        }
                        else
                        {
                            ReadLBDataFromFile(rvtDoc);
                            // The copy writes into the document's storage, so it runs inside its
                            // own transaction.
                            using (var t = new Transaction(rvtDoc,
                                Autodesk.LightboxDB.Properties.Resources.String_UpdateLBData))
                            {
                                t.Start();
                                WriteLBDataToGRLS(grls, strLBid);
                                t.Commit();
                            }
                        }
                    }
                }
                else
                {
                    // Every other case, including non-workshared documents under the debug mode,
                    // reads straight from the document stores.
                    ReadLBDataFromGRLS(grls, strLBid);
                }

                string strRepoNm = GetRepoName<Association>();
                var assocsRepo = grls.GetRepoData(strRepoNm);
                // When any associations are stored, a graphical update is requested with an empty
                // element set.
                if (assocsRepo != null && assocsRepo.Any())
                {
                    Autodesk.Revit.DB.LightboxClientManager.GetInstance().
                          RequestGraphicalUpdateForElements(
                              rvtDoc, new HashSet<Autodesk.Revit.DB.ElementId>(), true);
                }
            }

        }

        /// <summary>
        /// Applies the change set's entries for one entity type to that type's main store, keyed by
        /// entity key: removals first, then additions, then modifications written with their New
        /// value.
        /// </summary>
        private bool CommitFinalChanges<T>(
                    GenericRepoLocalStorage grls,
                    LightboxCoreImpl.UnitOfWork.ChangeSet cs)
                   where T : class
        {
            bool bRet = true;

            string strRepoName = GetRepoName<T>();
            LightboxCoreImpl.UnitOfWork.RepoData<T> repoData = cs.GetRepoData<T>();

            // A change set that does not touch this type leaves the store alone, and no empty
            // store is created.
            if (repoData.Any())
            {
                GenericRepo localRepo = grls.GetRepoData(strRepoName);
                if (localRepo != null)
                {
                    foreach (var kvp in repoData.EntsRemoved)
                    {
                        // The store call comes before && bRet, so every entry is still applied
                        // after an earlier failure, and the result becomes false if any call
                        // fails.
                        bRet = localRepo.Remove(kvp.Key) && bRet;
                    }

                    foreach (var kvp in repoData.EntsAdded)
                    {
                        string strData = JsonConvert.SerializeObject(kvp.Value);
                        if (strData != null)
                        {
                            bRet = localRepo.Add(kvp.Key, strData) && bRet;
                        }
                    }

                    foreach (var kvp in repoData.EntsModified)
                    {
                        string strData = JsonConvert.SerializeObject(kvp.Value.New);
                        if (strData != null)
                        {
                            bRet = localRepo.AddOrUpdate(kvp.Key, strData) && bRet;
                        }
                    }
                }

                else
                {
                    // With no store yet, removals and modifications have nothing to act on: they
                    // are dropped, with a warning and a false result.
                    if (repoData.EntsRemoved.Any() || repoData.EntsModified.Any())
                    {
                        Autodesk.Revit.ApplicationServices.Application.
                            PostInHouseDbgWarn("Found modified or deleted entities for uninitialized repository.", "Robin Hale", "2021/10/01");
                        bRet = false;
                    }

                    // The new store is built from the additions alone; for example, two additions
                    // and one removal create a store with two entries and return false.
                    Dictionary<string, string> dataToSave = new Dictionary<string, string>();


                    foreach (var kvp in repoData.EntsAdded)
                    {
                        string strData = JsonConvert.SerializeObject(kvp.Value);
                        if (strData != null)
                        {
                            dataToSave[kvp.Key] = strData;
                        }
                    }

                    grls.SetRepoData(strRepoName, dataToSave);
                }
            }
            return bRet;
        }

        /// <summary>
        /// Keeps per-type journals of what this local copy changed: the _local_add, _local_del and
        /// _local_mod stores, which the branches below try to keep so that a key sits in only one
        /// of them.
        /// </summary>
        private bool CommitIncrementalChanges<T>(
            GenericRepoLocalStorage grls,
            LightboxCoreImpl.UnitOfWork.ChangeSet cs)
            where T : class
        {
            bool bRet = true;

            string strRepoNameAdd = GetRepoName_LocalAdd<T>();
            string strRepoNameDel = GetRepoName_LocalDel<T>();
            string strRepoNameMod = GetRepoName_LocalMod<T>();
            LightboxCoreImpl.UnitOfWork.RepoData<T> repoData = cs.GetRepoData<T>();

            // Journals are created only when this type has changes, so untouched types leave no
            // empty stores.
            if (repoData.Any())
            {
                GenericRepo localRepoAdd = grls.GetRepoData(strRepoNameAdd);
                GenericRepo localRepoDel = grls.GetRepoData(strRepoNameDel);
                GenericRepo localRepoMod = grls.GetRepoData(strRepoNameMod);

                // A journal that cannot be created only triggers a warning; the loops below still
                // run.
                if (localRepoAdd == null)
                {
                    grls.SetRepoData(strRepoNameAdd, new Dictionary<string, string>());
                    localRepoAdd = grls.GetRepoData(strRepoNameAdd);
                    if (localRepoAdd == null)
                    {
                        Autodesk.Revit.ApplicationServices.Application.PostInHouseDbgWarn("failed to initialize local changes repository.", "Robin Hale", "2021/10/01");
                    }
                }

                if (localRepoDel == null)
                {
                    grls.SetRepoData(strRepoNameDel, new Dictionary<string, string>());
                    localRepoDel = grls.GetRepoData(strRepoNameDel);
                    if (localRepoDel == null)
                    {
                        Autodesk.Revit.ApplicationServices.Application.PostInHouseDbgWarn("failed to initialize local changes repository.", "Robin Hale", "2021/10/01");
                    }
                }
                if (localRepoMod == null)
                {
                    grls.SetRepoData(strRepoNameMod, new Dictionary<string, string>());
                    localRepoMod = grls.GetRepoData(strRepoNameMod);
                    if (localRepoMod == null)
                    {
                        Autodesk.Revit.ApplicationServices.Application.PostInHouseDbgWarn("failed to initialize local changes repository.", "Robin Hale", "2021/10/01");
                    }
                }

                // A removal cancels a local addition outright; otherwise the key is dropped from
                // the modify journal and recorded as deleted with its last JSON. For example,
                // adding K in one commit and removing it in the next leaves K in no journal.
                foreach (var kvp in repoData.EntsRemoved)
                {
                    // cancel if exists in adds
                    // remove from mods otherwise
                    // add to deletes otherwise
                    string strEntHash = null;
                    bool bExistsInAdds = localRepoAdd.Find(kvp.Key, ref strEntHash);
                    if (bExistsInAdds)
                    {
                        bRet = localRepoAdd.Remove(kvp.Key) && bRet;
                    }
                    else
                    {
                        // we should not have this hash in more than
                        // one place (mods or dels)
                        localRepoMod.Remove(kvp.Key);

                        // ent does not exist in local changes list
                        // add it as deleted ... regardless of its hash
                        string strData = JsonConvert.SerializeObject(kvp.Value);
                        if (strData != null)
                        {
                            bRet = localRepoDel.AddOrUpdate(kvp.Key, strData) && bRet;
                        }
                    }
                }

                // An addition first checks whether the key was deleted locally, then whether it
                // was modified, and only otherwise records it as a new addition.
                foreach (var kvp in repoData.EntsAdded)
                {
                    string strData = JsonConvert.SerializeObject(kvp.Value);
                    if (strData != null)
                    {
                        // if we removed it and re-added it, there is nothing to do
                        string strEntHashInDels = null;
                        bool bExistsInDels = localRepoDel.Find(kvp.Key, ref strEntHashInDels);
                        // Re-adding a deleted key removes it from the delete journal; if the new
                        // JSON differs from the JSON saved at deletion, the key is recorded as
                        // modified. For example, deleting K with JSON A and re-adding A leaves no
                        // trace, while re-adding B puts B in the modify journal.
                        if (bExistsInDels)
                        {
                            bRet = localRepoDel.Remove(kvp.Key) && bRet;
                            if (strEntHashInDels.CompareTo(strData) != 0)
                            {
                                // We "just" added it but there were local psuedo changes
                                // now that it's back, resume the editting where
                                // by putting it in updated list
                                bRet = localRepoMod.Add(kvp.Key, strData) && bRet;
                            }

                            // if hashes are identifical, forget about it ....
                            // it's back where it was
                        }
                        else
                        {
                            // it might be in the modified list ...
                            // update it there:
                            string strEntHashInMods = null;
                            bool bExistsInMods = localRepoMod.Find(kvp.Key, ref strEntHashInMods);
                            if (bExistsInMods)
                            {
                                bRet = localRepoMod.AddOrUpdate(kvp.Key, strData) && bRet;
                            }
                            else
                            {
                                // we can substitute a deleted key or add it anew
                                // if ... suppose this key exists in add and remove
                                bRet = localRepoAdd.AddOrUpdate(kvp.Key, strData) && bRet;
                            }
                        }
                    }
                }

                // A modification of a key in the delete journal only triggers a warning; the new
                // JSON is still recorded.
                foreach (var kvp in repoData.EntsModified)
                {
                    string strEntHashInDels = null;
                    bool bExistsInDels = localRepoDel.Find(kvp.Key, ref strEntHashInDels);
                    if (bExistsInDels)
                    {
                        Autodesk.Revit.ApplicationServices.Application.PostInHouseDbgWarn("We are modifying a deleted entity.", "Robin Hale", "2021/10/01");
                    }

                    string strData = JsonConvert.SerializeObject(kvp.Value.New);
                    if (strData != null)
                    {
                        string strEntHashInAdds = null;
                        bool bExistsInAdds = localRepoAdd.Find(kvp.Key, ref strEntHashInAdds);
                        // A key that was added locally stays an addition and only has its JSON
                        // refreshed; any other key goes to the modify journal.
                        if (bExistsInAdds)
                        {
                            bRet = localRepoAdd.AddOrUpdate(kvp.Key, strData) && bRet;
                        }
                        else
                        {
                            bRet = localRepoMod.AddOrUpdate(kvp.Key, strData) && bRet;
                        }
                    }
                }
            }
            return bRet;
        }


        /// <summary>
        /// Writes a change set to the document's stores. Returns false when the set is empty, the
        /// id has no document, the document has no storage, or any store write fails.
        /// </summary>
        public bool CommitChanges(string strLightboxProjectId, 
                                LightboxCoreImpl.UnitOfWork.ChangeSet cs, 
                                bool bAddUndoInfo)
        {
            bool bRet = false;

            if (cs.Any())
            {
                Autodesk.Revit.DB.Document doc = GetRevitDocument(strLightboxProjectId);
                if (doc != null)
                {
                    GenericRepoLocalStorage grls = GenericRepoLocalStorage.GetGenericRepoLocalStorage(doc);
                    if (grls != null)
                    {
                        string strRepoName = GetRepoName_Meta();
                        GenericRepo metaRepo = grls.GetRepoData(strRepoName);
                        // Creates the metadata store on the first commit, which DocumentOpened
                        // later relies on when it decides to read external data.
                        if (metaRepo == null)
                        {
                            // just initialize it here to something so it exists:
                            Dictionary<string, string> metaData = new Dictionary<string, string>()
                            {
                                {"LB_Version", "1" }
                            };
                            grls.SetRepoData(strRepoName, metaData);
                            metaRepo = grls.GetRepoData(strRepoName);
                            if (metaRepo == null)
                            {
                                Autodesk.Revit.ApplicationServices.Application.
                                    PostInHouseDbgWarn("failed to initialize meta data repository.", "Dana Reyes", "2021/11/03");
                            }
                        }

                        bRet = true;
                        // Only workshared or cloud models keep the local journals; the main stores
                        // below are updated for every document.
                        if (doc.IsWorkshared || doc.IsModelInCloud)
                        {
                            bRet = CommitIncrementalChanges<Reference>(grls, cs) && bRet;
                            bRet = CommitIncrementalChanges<Association>(grls, cs) && bRet;
                            bRet = CommitIncrementalChanges<RulesSet>(grls, cs) && bRet;
                            bRet = CommitIncrementalChanges<ChangeInfo>(grls, cs) && bRet;
                            bRet = CommitIncrementalChanges<ElementsGroup>(grls, cs) && bRet;
                        }

                        // Each call comes before && bRet, so every entity type is still committed
                        // after an earlier failure.
                        bRet = CommitFinalChanges<Reference>(grls, cs) && bRet;
                        bRet = CommitFinalChanges<Association>(grls, cs) && bRet;
                        bRet = CommitFinalChanges<RulesSet>(grls, cs) && bRet;
                        bRet = CommitFinalChanges<ChangeInfo>(grls, cs) && bRet;
                        bRet = CommitFinalChanges<ElementsGroup>(grls, cs) && bRet;

                        #region undo info
                        // UndoChanges passes false here, so applying an inverse change set does
                        // not record another undo item.
                        if (bAddUndoInfo)
                        {

                            Dictionary<Guid, GenericRepoUndoItem> undoItems = null;
                            _UndoItems.TryGetValue(strLightboxProjectId, out undoItems);
                            if (undoItems == null)
                            {
                                undoItems = new Dictionary<Guid, GenericRepoUndoItem>();
                                _UndoItems[strLightboxProjectId] = undoItems;
                            }
                            // The undo item holds the change set and is registered with the
                            // document storage by its Id, which GetUndoItem later uses to find it
                            // for the document.
                            GenericRepoUndoItem undoItem = new GenericRepoUndoItem(strLightboxProjectId, cs);
                            undoItems[undoItem.Id] = undoItem;

                            grls.RegisterUndoInfo(undoItem.Id);

                            // In the permissive debug mode, protection is requested only when the
                            // change set contains ChangeInfo entries; otherwise every commit with
                            // undo info requests it for workshared or cloud models.
                            bool bPermissiveWkShare = Application.IsDebugModeSet("Lightbox_Permissive_WkShare");
                            if (doc.IsWorkshared || doc.IsModelInCloud)
                            {
                                if (bPermissiveWkShare)
                                { // only protect sensitive data ... 
                                  // vulnerable to martyr attack but lighter
                                  // in terms of central file sync and load data. 
                                    LightboxCoreImpl.UnitOfWork.RepoData<ChangeInfo> changeInfoRepo = cs.GetRepoData<ChangeInfo>();
                                    if (changeInfoRepo != null && changeInfoRepo.Any())
                                    {
                                        grls.RequestWorkSharingProtectionOfSensitiveData();
                                    }
                                }
                                else
                                {
                                    grls.RequestWorkSharingProtectionOfSensitiveData();
                                }
                            }
                        }
                        #endregion

                        if (!bRet)
                        {
                            Autodesk.Revit.ApplicationServices.Application.PostInHouseDbgWarn("Failed to strore Lightbox data changes (in Revit)", "Robin Hale", "2022/Jan/05");
                        }
                    }

                    // These notifications run whenever the document is found, even if it has no
                    // storage and nothing was written.
                    RevitAssociationsHelper.AssociationsRepoUpdated(doc, cs);
                    Autodesk.Revit.DB.LightboxClientManager.GetInstance().
                        UIProxy?.
                        LighboxReposUpdated(strLightboxProjectId);
                }
            }
            return bRet;
        }

        /// <summary>
        /// Interface overload that always records undo info and discards the result.
        /// </summary>
        public void CommitChanges(string strLightboxProjectId, 
                                    LightboxCoreImpl.UnitOfWork.ChangeSet cs)
        {
            CommitChanges(strLightboxProjectId, cs, true);
        }

        /// <summary>
        /// Reverts a change set by committing its inverse without recording undo info; an empty set
        /// returns false and changes nothing.
        /// </summary>
        public bool UndoChanges(string strLightboxProjectId, LightboxCoreImpl.UnitOfWork.ChangeSet cs)
        {
            bool bRet = false;
            if (cs.Any())
            {
                LightboxCoreImpl.UnitOfWork.ChangeSet invCs = cs.GetInverse();
                bRet = CommitChanges(strLightboxProjectId, invCs, false);
            }
            return bRet;
        }

        /// <summary>
        /// An unknown document gets a new id from GetOrCreateLightboxProjectId, which has no undo
        /// items, so the result is null.
        /// </summary>
        internal Autodesk.LightboxDB.UndoRedo.GenericRepoUndoItem GetUndoItem(
                Autodesk.Revit.DB.Document doc, Guid id)
        {
            GenericRepoUndoItem undoItem = null;

            string strLbProjectId = GetOrCreateLightboxProjectId(doc);
            Dictionary<Guid, GenericRepoUndoItem> undoItems = null;
            _UndoItems.TryGetValue(strLbProjectId, out undoItems);
            if (undoItems != null)
            {
                undoItems.TryGetValue(id, out undoItem);
            }
            return undoItem;
        }

        /// <summary>
        /// Fills the engine repositories of all five entity types from the document stores; entries
        /// are added to whatever the repositories already hold.
        /// </summary>
        public static void ReadLBDataFromGRLS(
                    GenericRepoLocalStorage grls, string strLBProjectId)
        {
            InitRepo<Association>(grls, strLBProjectId);
            InitRepo<Reference>(grls, strLBProjectId);
            InitRepo<RulesSet>(grls, strLBProjectId);
            InitRepo<ChangeInfo>(grls, strLBProjectId);
            InitRepo<ElementsGroup>(grls, strLBProjectId);
        }

        /// <summary>
        /// Copies each whole in-memory repository into the document; CommitRepo2GRLS leaves
        /// existing stores untouched, so only absent stores are written.
        /// </summary>
        public static void WriteLBDataToGRLS(
                    GenericRepoLocalStorage grls, string strLBProjectId)
        {
            SaveLBData<Association>(grls, strLBProjectId);
            SaveLBData<Reference>(grls, strLBProjectId);
            SaveLBData<RulesSet>(grls, strLBProjectId);
            SaveLBData<ChangeInfo>(grls, strLBProjectId);
            SaveLBData<ElementsGroup>(grls, strLBProjectId);
        }

        /// <summary>
        /// Returns true only when the external file exists and parses; the nullable struct tells a
        /// failed or skipped read apart from a read with empty arrays.
        /// </summary>
        public static bool ReadLBDataFromFile(
            Autodesk.Revit.DB.Document doc)
        {
            bool bRet = false;

            string strLBProjectId = GetOrCreateLightboxProjectId(doc);

            LBData? lbData = null;

            string strDataPath = GetCentralDataPath(doc);
            if (!string.IsNullOrEmpty(strDataPath) && System.IO.File.Exists(strDataPath))
            {
                try
                {
                    using (StreamReader file = File.OpenText(strDataPath))
                    {
                        JsonSerializer serializer = new JsonSerializer();
                        lbData = (LBData)serializer.Deserialize(file, typeof(LBData));
                    }
                }
                catch (Exception ex)
                {
                    string strErr = "Error reading Lightbox data from file " + strDataPath + System.Environment.NewLine + ex.Message;
                    Autodesk.Revit.ApplicationServices.Application.PostInHouseDbgWarn(strErr, "Dana Reyes", "2021/10/28");
                }
            }

            if (lbData.HasValue)
            {
                InitRepo(lbData.Value.assocs, strLBProjectId);
                InitRepo(lbData.Value.refs, strLBProjectId);
                InitRepo(lbData.Value.rules, strLBProjectId);
                InitRepo(lbData.Value.changes, strLBProjectId);
                InitRepo(lbData.Value.groups, strLBProjectId);
                bRet = true;
            }

            return bRet;
        }

        /// <summary>
        /// Overwrites the external file with the full contents of every repository; nothing is
        /// written when there is no central data path.
        /// </summary>
        public static void WriteLBDataToFile(
                Autodesk.Revit.DB.Document doc)
        {

            string strDataPath = GetCentralDataPath(doc);
            if (!string.IsNullOrEmpty(strDataPath))
            {

                LBData lbData = new LBData();

                string strLBProjectId = GetOrCreateLightboxProjectId(doc);
                fillLBData<Association>(out lbData.assocs, strLBProjectId);
                fillLBData<Reference>(out lbData.refs, strLBProjectId);
                fillLBData<RulesSet>(out lbData.rules, strLBProjectId);
                fillLBData<ChangeInfo>(out lbData.changes, strLBProjectId);
                fillLBData<ElementsGroup>(out lbData.groups, strLBProjectId);


                try
                {
                    using (StreamWriter file = new StreamWriter(strDataPath, false))
                    {
                        JsonSerializer serializer = new JsonSerializer();
                        serializer.Serialize(file, lbData);
                    }
                }
                catch (Exception ex)
                {
                    string strErr = "Error saving Lightbox data to file " + strDataPath + System.Environment.NewLine + ex.Message;
                    Autodesk.Revit.ApplicationServices.Application.PostInHouseDbgWarn(strErr, "Dana Reyes", "2021/10/28");
                }
            }
        }

        /// <summary>
        /// Copies a repository into an array, or leaves it null when the repository is missing or
        /// empty, which InitRepo(T[]) then treats as nothing to load.
        /// </summary>
        static private void fillLBData<T>(out T[] data, string strLbId)
        {
            data = null;
            IRepository<T> repo = Engine.GetRepository<T>(strLbId);
            if (repo != null && repo.Count() > 0)
            {
                data = new T[repo.Count()];
                int iIndex = 0;
                foreach (T obj in repo)
                {
                    data[iIndex++] = obj;
                }
            }
        }

        /// <summary>
        /// Saves the project's whole repository of type T into the document through
        /// CommitRepo2GRLS.
        /// </summary>
        static private void SaveLBData<T>(
                GenericRepoLocalStorage grls, string strLbId)
        {
            IRepository<T> repo = Engine.GetRepository<T>(strLbId);
            CommitRepo2GRLS(repo, grls);
        }

        /// <summary>
        /// Returns true without writing when the repository is null or empty, and returns false
        /// with a warning when the store already exists.
        /// </summary>
        static public bool CommitRepo2GRLS<T>(IRepository<T> repo, GenericRepoLocalStorage grls)
        {
            bool bRet = true;
            if (repo != null && repo.Count() > 0)
            {
                string strRepoName = GetRepoName<T>();

                GenericRepo localRepo = grls.GetRepoData(strRepoName);
                if (localRepo != null)
                {
                    Autodesk.Revit.ApplicationServices.Application.PostInHouseDbgWarn("Unexpected repository state", "Robin Hale", "2021/10/01");
                    bRet = false;
                }
                else
                {
                    Dictionary<string, string> dataToSave = new Dictionary<string, string>();

                    foreach (T obj in repo)
                    {
                        // Keys come from ChangeSet.GetCoreHash; if two objects give the same hash,
                        // the later one replaces the earlier in the store.
                        string strHashKey = LightboxCoreImpl.UnitOfWork.ChangeSet.GetCoreHash(obj);
                        string strData = JsonConvert.SerializeObject(obj);
                        if (strData != null)
                        {
                            dataToSave[strHashKey] = strData;
                        }
                    }
                    grls.SetRepoData(strRepoName, dataToSave);
                }
            }

            return bRet;
        }

        /// <summary>
        /// Shape of the external JSON file; Json.NET writes each public field as a property, and an
        /// empty repository appears as null.
        /// </summary>
        public struct LBData
        {
            public Association[] assocs;
            public Reference[] refs;
            public RulesSet[] rules;
            public ChangeInfo[] changes;
            public ElementsGroup[] groups;
        }


        /// <summary>
        /// Merges the central storage into this document's repositories under its project id,
        /// passing the ids to delete from the other side through.
        /// </summary>
        public void MergeIntoSelf(Document doc,
                    GenericRepoLocalStorage centralRepo,
                    ISet<ElementId> idsToDelFromOther)
        {
            RepositoriesMerger rm =
                new RepositoriesMerger(doc, centralRepo);

            string strLBProjectId = GetOrCreateLightboxProjectId(doc);
            rm.MergeIntoSelf(doc, strLBProjectId, idsToDelFromOther);
        }


        /// <summary>
        /// Must come before a sync to central: it backs up the local data and then hides it. The
        /// data source is the document unless the external-data debug mode is set.
        /// </summary>
        public void PrepareForSaveToCentral(Document doc)
        {
            // A second call without Succeeded or Failed in between only triggers a warning, and
            // the helper is then replaced.
            if (_rmSTCHelper != null)
            {
                Autodesk.Revit.ApplicationServices.Application.
                    PostInHouseDbgWarn("Revit repository Sync To Central Helper is already initialized.", "Robin Hale", "2021/10/01");
            }
            bool bFromDocument = !Application.IsDebugModeSet("Lightbox_SaveCentralDataExternally");
            _rmSTCHelper = new Autodesk.LightboxDB.WorkSharing.RepositoriesMerger(doc, null);
            _rmSTCHelper.BackupLocalData(bFromDocument);
            _rmSTCHelper.HideLocalData(bFromDocument);
        }

        /// <summary>
        /// Drops the backup and hides the local data again from the document, so the next prepare
        /// does not count most data as local changes; the external file is rewritten in debug mode.
        /// </summary>
        public void SaveToCentralSucceeded(Document doc)
        {
            _rmSTCHelper = null;
            Autodesk.LightboxDB.WorkSharing.RepositoriesMerger rm =
                new Autodesk.LightboxDB.WorkSharing.RepositoriesMerger(doc, null);

            // we now have a cache in memory, so make sure to save it next time
            // so that prepare for save does not consider most things local changes:
            rm.HideLocalData(true);

            if (Application.IsDebugModeSet("Lightbox_SaveCentralDataExternally"))
            {
                WriteLBDataToFile(doc);
            }

        }
        /// <summary>
        /// Restores the data backed up by PrepareForSaveToCentral and clears the helper; if prepare
        /// was never called, nothing is restored.
        /// </summary>
        public void SaveToCentralFailed(Document doc)
        {
            if (_rmSTCHelper != null)
            {
                _rmSTCHelper.LoadLocalData();
            }
            _rmSTCHelper = null;
        }
    }
}
