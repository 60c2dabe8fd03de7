/*
 * Merges the pending local Lightbox edits of a Revit document into the data read from its central
 * model, then writes the merged result back as the document's own data. MergeIntoSelf drives the
 * whole process: it closes the current Lightbox project, loads central data into it, and drops
 * associations to elements deleted in other models. It then reads the added, modified and deleted
 * change records for each object type and merges them in an order where each step rewrites the ids
 * that later steps rely on. The central repository fields and per-type change repos are instance
 * state filled by MergeIntoSelf and read by the private Merge methods. BackupLocalData,
 * HideLocalData and LoadLocalData copy, remove and put back the stored data through backup
 * dictionaries held on the instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using LightboxCore;
using LightboxCore.Model;
using LightboxCore.Repository;
using Newtonsoft.Json;
using Reference = LightboxCore.Model.Reference;

namespace Autodesk.LightboxDB.WorkSharing
{
    /// <summary>
    /// Merges the local Lightbox changes of the current model into the repositories read from the central model.
    /// Ids can conflict between models, so ids are remapped while merging.
    /// <para/>
    /// Local changes are kept per object type as added, modified and deleted data.
    /// <para/>
    /// The processing is as follows:
    /// <para/>
    /// 1: Read the central data and remove associations to elements deleted in other models
    /// <para/>
    /// 2: Merge the local changes of rules sets, references, elements groups, associations and changes into the central data,
    /// updating the ids used by the local changes where central assigned different ones
    /// <para/>
    /// 3: Replace the local repositories with the merged central ones
    /// </summary>
    internal class RepositoriesMerger
    {
        /// <summary>
        /// Storage attached to the current document, looked up in the constructor. Every
        /// storage-touching method that is guarded returns early when this is null.
        /// </summary>
        private readonly GenericRepoLocalStorage _localStorage;
        /// <summary>
        /// Storage holding the central model's data. MergeIntoSelf does nothing at all when this is
        /// null.
        /// </summary>
        private readonly GenericRepoLocalStorage _centralStorage;
        /// <summary>
        /// The project's repositories, assigned once central data has been loaded into the current
        /// Lightbox project. All Merge methods read and change these fields in memory until they
        /// are committed at the end of MergeIntoSelf.
        /// </summary>
        private IAssociationsRepository _assocCentral;
        private IReferencesRepository _refsCentral;
        private IRulesSetsRepository _rulesCentral;
        private IChangesRepository _changesCentral;
        private IElementsGroupsRepository _elemsGroupsCentral;

        // Local changes - added, modified, deleted - kept in separate repos per object type
        private LocalChangesRepo<Association> _assocAdd;
        /// <summary>
        /// Each change set is rebuilt from storage by LoadLocalChanges. The merge steps rewrite the
        /// ids inside these entities and may append to the modified sets.
        /// </summary>
        private LocalChangesRepo<Association> _assocMod;
        private LocalChangesRepo<Association> _assocDel;
        private LocalChangesRepo<Reference> _refAdd;
        private LocalChangesRepo<Reference> _refMod;
        private LocalChangesRepo<Reference> _refDel;
        private LocalChangesRepo<RulesSet> _rsAdd;
        private LocalChangesRepo<RulesSet> _rsMod;
        private LocalChangesRepo<RulesSet> _rsDel;
        private LocalChangesRepo<ChangeInfo> _ciAdd;
        private LocalChangesRepo<ChangeInfo> _ciMod;
        private LocalChangesRepo<ChangeInfo> _ciDel;
        private LocalChangesRepo<ElementsGroup> _egAdd;
        private LocalChangesRepo<ElementsGroup> _egMod;
        private LocalChangesRepo<ElementsGroup> _egDel;

        // Backups
        private Dictionary<string, string> _backupAssoc;
        private Dictionary<string, string> _backupRef;
        private Dictionary<string, string> _backupRS;
        private Dictionary<string, string> _backupCI;
        private Dictionary<string, string> _backupEG;

        /// <summary>
        /// Raw key-to-JSON copies of the stored change repos, taken by BackupTempLocalChanges. A
        /// null field means that repo did not exist when the backup was taken, and restoring then
        /// leaves storage untouched for it.
        /// </summary>
        private Dictionary<string, string> _backupAssocAdd;
        private Dictionary<string, string> _backupAssocMod;
        private Dictionary<string, string> _backupAssocDel;
        private Dictionary<string, string> _backupRefAdd;
        private Dictionary<string, string> _backupRefMod;
        private Dictionary<string, string> _backupRefDel;
        private Dictionary<string, string> _backupRSAdd;
        private Dictionary<string, string> _backupRSMod;
        private Dictionary<string, string> _backupRSDel;
        private Dictionary<string, string> _backupCIAdd;
        private Dictionary<string, string> _backupCIMod;
        private Dictionary<string, string> _backupCIDel;
        private Dictionary<string, string> _backupEGAdd;
        private Dictionary<string, string> _backupEGMod;
        private Dictionary<string, string> _backupEGDel;

        /// <summary>
        /// Only the document is kept, through its storage. The central storage may be null, which
        /// turns MergeIntoSelf into a no-op.
        /// </summary>
        public RepositoriesMerger(Document doc, GenericRepoLocalStorage centralStorage) // Local storage is the current document storage
        {
            _localStorage = GenericRepoLocalStorage.GetGenericRepoLocalStorage(doc);
            _centralStorage = centralStorage;
        }

        /// <summary>
        /// Merges the local changes into the central data and stores the result as the current local data:
        /// 1: Read central data and remove associations to elements deleted in other models
        /// 2: Load the local changes (added, modified, deleted) for each object type
        /// 3: Merge rules sets, references, elements groups, associations and changes into central, remapping the ids used by the local changes
        /// 4: Replace the local repos with the merged central repos
        /// </summary>
        public void MergeIntoSelf(Document doc,  // Current doc
                                  string strLBCurrRepo, // Current LBrepository
                                  ISet<ElementId> idsToDelFromOther)  // Elements deleted from other models and we need to delete in this one
        {

            // Returning here happens before the project is closed, so the current Lightbox data
            // stays as it was.
            if (null == _centralStorage)
            {

                return;
            }

            // The project is closed first so that the read below fills the repository name with
            // central data instead of the document's own data.
            Engine.CloseProject(strLBCurrRepo);

            // In the external-data debug mode, central data is first taken from a file. The
            // storage read runs when that mode is off or when the file read returns false.
            if (!Application.IsDebugModeSet("Lightbox_SaveCentralDataExternally")
                || !RevitRepoStorageHelper.ReadLBDataFromFile(doc))
            {
                RevitRepoStorageHelper.ReadLBDataFromGRLS(_centralStorage, strLBCurrRepo);
            }

            // We load repo data from central now

            // Current central

            _assocCentral = Engine.GetAssociationsRepository(strLBCurrRepo);
            // From here on the engine repositories hold central data, not the document's data.
            _refsCentral = Engine.GetReferencesRepository(strLBCurrRepo);
            _rulesCentral = Engine.GetRulesSetRepository(strLBCurrRepo);
            _changesCentral = Engine.GetChangesRepository(strLBCurrRepo);
            _elemsGroupsCentral = Engine.GetElementsGroupsRepository(strLBCurrRepo);

            // remove associations with deleted elems: elems deleted in other models
            RemoveAssocsWithDeletedElems(strLBCurrRepo, idsToDelFromOther);

            // Without document storage there are no local changes to merge. Central data stays
            // loaded in the project, but nothing is written back.
            if (null == _localStorage) { return; }

            // Each call fills three fields through out parameters. Each call is independent, so
            // their relative order is free, but all must finish before any Merge step reads the
            // change sets.
            LoadLocalChanges(out _assocAdd, out _assocMod, out _assocDel);
            LoadLocalChanges(out _refAdd, out _refMod, out _refDel);
            LoadLocalChanges(out _rsAdd, out _rsMod, out _rsDel);
            LoadLocalChanges(out _ciAdd, out _ciMod, out _ciDel);
            LoadLocalChanges(out _egAdd, out _egMod, out _egDel);

            // The order matters: rules sets are merged first because their merge remaps ids
            // inside the local reference and association records, references then remap ids
            // inside the local association and change records, and element groups remap ids
            // in associations too; associations and changes are then taken into central with
            // the remapped ids.
            MergeRulesSets();
            // The rules set ids in local reference records are already remapped at this point. A
            // reference added or updated here therefore carries a rules set id that is valid in
            // central.
            MergeReferences();
            // Associations deleted here leave central first, so a group deleted with them is
            // not taken for one still in use.
            _assocCentral.RemoveRange(_assocDel);
            // Group deletion checks central associations for remaining use, which is why the local
            // association deletions must already be applied above.
            MergeElementsGroups();
            MergeAssociations();
            // Change records get their reference ids from MergeReferences, so this step must stay
            // after it.
            MergeChanges();

            // The document's repos are removed before the merged central repos are committed over
            // them. The local change repos are not touched by this call.
            ResetLocalData();

            // Add central
            bool isOK = true;

            // Overwrite local repos
            isOK = RevitRepoStorageHelper.CommitRepo2GRLS(_refsCentral, _localStorage) && isOK;
            // Each commit runs even if an earlier one returned false, because the call is on the
            // left side of the && operator.
            isOK = RevitRepoStorageHelper.CommitRepo2GRLS(_rulesCentral, _localStorage) && isOK;
            isOK = RevitRepoStorageHelper.CommitRepo2GRLS(_assocCentral, _localStorage) && isOK;
            isOK = RevitRepoStorageHelper.CommitRepo2GRLS(_changesCentral, _localStorage) && isOK;
            isOK = RevitRepoStorageHelper.CommitRepo2GRLS(_elemsGroupsCentral, _localStorage) && isOK;
        }

        /// <summary>
        /// Copies stored data into the backup fields: the full repos unless onlyChanges is set, and
        /// the change repos in every case. An absent repo leaves its field null.
        /// </summary>
        public void BackupLocalData(bool onlyChanges)
        {
            if (null == _localStorage) { return; } // Nothing is stored to back up

            if (!onlyChanges)
            {
                BackupLocalLBRepos();
            }
            BackupLocalChanges();
        }

        /// <summary>
        /// Removes the same repos from storage that BackupLocalData copies. Only a prior backup
        /// lets LoadLocalData put them back.
        /// </summary>
        public void HideLocalData(bool onlyChanges)
        {
            if (null == _localStorage) { return; } // Nothing is stored to hide

            if (!onlyChanges)
            {
                ResetLocalData();
            }
            RemoveLocalChanges();
        }

        /// <summary>
        /// Overwrites the full-repo backup fields. Any earlier backup held in them is lost.
        /// </summary>
        private void BackupLocalLBRepos()
        {
            BackupLocalRepo<Association>(out _backupAssoc);
            BackupLocalRepo<Reference>(out _backupRef);
            BackupLocalRepo<RulesSet>(out _backupRS);
            BackupLocalRepo<ChangeInfo>(out _backupCI);
            BackupLocalRepo<ElementsGroup>(out _backupEG);
        }

        /// <summary>
        /// Overwrites all fifteen change backup fields, three for each of the five object types.
        /// </summary>
        private void BackupLocalChanges()
        {
            BackupTempLocalChanges<Association>(out _backupAssocAdd, out _backupAssocMod, out _backupAssocDel);
            BackupTempLocalChanges<Reference>(out _backupRefAdd, out _backupRefMod, out _backupRefDel);
            BackupTempLocalChanges<RulesSet>(out _backupRSAdd, out _backupRSMod, out _backupRSDel);
            BackupTempLocalChanges<ChangeInfo>(out _backupCIAdd, out _backupCIMod, out _backupCIDel);
            BackupTempLocalChanges<ElementsGroup>(out _backupEGAdd, out _backupEGMod, out _backupEGDel);
        }

        /// <summary>
        /// Deletes the added, modified and deleted change repos of each of the five object types
        /// from document storage.
        /// </summary>
        private void RemoveLocalChanges()
        {
            RemoveTempLocalChanges<Association>();
            RemoveTempLocalChanges<Reference>();
            RemoveTempLocalChanges<RulesSet>();
            RemoveTempLocalChanges<ChangeInfo>();
            RemoveTempLocalChanges<ElementsGroup>();
        }

        /// <summary>
        /// Clears only the five main repos. The per-type change repos are left in storage.
        /// </summary>
        private void ResetLocalData() // Clear all Lightbox data
        {
            ResetLocalRepo<Association>();
            ResetLocalRepo<Reference>();
            ResetLocalRepo<RulesSet>();
            ResetLocalRepo<ChangeInfo>();
            ResetLocalRepo<ElementsGroup>();
        }

        /// <summary>
        /// Writes back each change backup that is not null. This includes the ones for object types
        /// whose repos were absent at backup time and therefore have null backups, which are
        /// skipped.
        /// </summary>
        private void RestoreLocalChanges()
        {
            RestoreLocalChanges<Association>(_backupAssocAdd, _backupAssocMod, _backupAssocDel);
            RestoreLocalChanges<Reference>(_backupRefAdd, _backupRefMod, _backupRefDel);
            RestoreLocalChanges<RulesSet>(_backupRSAdd, _backupRSMod, _backupRSDel);
            RestoreLocalChanges<ChangeInfo>(_backupCIAdd, _backupCIMod, _backupCIDel);
            RestoreLocalChanges<ElementsGroup>(_backupEGAdd, _backupEGMod, _backupEGDel);
        }

        #region references

        /// <summary>
        /// Deletions run first, so a central reference removed here is re-added by step 3 if the
        /// same project and lineage also appear among local modifications. Any id differences found
        /// here are collected into a remap that is later applied to local association, change and
        /// group records.
        /// </summary>
        private void MergeReferences()
        {
            // 1. Remove from central the references deleted locally
            foreach (Reference refCentralChanged in _refDel)
            {
                // The central id has to be read before Remove, because after removal the lookup by
                // project and lineage no longer finds it.
                int idCentral = _refsCentral.FindReferenceId(refCentralChanged.ProjectId, refCentralChanged.LineageId);

                // Removal is by the locally stored entity. The associations are then erased by the
                // central id found above, which can differ from the local one.
                _refsCentral.Remove(refCentralChanged);

                // Erase the (central) associations containing the removed reference object

                EraseAssociationsToReference_Central(idCentral);
            }

            // Maps a locally stored reference id to the id central uses. For example, a reference
            // stored locally as 5 that central adds as 8 gives the entry {5: 8}, and later local
            // associations with ReferenceId 5 are rewritten to 8.
            Dictionary<int, int> referenceIdsRemap = new Dictionary<int, int>();
            
            // 2. Add to central the references added locally.
            // If central already has them, they are handled as modified ones
            foreach (Reference refLocStoredAdded in _refAdd)
            {
                // References are matched by project id and lineage id, not by numeric id. A result
                // below 1 means central has no match.
                int idCentralAdded = _refsCentral.FindReferenceId(refLocStoredAdded.ProjectId, refLocStoredAdded.LineageId);
                
                if (idCentralAdded < 1)
                {
                    // IDs can be different...
                    int idStored = refLocStoredAdded.Id;
                    Reference addedCentral = _refsCentral.Add(refLocStoredAdded); // Add a new one with the same lineage and project, but maybe a different id
                    
                    // An entry is recorded only when the id actually changed, so an unchanged id
                    // costs no later rewrite.
                    if (idStored != addedCentral.Id) { referenceIdsRemap.Add(idStored, addedCentral.Id); }
                }
                else
                {
                    // When we add a new local ID but a predecessor is already on Central
                    _refMod.Add(refLocStoredAdded);
                }
            }

            // 3. Merge into central the references modified locally
            foreach (Reference refLocStoredModified in _refMod)
            {
                // This loop also processes the added references that were appended to _refMod in
                // step 2, because it runs after them.
                int idLoadedModifiedFromCentral = _refsCentral.FindReferenceId(refLocStoredModified.ProjectId, refLocStoredModified.LineageId);

                // A reference modified locally but absent from central, for instance because
                // another model deleted it, is added back rather than dropped.
                if (idLoadedModifiedFromCentral < 1)
                {
                    // Reference is missing on central - we need to add it again
                    var idStored = refLocStoredModified.Id;
                    var addedCentral = _refsCentral.Add(refLocStoredModified);

                    if (idStored != addedCentral.Id) { referenceIdsRemap.Add(idStored, addedCentral.Id); }
                }
                else
                {
                    // The local id is mapped to the existing central id, so local records that
                    // point at this reference end up pointing at the central one.
                    if (idLoadedModifiedFromCentral != refLocStoredModified.Id)
                    {
                        referenceIdsRemap.Add(refLocStoredModified.Id, idLoadedModifiedFromCentral);
                    }

                    // The merged values are written into the object that central returned. Update
                    // is then called only when a value differed.
                    var centralRef =
                        _refsCentral.FindById(idLoadedModifiedFromCentral); // Passed by reference - update it
                    var anythingChanged = false;
                    // The version only moves forward. With central at 3 and local at 5, central
                    // becomes 5; with central at 5 and local at 3, central stays at 5.
                    if (centralRef.LastKnownVersion < refLocStoredModified.LastKnownVersion)
                    {
                        anythingChanged = true;
                        centralRef.LastKnownVersion = refLocStoredModified.LastKnownVersion;
                    }

                    // Unlike the version, any difference in the rules set id lets the local value
                    // win. That id has already been remapped by MergeRulesSets.
                    if (centralRef.RulesSetId != refLocStoredModified.RulesSetId)
                    {
                        anythingChanged = true;
                        centralRef.RulesSetId = refLocStoredModified.RulesSetId;
                    }

                    if (anythingChanged)
                    {
                        _refsCentral.Update(centralRef);
                    }
                }
            }

            // Update the reference ids used by the local changes
            ReferenceIdsChanged_Local(referenceIdsRemap);
        }

        #endregion

        #region rulesets

        /// <summary>
        /// Rules sets are matched by their rules, not by id, so an equal rules set already in
        /// central is reused. Each local id that ends up different from its central one is recorded
        /// and then pushed into the local reference and association records.
        /// </summary>
        private void MergeRulesSets()
        {
            // 1. Deleted
            foreach (var rsDel in _rsDel)
            {
                // A rules set that central associations still refer to is kept, even though it was
                // deleted locally.
                if (!IsRuleSetStillUsed_Central(rsDel))
                {
                    _rulesCentral.Remove(rsDel);
                }
            }

            var ids = new Dictionary<int, int>();
            // 2. Added rules

            foreach (var rsLocal in _rsAdd)
            {
                int storedId = rsLocal.Id;
                // Below 1 means central holds no rules set with these rules, so a new one is
                // added. Otherwise the existing central id is reused and no copy is added.
                int addId = _rulesCentral.FindRulesSetId(rsLocal.Rules);

                if (addId < 1)
                {
                    RulesSet created = _rulesCentral.Add(rsLocal);
                    addId = created.Id;
                }

                // For example, a local rules set stored as 4 that matches central rules set 9
                // gives the entry {4: 9}.
                if (storedId != addId)
                {
                    ids.Add(storedId, addId);
                }
            }

            // 3. Modified rules 
            // NOTE this may never happen, because we cannot modify rule sets, we can only add more rules and then this will be a new rule set
            if (_rsMod?.Any() ?? false)
            {
                // This only posts a debug warning. The modified rules sets are still merged by the
                // loop below.
                Application.PostInHouseDbgWarn(
                    "Found modified rules sets. Thought this was not possible.", "Alex Tanner", "2021/10/01");
            }

            // Same matching as for added rules sets, except that a match found in central is
            // updated with the local entity.
            foreach (var rsMod in _rsMod)
            {
                int storedId = rsMod.Id;
                int addId = _rulesCentral.FindRulesSetId(rsMod.Rules);

                // If central has no rules set with these rules, the modified one is added and the
                // central id it receives is taken as the mapping target.
                if (addId < 1)
                {
                    var created = _rulesCentral.Add(rsMod); // Add a new one with the ids
                    addId = created.Id;
                }
                else { _rulesCentral.Update(rsMod); }

                if (storedId != addId) { ids.Add(storedId, addId); }
            }

            // References and associations hold a rules set id, so the local reference and
            // association changes are rewritten.
            RulesSetsIdsChanged_Local(ids);
        }

        #endregion

        #region associations

        /// <summary>
        /// By this point the local association records carry central ids for rules sets, references
        /// and groups. They can therefore be removed, added and updated in central directly.
        /// </summary>
        private void MergeAssociations()
        {
            // MergeIntoSelf has already run this same removal before the group merge, so by this
            // point the range normally matches nothing more.
            _assocCentral.RemoveRange(_assocDel);

            _assocCentral.AddRange(_assocAdd);

            // Each modified association is updated in central one by one. No presence check is
            // made first.
            foreach (Association assocMod in _assocMod) { _assocCentral.Update(assocMod); }
        }

        #endregion

        #region changes/triggers

        /// <summary>
        /// Change records are applied without matching: deletions first, then additions, then
        /// updates, each using the reference ids already remapped by MergeReferences.
        /// </summary>
        private void MergeChanges()
        {
            // Deleted
            _changesCentral.RemoveRange(_ciDel);

            // Add
            _changesCentral.AddRange(_ciAdd);

            // Modified
            foreach (var ciMod in _ciMod) { _changesCentral.Update(ciMod); }
        }

        #endregion

        #region element groups

        /// <summary>
        /// Groups are matched in central by reference id together with element ids. The ids of
        /// groups that are added or matched are collected into a remap applied to the local
        /// association records.
        /// </summary>
        private void MergeElementsGroups()
        {
            // Deleted
            foreach (ElementsGroup eg in _egDel)
            {
                // A deleted group is removed from central only when no central association uses
                // it. Its central associations are erased in either case by the next call.
                if (!IsElementsGroupStillUsed_Central(eg))
                {
                    _elemsGroupsCentral.Remove(eg);
                }

                // This erasure uses the local group id, so it affects the associations that point
                // at that id in central.
                EraseAssociationsToElementsGroup_Central(eg);
            }

            var elemsGroupsIdsRemap = new Dictionary<int, int>();

            if (_egMod?.Any() ?? false)
            {
                Application.PostInHouseDbgWarn(
                    "Found modified element groups! Thought this was not possible.", "Alex Tanner", "2021/10/01");
            }

            // Added - if central already has an equal group, it is handled as a modified one
            foreach (ElementsGroup egAdd in _egAdd)
            {
                // A group with the same reference and elements already in central is not added a
                // second time. It is moved to the modified set, where its id is mapped to the
                // central one.
                ElementsGroup egInCentral = _elemsGroupsCentral.Find(egAdd.ReferenceId, egAdd.ElementIds);

                // A match in central is not reported to the caller; the group simply follows the
                // modified path below.
                if (null != egInCentral)
                {
                    _egMod.Add(egAdd);
                }
                else
                {
                    // Add gives the group its central id, so the stored id is taken first.
                    int idStored = egAdd.Id;
                    ElementsGroup egRes = _elemsGroupsCentral.Add(egAdd);
                    // Unlike the other remaps, this entry is recorded even when the new id equals
                    // the stored one. That mapping to itself has no effect.
                    if (null != egRes) { elemsGroupsIdsRemap.Add(idStored, egRes.Id); }
                }
            }

            // This loop also handles the groups moved here from the added set by the loop above.
            foreach (ElementsGroup egMod in _egMod)
            {
                ElementsGroup egInCentral = _elemsGroupsCentral.Find(egMod.ReferenceId, egMod.ElementIds);

                // A modified group with no match in central is added, and its stored id is mapped
                // to the new central id when they differ.
                if (null == egInCentral)
                {
                    int idStored = egMod.Id;
                    egInCentral = _elemsGroupsCentral.Add(egMod);
                    if (null != egInCentral && idStored != egInCentral.Id)
                    {
                        elemsGroupsIdsRemap.Add(idStored, egInCentral.Id);
                    }
                }
                else if (egInCentral.Id != egMod.Id)
                {
                    // A matching group under another id is not changed. Only the local id is
                    // redirected to the central one.
                    elemsGroupsIdsRemap.Add(egMod.Id, egInCentral.Id);
                }
            }


            // Only associations reference groups by id, so only the local association change sets
            // are rewritten.
            ElementsGroupsIdsChanged_Local(elemsGroupsIdsRemap);

        }

        #endregion

        #region helpers

        /// <summary>
        /// Removes every central association whose external side points at the given reference id.
        /// An empty or absent central repo makes this a no-op.
        /// </summary>
        private void EraseAssociationsToReference_Central(int nReferenceId)
        {
            if (null == _assocCentral || !_assocCentral.Any()) { return; }

            // The result may be null or empty, and both cases are checked before removal.
            var assocsToRemove = _assocCentral.FindByExternalReferenceId(nReferenceId);

            if (null != assocsToRemove && assocsToRemove.Any()) { _assocCentral.RemoveRange(assocsToRemove); }

        }

        /// <summary>
        /// Rewrites ReferenceId in place on each change record whose id is a key in the remap.
        /// Records with other ids are left alone. This overload and the two below differ only in
        /// the entity type.
        /// </summary>
        private void ReferenceIdsChanged_Local(IRepository<ChangeInfo> repo, Dictionary<int, int> refsIdsRemap)
        {
            if (null == repo || !repo.Any()) { return; }

            foreach (var ci in repo)
            {
                if (refsIdsRemap.TryGetValue(ci.ReferenceId, out var newId))
                {
                    ci.ReferenceId = newId;
                }

            }

        }
        private void ReferenceIdsChanged_Local(IRepository<Association> repo, Dictionary<int, int> refsIdsRemap)
        {
            if (null == repo || !repo.Any()) { return; }

            foreach (Association assoc in repo)
            {
                if (refsIdsRemap.TryGetValue(assoc.ReferenceId, out var newId))
                {
                    assoc.ReferenceId = newId;
                }

            }

        }

        private void ReferenceIdsChanged_Local(IRepository<ElementsGroup> repo, Dictionary<int, int> refsIdsRemap)
        {
            if (null == repo || !repo.Any()) { return; }

            foreach (ElementsGroup eg in repo)
            {
                if (refsIdsRemap.TryGetValue(eg.ReferenceId, out var newId))
                {
                    eg.ReferenceId = newId;
                }

            }

        }

        /// <summary>
        /// Applies the reference remap to all nine local association, change and group sets. The
        /// deleted sets are included, so later removals by entity still see central ids.
        /// </summary>
        private void ReferenceIdsChanged_Local(Dictionary<int, int> refsIdsRemap)
        {
            // An empty remap skips every pass over the sets.
            if (refsIdsRemap.Any())
            {
                ReferenceIdsChanged_Local(_assocAdd, refsIdsRemap);
                ReferenceIdsChanged_Local(_assocMod, refsIdsRemap);
                ReferenceIdsChanged_Local(_assocDel, refsIdsRemap);
                ReferenceIdsChanged_Local(_ciAdd, refsIdsRemap);
                ReferenceIdsChanged_Local(_ciMod, refsIdsRemap);
                ReferenceIdsChanged_Local(_ciDel, refsIdsRemap);
                ReferenceIdsChanged_Local(_egAdd, refsIdsRemap);
                ReferenceIdsChanged_Local(_egMod, refsIdsRemap);
                ReferenceIdsChanged_Local(_egDel, refsIdsRemap);
            }
        }

        /// <summary>
        /// Returns true as soon as one central association uses the rules set's id, matched by that
        /// id alone.
        /// </summary>
        private bool IsRuleSetStillUsed_Central(RulesSet rs)
        {
            var res = false;
            // The lookup uses the locally deleted entity's id, which MergeRulesSets has not
            // remapped.
            var assocs = _assocCentral.FindByRulesSetId(rs.Id);
            if (null != assocs && assocs.Any())
            {
                res = true;
            }

            return res;
        }

        /// <summary>
        /// Rewrites RulesSetId in place on each association whose id is a key in the remap.
        /// </summary>
        private void RulesSetsIdsChanged_Local(IRepository<Association> repo, Dictionary<int, int> rulesIdsRemap)
        {
            if (null == repo || !repo.Any()) { return; }

            foreach (Association assoc in repo)
            {
                if (rulesIdsRemap.TryGetValue(assoc.RulesSetId, out var newId))
                {
                    assoc.RulesSetId = newId;
                }

            }

        }

        private void RulesSetsIdsChanged_Local(IRepository<Reference> repo, Dictionary<int, int> rulesIdsRemap)
        {
            if (null == repo || !repo.Any()) { return; }

            foreach (Reference reference in repo)
            {
                if (rulesIdsRemap.TryGetValue(reference.RulesSetId, out var newId))
                {
                    reference.RulesSetId = newId;
                }

            }

        }

        /// <summary>
        /// References and associations are the only records that hold a rules set id. The deleted
        /// reference set is not included, while the deleted association set is.
        /// </summary>
        private void RulesSetsIdsChanged_Local(Dictionary<int, int> rulesIdsRemap)
        {
            if (rulesIdsRemap.Any())
            {
                RulesSetsIdsChanged_Local(_refAdd, rulesIdsRemap);
                RulesSetsIdsChanged_Local(_refMod, rulesIdsRemap);
                RulesSetsIdsChanged_Local(_assocAdd, rulesIdsRemap);
                RulesSetsIdsChanged_Local(_assocMod, rulesIdsRemap);
                RulesSetsIdsChanged_Local(_assocDel, rulesIdsRemap);
            }

        }

        /// <summary>
        /// A group counts as used when a central association names it on its local side flagged as
        /// a local group, or on its external side, under the group's reference, flagged as an
        /// external group.
        /// </summary>
        private bool IsElementsGroupStillUsed_Central(ElementsGroup eg)
        {
            var res = false;

            // Group ids are stored in associations as strings, so the numeric id is converted
            // before searching.
            var assocs = _assocCentral.FindByLocalId(eg.Id.ToString());
            if (null != assocs && assocs.Any())
            {
                foreach (Association assoc in assocs)
                {
                    if (assoc.IsLocalGroup)
                    {
                        res = true;
                        break;
                    }
                }
            }

            if (!res)
            {
                // The external lookup also requires the reference id, because an external group id
                // applies only within its reference.
                assocs = _assocCentral.FindByExternalId(eg.ReferenceId, eg.Id.ToString());
                if (null != assocs && assocs.Any())
                {
                    foreach (Association assoc in assocs)
                    {
                        if (assoc.IsExternalGroup)
                        {
                            res = true;
                            break;
                        }
                    }
                }
            }

            return res;
        }

        /// <summary>
        /// For associations flagged as groups, the group id kept as a string in LocalId or
        /// ExternalId is parsed, remapped and written back as a string.
        /// </summary>
        private void ElementsGroupsIdsChanged_Local(IRepository<Association> localRepo, Dictionary<int, int> elemsGroupsIdsRemap)
        {
            if (null == localRepo || !localRepo.Any()) { return; }

            foreach (Association assoc in localRepo)
            {
                // Both sides are checked separately, so one association can have its local and
                // external group ids remapped together.
                if (assoc.IsLocalGroup)
                {
                    int newId = -1;
                    // int.Parse throws if LocalId is not numeric; an association flagged as a
                    // local group is expected to hold a numeric group id here.
                    var groupId = int.Parse(assoc.LocalId);
                    if (elemsGroupsIdsRemap.TryGetValue(groupId, out newId))
                    {
                        assoc.LocalId = newId.ToString();
                    }
                }

                // Example: with remap {3: 7}, an external group association whose ExternalId is
                // "3" gets "7".
                if (assoc.IsExternalGroup)
                {
                    int newId = -1;
                    var groupId = int.Parse(assoc.ExternalId);
                    if (elemsGroupsIdsRemap.TryGetValue(groupId, out newId))
                    {
                        assoc.ExternalId = newId.ToString();
                    }
                }
            }

        }

        /// <summary>
        /// Updates the elements group ids used by the local association changes
        /// </summary>
        /// <param name="elemsGroupsIdsRemap">some group ids changed</param>
        private void ElementsGroupsIdsChanged_Local(Dictionary<int, int> elemsGroupsIdsRemap)
        {
            if (null != elemsGroupsIdsRemap && elemsGroupsIdsRemap.Any())
            {
                ElementsGroupsIdsChanged_Local(_assocAdd, elemsGroupsIdsRemap);
                ElementsGroupsIdsChanged_Local(_assocMod, elemsGroupsIdsRemap);
                ElementsGroupsIdsChanged_Local(_assocDel, elemsGroupsIdsRemap);
            }
        }

        /// <summary>
        /// Collects the central associations that point at the group on their local side as a local
        /// group, or on their external side under the group's reference as an external group, and
        /// removes them together.
        /// </summary>
        private void EraseAssociationsToElementsGroup_Central(ElementsGroup eg)
        {
            if (null == _assocCentral || !_assocCentral.Any()) { return; }

            var assocsToRemove = new List<Association>();

            // The same two lookups as IsElementsGroupStillUsed_Central, but this one gathers every
            // match instead of stopping at the first.
            var assocs = _assocCentral.FindByLocalId(eg.Id.ToString());
            if (null != assocs && assocs.Any())
            {
                foreach (Association assoc in assocs)
                {
                    if (assoc.IsLocalGroup)
                    {
                        assocsToRemove.Add(assoc);
                    }
                }
            }

            // Unlike the used-check, this lookup runs even when matches were already found above,
            // so both sides are gathered.
            assocs = _assocCentral.FindByExternalId(eg.ReferenceId, eg.Id.ToString());
            if (null != assocs && assocs.Any())
            {
                foreach (Association assoc in assocs)
                {
                    if (assoc.IsExternalGroup)
                    {
                        assocsToRemove.Add(assoc);
                    }
                }
            }

            if (null != assocsToRemove && assocsToRemove.Any()) { _assocCentral.RemoveRange(assocsToRemove); }

        }

        /// <summary>
        /// Deletes the main repo of type T from document storage, using the name that
        /// RevitRepoStorageHelper gives for T.
        /// </summary>
        private void ResetLocalRepo<T>() where T : class
        {
            string storageRepoName = RevitRepoStorageHelper.GetRepoName<T>();

            _localStorage.RemoveRepo(storageRepoName); // Reset it
        }

        /// <summary>
        /// Builds fresh change sets for T from the three stored change repos, each holding one JSON
        /// value per key. A repo absent from storage leaves its set empty.
        /// </summary>
        private void LoadLocalChanges<T>(out LocalChangesRepo<T> add, out LocalChangesRepo<T> mod,
                                         out LocalChangesRepo<T> del) where T : class
        {
            add = new LocalChangesRepo<T>();
            mod = new LocalChangesRepo<T>();
            del = new LocalChangesRepo<T>();

            string storageRepoNameLocalAdd = RevitRepoStorageHelper.GetRepoName_LocalAdd<T>();
            string storageRepoNameLocalDel = RevitRepoStorageHelper.GetRepoName_LocalDel<T>();
            string storageRepoNameLocalMod = RevitRepoStorageHelper.GetRepoName_LocalMod<T>();

            // Each of the three repos may be absent, and each is read on its own.
            GenericRepo retAdd = _localStorage.GetRepoData(storageRepoNameLocalAdd);
            GenericRepo retDel = _localStorage.GetRepoData(storageRepoNameLocalDel);
            GenericRepo retMod = _localStorage.GetRepoData(storageRepoNameLocalMod);

            // If deserialization fails partway through, the entities already read stay in the set,
            // the rest of that repo is skipped, and a debug warning is posted. The other two repos
            // are still read.
            if (null != retAdd)
            {
                try
                {
                    foreach (var kv in retAdd)
                    {
                        T entity = JsonConvert.DeserializeObject<T>(kv.Value);
                        if (null != entity) { add.Add(entity); }
                    }
                }
                catch (Exception e)
                {
                    // The warning names the failing repo and gives the exception message.
                    string errStr = "Cannot initialiaze " + storageRepoNameLocalAdd + Environment.NewLine + e.Message;
                    Application.PostInHouseDbgWarn(
                        errStr, "Robin Hale", "2021/08/04");
                }
            }

            if (null != retMod)
            {
                try
                {
                    foreach (var kv in retMod)
                    {
                        var entity = JsonConvert.DeserializeObject<T>(kv.Value);

                        if (null != entity) { mod.Add(entity); }
                    }
                }
                catch (Exception e)
                {
                    string errStr = "Cannot initialiaze " + storageRepoNameLocalMod + Environment.NewLine + e.Message;
                    Application.PostInHouseDbgWarn(
                        errStr, "Robin Hale", "2021/08/04");
                }
            }

            if (null != retDel)
            {
                try
                {
                    foreach (var kv in retDel)
                    {
                        T entity = JsonConvert.DeserializeObject<T>(kv.Value);

                        if (null != entity) { del.Add(entity); }
                    }
                }
                catch (Exception e)
                {
                    string errStr = "Cannot initialiaze " + storageRepoNameLocalDel + Environment.NewLine + e.Message;
                    Application.PostInHouseDbgWarn(
                        errStr, "Robin Hale", "2021/08/04");
                }
            }

        }

        /// <summary>
        /// Copies the stored repo of type T into a new dictionary. backup stays null when storage
        /// has no such repo, and RestoreLocalRepo then leaves storage unchanged for T.
        /// </summary>
        private void BackupLocalRepo<T>(out Dictionary<string, string> backup) where T : class
        {
            backup = null;
            string storageRepoName = RevitRepoStorageHelper.GetRepoName<T>();

            GenericRepo ret = _localStorage.GetRepoData(storageRepoName);

            if (null != ret)
            {
                backup = new Dictionary<string, string>();
                // The keys come from a single stored repo, so they are not expected to repeat when
                // copied.
                foreach (var kv in ret) { backup.Add(kv.Key, kv.Value); }
            }
        }

        /// <summary>
        /// Copies the three stored change repos of type T into separate dictionaries. A missing
        /// repo gives a null dictionary, not an empty one.
        /// </summary>
        private void BackupTempLocalChanges<T>(out Dictionary<string, string> add, out Dictionary<string, string> mod,
                                               out Dictionary<string, string> del) where T : class
        {
            // All three out values start as null, so a missing repo is left as null.
            add = mod = del = null;
            string storageRepoNameLocalAdd = RevitRepoStorageHelper.GetRepoName_LocalAdd<T>();
            string storageRepoNameLocalDel = RevitRepoStorageHelper.GetRepoName_LocalDel<T>();
            string storageRepoNameLocalMod = RevitRepoStorageHelper.GetRepoName_LocalMod<T>();

            GenericRepo retAdd = _localStorage.GetRepoData(storageRepoNameLocalAdd);
            GenericRepo retDel = _localStorage.GetRepoData(storageRepoNameLocalDel);
            GenericRepo retMod = _localStorage.GetRepoData(storageRepoNameLocalMod);

            if (null != retAdd)
            {
                add = new Dictionary<string, string>();
                foreach (var kv in retAdd) { add.Add(kv.Key, kv.Value); }
            }

            if (null != retMod)
            {
                mod = new Dictionary<string, string>();
                foreach (var kv in retMod) { mod.Add(kv.Key, kv.Value); }
            }

            if (null != retDel)
            {
                del = new Dictionary<string, string>();
                foreach (var kv in retDel) { del.Add(kv.Key, kv.Value); }
            }
        }

        /// <summary>
        /// Removes the added, deleted and modified change repos of type T from document storage.
        /// </summary>
        public void RemoveTempLocalChanges<T>() where T : class
        {
            string storageRepoNameLocalAdd = RevitRepoStorageHelper.GetRepoName_LocalAdd<T>();
            string storageRepoNameLocalDel = RevitRepoStorageHelper.GetRepoName_LocalDel<T>();
            string storageRepoNameLocalMod = RevitRepoStorageHelper.GetRepoName_LocalMod<T>();

            _localStorage.RemoveRepo(storageRepoNameLocalAdd);
            _localStorage.RemoveRepo(storageRepoNameLocalDel);
            _localStorage.RemoveRepo(storageRepoNameLocalMod);
        }

        /// <summary>
        /// Puts back what BackupLocalData saved. The change repos are always restored, while the
        /// main repos are restored only in the external-data debug mode.
        /// </summary>
        public void LoadLocalData()
        {
            // Outside that debug mode, the main repos are left as they are in storage, for example
            // as written by MergeIntoSelf.
            if (Application.IsDebugModeSet("Lightbox_SaveCentralDataExternally")) { RestoreLocalData(); }
            RestoreLocalChanges();
        }

        /// <summary>
        /// Restores the five main repos from their backups. Any backup that is null is skipped.
        /// </summary>
        private void RestoreLocalData()
        {
            RestoreLocalRepo<Association>(_backupAssoc);
            RestoreLocalRepo<Reference>(_backupRef);
            RestoreLocalRepo<RulesSet>(_backupRS);
            RestoreLocalRepo<ChangeInfo>(_backupCI);
            RestoreLocalRepo<ElementsGroup>(_backupEG);
        }

        /// <summary>
        /// Replaces the stored repo of type T with the backup. A null backup leaves storage as it
        /// is.
        /// </summary>
        private void RestoreLocalRepo<T>(Dictionary<string, string> backup) where T : class
        {
            if (null != backup)
            {
                string storageRepoName = RevitRepoStorageHelper.GetRepoName<T>();
                _localStorage.SetRepoData(storageRepoName, backup);
            }
        }

        /// <summary>
        /// Writes each change backup that is not null back into storage under its repo name, so a
        /// null backup leaves that repo unchanged.
        /// </summary>
        private void RestoreLocalChanges<T>(Dictionary<string, string> add, Dictionary<string, string> mod,
                                            Dictionary<string, string> del) where T : class
        {
            string storageRepoNameLocalAdd = RevitRepoStorageHelper.GetRepoName_LocalAdd<T>();
            string storageRepoNameLocalDel = RevitRepoStorageHelper.GetRepoName_LocalDel<T>();
            string storageRepoNameLocalMod = RevitRepoStorageHelper.GetRepoName_LocalMod<T>();

            if (null != add) { _localStorage.SetRepoData(storageRepoNameLocalAdd, add); }

            if (null != mod) { _localStorage.SetRepoData(storageRepoNameLocalMod, mod); }

            if (null != del) { _localStorage.SetRepoData(storageRepoNameLocalDel, del); }
        }
        #endregion

        /// <summary>
        /// Removes from central each association that touches any element in the given set,
        /// checking the expanded element ids of both its local and its external side.
        /// </summary>
        private void RemoveAssocsWithDeletedElems(string strLBCurrRepo, // Current LBrepository
                                                  ISet<ElementId> idsToDelFromOther) // Elements deleted from other models and we need to delete in this one
        {
            var assocsToRemove = new List<Association>();
            // Only associations whose external side refers to this project point at elements of
            // this document. External ids under other references are not checked.
            int refIdWorkingProject = ReferencesRepoHelper.GetLocalProjectReferenceId(strLBCurrRepo);

            foreach (Association assoc in _assocCentral)
            {
                List<String> allElemsIds = new List<string>();

                // A local group side is expanded to the element ids of its central group. A
                // non-numeric id or a group missing from central adds no ids.
                if (assoc.IsLocalGroup)
                {
                    ElementsGroup elemsGroup;

                    if (int.TryParse(assoc.LocalId, out int localGroupId))
                    {
                        elemsGroup = _elemsGroupsCentral.FindByGroupId(localGroupId);
                        if (elemsGroup != null)
                        {
                            allElemsIds.AddRange(elemsGroup.ElementIds);
                        }
                    }
                }
                else
                {
                    // Without the group flag, LocalId is taken as a single element id.
                    allElemsIds.Add(assoc.LocalId);
                }

                // The external side is examined only for the working project's reference, and is
                // expanded the same way as the local side.
                if (assoc.ReferenceId == refIdWorkingProject)
                {
                    if (assoc.IsExternalGroup)
                    {
                        if (int.TryParse(assoc.ExternalId, out int remoteGroupId))
                        {
                            ElementsGroup elemsGroup = _elemsGroupsCentral.FindByGroupId(remoteGroupId);
                            if (elemsGroup != null)
                            {
                                allElemsIds.AddRange(elemsGroup.ElementIds);
                            }
                        }
                    }
                    else
                    {
                        allElemsIds.Add(assoc.ExternalId);
                    }
                }

                // One element found in the deleted set is enough, so the association is marked
                // once and the loop stops.
                foreach (var id in allElemsIds)
                {
                    // Ids that ElementId.TryParse cannot read are skipped without error.
                    if (ElementId.TryParse(id, out ElementId elemId) && idsToDelFromOther.Contains(elemId))
                    {
                        assocsToRemove.Add(assoc);
                        break;
                    }
                }
            }

            // Removal happens after the loop, so the central repository is not changed while it is
            // being enumerated.
            _assocCentral.RemoveRange(assocsToRemove);
        }
    }
}
