/*
 * Keeps a Lightbox association repository in step with the elements of a Revit document.
 * AssociationsDynamicUpdater is a Revit updater. On each Execute it strips associations from
 * deleted element ids. It also checks a static pending record, keyed by Document, that
 * AddAssociationsToRemove fills: if that record still holds associations, Execute posts a failure
 * message and keeps the record; CompleteDeletion later removes those associations, their reference
 * and its changes. RevitAssociationsHelper answers queries about analytical–physical links and
 * counterparts, and adds or removes associations. Its writes run inside a UnitOfWork that is
 * committed only when an edit took place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.CoordinationModelDB;
using Autodesk.Revit.DB;
using LightboxCore;
using LightboxCore.Model;
using LightboxCore.Repository;
using LightboxCoreImpl.UnitOfWork;
using Reference = Autodesk.Revit.DB.Reference;

namespace Autodesk.LightboxDB
{
    /// <summary>
    /// Revit updater that removes associations of deleted elements and drives a two-step removal
    /// through the shared static _pendingData map. The map stores, per document, associations
    /// waiting for the user's decision.
    /// </summary>
    internal class AssociationsDynamicUpdater : IUpdater
    {
        public AssociationsDynamicUpdater()
        {
        }

        #region Public API

        /// <summary>
        /// Queues associations for later removal from doc. The list grows across calls, but
        /// ReferenceId and the two ElementIds are overwritten, so they hold only the values from
        /// the most recent call. CompleteDeletion later reads all of them together.
        /// </summary>
        public static void AddAssociationsToRemove(Autodesk.Revit.DB.Document doc, int nReferenceId, IEnumerable<Association> assocs, ElementId typeId, ElementId instanceId)
        {
            // Null or empty input returns before any record is created or changed. This matters
            // because Execute treats a record with a non-empty list as waiting on the user.
            if (null == assocs || !assocs.Any())
            {
                return;
            }

            PendingRemoveData prData = null;
            // TryGetValue leaves prData null when doc has no entry yet, which triggers creation of
            // a record with an empty list.
            _pendingData.TryGetValue(doc, out prData);
            if (null == prData)
            {
                prData = new PendingRemoveData();
                prData.Associations = new List<Association>();
                _pendingData[doc] = prData;
            }

            prData.Associations.AddRange(assocs);
            prData.ReferenceId = nReferenceId;
            prData.EDITypeId = typeId;
            prData.EDIInstanceId = instanceId;
        }
        #endregion Public API

        /// <summary>
        /// Runs inside Revit's updater mechanism. It first removes associations of deleted
        /// elements, then handles the two-step pending state for the same document.
        /// </summary>
        public void Execute(UpdaterData data)
        {
            var doc = data.GetDocument();
            // Family documents are skipped entirely, both the deletion cleanup and the
            // pending-record handling.
            if (null != doc && !doc.IsFamilyDocument)
            {
                // "Execute()" gets called when an element is removed or modified. We're interested in knowing,
                // at least initially, only when an element is removed.
                if (null != data)
                {
                    // Only deleted ids are read; modified elements cause no repository change
                    // here.
                    var deletedElemsIds = data.GetDeletedElementIds()?.ToList();
                    if (null != deletedElemsIds && deletedElemsIds.Any())
                    {
                        // Uses the ElementId overload, which matches each id's string form against
                        // local and external sides of associations.
                        RevitAssociationsHelper.RemoveAssociationsFromLightboxRepos(doc, deletedElemsIds);
                    }
                }

                // Then, we need to check if the document is pending two-step actions.
                if (_pendingData.ContainsKey(doc))
                {
                    // We've removed an elment (or elements) with associations for which we asked the user
                    // if they want the associations removed as well.
                    if (_pendingData[doc] != null && _pendingData[doc].Associations != null && _pendingData[doc].Associations.Any())
                    {
                        // The posted failure carries the elements from the queued associations.
                        // Returning here leaves the document's entry in place, so every later
                        // Execute posts again until CompleteDeletion clears the list or
                        // ClearPendingAssociationsForDocument drops the entry.
                        PostError(doc);

                        // KEEP the pending data -- this way we will close the model without applying changes
                        // until user decides what to do.
                        return;
                    }

                    // If we're not in a state where we need user intervention to decide what to do, we're okay to
                    // finalize everything.
                    // Remove the docuemnt from the pending list, as the two-step process has completed.
                    _pendingData.Remove(doc);
                }
            }
        }

        /// <summary>
        /// Builds a failure message with a resolution specific to the external data type server and
        /// marks the elements behind the queued associations. Each association's LocalId is read as
        /// a Revit element id.
        /// </summary>
        private void PostError(Document doc)
        {
            FailureMessage msg = new FailureMessage(RvtFailureMessages.AssociationsWillBeDeleted);
            FailureResolution resolution = ExternalDataTypeServerFailureResolution.Create(BIM360ExternalDataTypeServer.Id);
            msg.AddResolution(FailureResolutionType.ExternalDataTypeSpecific, resolution);

            List<ElementId> failingElements = new List<ElementId>();
            PendingRemoveData prData = null;
            _pendingData.TryGetValue(doc, out prData);
            if (null != prData && null != prData.Associations && prData.Associations.Any())
            {
                foreach (Association assoc in prData.Associations)
                {
                    if (!string.IsNullOrEmpty(assoc.LocalId))
                    {
                        int localId = -1;
                        // Example: LocalId "12345" becomes ElementId(12345). Values "abc" or "-1"
                        // fail the parse or the range check and are skipped without error.
                        if (Int32.TryParse(assoc.LocalId, out localId) && localId > -1)
                        {
                            failingElements.Add(new ElementId(localId));
                        }
                    }
                }
            }
            // If no LocalId parsed, the message is still posted, just with no failing or
            // additional elements attached.
            if (failingElements.Count > 0)
            {
                msg.SetFailingElements(failingElements);
                msg.SetAdditionalElements(failingElements);
            }
            doc.PostFailure(msg);
        }

        /// <summary>
        /// Second step of the queued removal. Inside one unit of work, it removes the queued
        /// associations, then the recorded reference, then that reference's changes. The project id
        /// is fetched before it is known whether doc has a pending record.
        /// </summary>
        public static void CompleteDeletion(Document doc)
        {
            var lightboxProjectId = RevitRepoStorageHelper.GetOrCreateLightboxProjectId(doc);

            PendingRemoveData prData = null;
            // Without a pending record nothing is written and no unit of work is opened.
            if (_pendingData.TryGetValue(doc, out prData))
            {
                using(UnitOfWork uow = new UnitOfWork(lightboxProjectId, RevitRepoStorageHelper.Instance))
                {
                    var refsRepo = LightboxCore.Engine.GetReferencesRepository(lightboxProjectId);
                    if (null != refsRepo)
                    {
                        // Looks up the reference recorded by the most recent
                        // AddAssociationsToRemove call for this document.
                        var dbRef = refsRepo.FindById(prData.ReferenceId);
                        if (null != dbRef)
                        {
                            var assocsRepo = LightboxCore.Engine.GetAssociationsRepository(lightboxProjectId);
                            if (null != assocsRepo)
                            {
                                // Associations are removed before the reference they point to;
                                // changes keyed by the reference id follow.
                                assocsRepo.RemoveRange(prData.Associations);
                            }
                            refsRepo.Remove(dbRef);

                            var changesRepo = LightboxCore.Engine.GetChangesRepository(lightboxProjectId);
                            if (null != changesRepo)
                            {
                                changesRepo.RemoveByReference(prData.ReferenceId);
                            }

                            // Emptying the list, rather than removing the entry, lets the next
                            // Execute find no associations and drop the document from
                            // _pendingData. If dbRef was not found, the list stays full and
                            // Execute keeps posting the failure.
                            prData.Associations.Clear();
                            ExternalDataInstanceInfoCache.Remove(doc, prData.EDITypeId, prData.EDIInstanceId);
                        }
                    }
                    // Commit runs whenever a pending record exists, even if the references
                    // repository or the reference was missing and nothing was removed.
                    uow.Commit();
                }
            }
        }

        /// <summary>
        /// Discards the queued associations for doc without touching any repository. After this,
        /// Execute finds no entry and posts no failure.
        /// </summary>
        public static void ClearPendingAssociationsForDocument(Document doc)
        {
            _pendingData.Remove(doc);
        }

        public string GetAdditionalInformation()
        {
            return "Lightbox associations updater: Update associations for removed external data links";
        }

        /// <summary>
        /// The updater registers under the Systems change priority.
        /// </summary>
        public ChangePriority GetChangePriority()
        {
            return ChangePriority.Systems;
        }

        public UpdaterId GetUpdaterId()
        {
            return _updaterId;            
        }

        public string GetUpdaterName()
        {
            return "Lightbox associations updater";
        }

        /// <summary>
        /// A single static id, shared by every instance, so GetUpdaterId returns the same value
        /// each time. It is built from a fixed add-in id and a fixed updater GUID.
        /// </summary>
        static private UpdaterId _updaterId = new UpdaterId(new AddInId(new Guid("F8DDCB9B-9260-4B21-9F09-EA4622763B83")), new Guid("C788EC8B-59AF-482E-A20A-08274FBBD20D"));
        /// <summary>
        /// Per-document record of a pending two-step removal. The list accumulates; the scalar
        /// fields describe only the latest queued reference.
        /// </summary>
        class PendingRemoveData
        {
            /// <summary>
            /// Stays -1 until AddAssociationsToRemove sets it.
            /// </summary>
            public int ReferenceId = -1;
            public List<Association> Associations = null;
            public ElementId EDITypeId;
            public ElementId EDIInstanceId;
        }
        /// <summary>
        /// Static, so it is shared by all updater instances. Keys are Document objects, and an
        /// entry lives until Execute sees an empty list or ClearPendingAssociationsForDocument
        /// runs.
        /// </summary>
        static Dictionary<Document, PendingRemoveData> _pendingData = new Dictionary<Document, PendingRemoveData>();
    }

    /// <summary>
    /// Static helpers that read and edit the Lightbox associations, references and changes
    /// repositories for a Revit document.
    /// </summary>
    internal static class RevitAssociationsHelper
    {
        #region Repo stuff
        /// <summary>
        /// Returns true only when assoc belongs to the local project reference and none of its
        /// element ids, on either side, already has an association under that reference. For
        /// example, if assoc links "A" and "B" and "B" already has a local association, the result
        /// is false. A null doc or assoc gives false.
        /// </summary>
        internal static bool CanAddPhysicalAnalyticalAssociation(Document doc, Association assoc)
        {
            bool canAdd = false;

            if (null == doc || null == assoc)
            {
                return canAdd;
            }

            string lightboxProjectId = RevitRepoStorageHelper.GetOrCreateLightboxProjectId(doc);
            var refsRepo = LightboxCore.Engine.GetReferencesRepository(lightboxProjectId);
            if (null != refsRepo)
            {
                var localProjectRefId = LightboxCore.ReferencesRepoHelper.GetLocalProjectReferenceId(lightboxProjectId);
                // A negative id means there is no local project reference, so the association
                // cannot be checked and the result stays false.
                if (localProjectRefId > -1 && localProjectRefId == assoc.ReferenceId)
                {
                    // The repository is only checked for presence here; the lookups below go
                    // through AssociationsRepoHelper.
                    var assocRepo = LightboxCore.Engine.GetAssociationsRepository(lightboxProjectId);
                    if (null != assocRepo)
                    {
                        HashSet<string> localElementIdSet = null;
                        HashSet<string> externalElementIdSet = null;
                        LightboxCore.AssociationsRepoHelper.GetLocalAndExternalElementIdsFromAssociation(
                            lightboxProjectId, assoc, out localElementIdSet, out externalElementIdSet);

                        // Merges both sides into one set, so an id that appears on both sides is
                        // checked once.
                        HashSet<string> allElementIds = new HashSet<string>();
                        if (null != localElementIdSet)
                        {
                            foreach (var localElemId in localElementIdSet)
                            {
                                allElementIds.Add(localElemId);
                            }
                        }
                        if (null != externalElementIdSet)
                        {
                            foreach (var extElemId in externalElementIdSet)
                            {
                                allElementIds.Add(extElemId);
                            }
                        }
                        bool areThereAssocsWithBothElements = false;
                        // Stops at the first id that already has an association, because one hit
                        // is enough to refuse.
                        foreach (var elemId in allElementIds)
                        {
                            var currAssocs = LightboxCore.AssociationsRepoHelper.GetAssociations(lightboxProjectId, elemId, localProjectRefId);
                            if (null != currAssocs && currAssocs.Any())
                            {
                                areThereAssocsWithBothElements = true;
                                break;
                            }
                        }

                        // Reaching here with an empty allElementIds leaves the flag false, so the
                        // association is allowed.
                        canAdd = !areThereAssocsWithBothElements;
                    }
                }
            }

            return canAdd;
        }

        /// <summary>
        /// Returns Revit references for the elements linked to an analytical or physical element
        /// through local-project associations. Non-analytical, non-physical or missing elements
        /// give an empty list.
        /// </summary>
        internal static IList<Reference> GetCounterpartsForPhysicalOrAnalyticalElement(Document doc, Reference elemRef)
        {
            IList<Reference> counterparts = new List<Reference>();
            
            if (null == doc || null == elemRef)
            {
                return counterparts;
            }

            Element elem = doc.GetElement(elemRef.ElementId);
            if (null != elem)
            {
                if (Utils.IsAnalyticalElement(elem) || Utils.IsPhysicalElement(elem))
                {
                    // A blank Lightbox id means the element cannot be matched in the repository,
                    // so the empty list is returned.
                    var lbId = Utils.GetIdFor_Reference_ToLocalElement(doc, elemRef);
                    if (!string.IsNullOrWhiteSpace(lbId))
                    {
                        string lightboxProjectId = RevitRepoStorageHelper.GetOrCreateLightboxProjectId(doc);
                        var localProjectRefId = LightboxCore.ReferencesRepoHelper.GetLocalProjectReferenceId(lightboxProjectId);
                        // The local project reference record must exist before its associations
                        // are read. Otherwise a debug warning is posted and the result stays
                        // empty.
                        var dbRef = LightboxCore.ReferencesRepoHelper.FindReference(lightboxProjectId, localProjectRefId);
                        if (null != dbRef)
                        {
                            // get ALL associations with either physical or analytical element in the Lightbox repositories
                            var currAssocs = LightboxCore.AssociationsRepoHelper.GetAssociations(lightboxProjectId, lbId, localProjectRefId);
                            if (null != currAssocs && currAssocs.Any())
                            {
                                List<string> counterpartsIds = new List<string>();
                                foreach (var currAssoc in currAssocs)
                                {
                                    HashSet<string> localElementIdSet = null;
                                    HashSet<string> externalElementIdSet = null;
                                    LightboxCore.AssociationsRepoHelper.GetLocalAndExternalElementIdsFromAssociation(
                                        lightboxProjectId, currAssoc, out localElementIdSet, out externalElementIdSet);

                                    // Associations with an empty local or external side have no
                                    // counterpart and are skipped.
                                    if (null != localElementIdSet && localElementIdSet.Any() &&
                                        null != externalElementIdSet && externalElementIdSet.Any())
                                    {
                                        // Decides which side of the association the element sits
                                        // on, so the opposite side's ids are taken.
                                        bool isElementLocalInAssociation = LightboxCore.AssociationsRepoHelper.ElementIsLocalInAssociation(
                                            lightboxProjectId, currAssoc, lbId, localProjectRefId);
                                        if (isElementLocalInAssociation)
                                        {
                                            if (localProjectRefId == currAssoc.ReferenceId) // local, so requested element is external 
                                            {
                                                counterpartsIds.AddRange(externalElementIdSet);
                                            }
                                            // else, other local elems in other Rvt docs; NO need to interfere
                                        }
                                        else
                                        {
                                            // The element is on the external side, so the local
                                            // ids are its counterparts.
                                            counterpartsIds.AddRange(localElementIdSet);
                                        }
                                    }
                                }

                                if (counterpartsIds.Any())
                                {
                                    // Ids that do not resolve to a reference in doc are dropped.
                                    // The list is not deduplicated, so a counterpart linked twice
                                    // appears twice.
                                    counterpartsIds.ForEach(counterpartLbId =>
                                    {
                                        Reference counterpartRef = Utils.GetRvtReferenceForLocalLightboxId(doc, counterpartLbId);
                                        if (null != counterpartRef)
                                        {
                                            counterparts.Add(counterpartRef);
                                        }
                                    });
                                }
                            }
                            // else, there is NO associated Lightbox element
                        }
                        else
                        {
                            // Debug-only warning posted when the local project reference record
                            // cannot be found; the caller still gets an empty list.
                            Autodesk.Revit.ApplicationServices.Application.PostInHouseDbgWarn("Invalid Lightbox project!", "Alex Sample", "2021/10/25", 138, "E:\\Ship\\2023_px64\\RevitAdditions\\Source\\Addins\\Lightbox\\Source\\LightboxDB\\RevitAssociationsHelper.cs");
                        }
                    }
                }
            }

            return counterparts;
        }

        /// <summary>
        /// Splits an element's counterparts into references within doc (localCounterparts) and ids
        /// inside external data instances (externalCounterparts, keyed by the instance's element
        /// id). Both outputs are always created, so callers get empty collections on null input or
        /// an unknown element.
        /// </summary>
        internal static void GetValidCounterpartsForElement(Document doc, Reference elemRef, 
                                                            out IList<Reference> localCounterparts, out Dictionary<ElementId, HashSet<string>> externalCounterparts)
        {
            localCounterparts = new List<Reference>();
            externalCounterparts = new Dictionary<ElementId, HashSet<string>>();

            if (null != doc && null != elemRef)
            {
                Element elem = doc.GetElement(elemRef.ElementId);
                if (null != elem)
                {
                    string lightboxProjectId = RevitRepoStorageHelper.GetOrCreateLightboxProjectId(doc);
                    int refId = -1;
                    string lbId = null;
                    bool isElementExternal = false;
                    // A non-blank original external id marks the element as an external data link
                    // element, whose reference id and Lightbox id come from the external data
                    // rather than the local project.
                    string origExtData = Autodesk.Revit.DB.ExternalDataTypeManager.GetOriginalExternalId(doc, elemRef);
                    if (!string.IsNullOrWhiteSpace(origExtData)) // the element is an external data link element
                    {
                        int externalRefVer;
                        // The external reference version is read but not used further.
                        Utils.GetDataFor_Reference_ToExternalElement(doc, elemRef, out refId, out lbId, out externalRefVer);
                        isElementExternal = true;
                    }
                    else
                    {
                        lbId = Utils.GetIdFor_Reference_ToLocalElement(doc, elemRef);
                        refId = LightboxCore.ReferencesRepoHelper.GetLocalProjectReferenceId(lightboxProjectId);
                    }

                    // Without a Lightbox id no lookup is made and both outputs stay empty.
                    if (!string.IsNullOrWhiteSpace(lbId))
                    {
                        if (isElementExternal)
                        {
                            // For an external element, associations where it is the external side
                            // under its own reference are found, and their local sides are
                            // resolved to references in doc.
                            var assocs = LightboxCore.AssociationsRepoHelper.GetAssociationsByExternal(lightboxProjectId, lbId, refId);
                            foreach (var assoc in assocs)
                            {
                                var localCounterpartRef = Utils.GetRvtReferenceForLocalLightboxId(doc, assoc.LocalId);
                                if (null != localCounterpartRef)
                                {
                                    localCounterparts.Add(localCounterpartRef);
                                }
                            }
                        }
                        else
                        {
                            var localProjectRefId = LightboxCore.ReferencesRepoHelper.GetLocalProjectReferenceId(lightboxProjectId);
                            // For a local element, every association where it is the local side is
                            // examined, whatever its reference.
                            var localElemAssocs = LightboxCore.AssociationsRepoHelper.GetAssociationsByLocal(lightboxProjectId, lbId);
                            foreach (var localElemAssoc in localElemAssocs)
                            {
                                var assocRef = LightboxCore.ReferencesRepoHelper.FindReference(lightboxProjectId, localElemAssoc.ReferenceId);
                                if (null != assocRef)
                                {
                                    // Under the local project reference the external side is also
                                    // an element of this document, so it is resolved as a local
                                    // reference.
                                    if (localProjectRefId == localElemAssoc.ReferenceId)
                                    {
                                        var localCounterpartRef = Utils.GetRvtReferenceForLocalLightboxId(doc, localElemAssoc.ExternalId);
                                        if (null != localCounterpartRef)
                                        {
                                            localCounterparts.Add(localCounterpartRef);
                                        }
                                    }
                                    else
                                    {
                                        ElementId externalDataId = ElementId.InvalidElementId;
                                        // For another reference, the external data instance in doc
                                        // matching that reference's project and lineage is looked
                                        // up. Associations whose instance is not found are
                                        // dropped.
                                        var extDataInst = ExternalDataInstanceUtils.GetExternalDataInstance(doc, assocRef.ProjectId, assocRef.LineageId, out externalDataId);
                                        if (null != extDataInst)
                                        {
                                            HashSet<string> elemIds = null;
                                            if (!externalCounterparts.TryGetValue(externalDataId, out elemIds))
                                            {
                                                // Ids are grouped per instance. Example: two
                                                // associations to ids "10" and "11" in the same
                                                // instance yield one entry holding {"10","11"}.
                                                elemIds = new HashSet<string> { localElemAssoc.ExternalId };
                                            }
                                            else
                                            {
                                                elemIds.Add(localElemAssoc.ExternalId);
                                            }
                                            // Needed to store a newly created set; for an existing
                                            // set it reassigns the same object.
                                            externalCounterparts[externalDataId] = elemIds;
                                        }
                                    }
                                }
                            }

                            // Also collects associations where this element is the external side
                            // under the local project reference, resolving their local sides. This
                            // step runs only if that reference record exists.
                            var localProjectAssocRef = LightboxCore.ReferencesRepoHelper.FindReference(lightboxProjectId, localProjectRefId);
                            if (null != localProjectAssocRef)
                            {
                                var externalElemAssocs = LightboxCore.AssociationsRepoHelper.GetAssociationsByExternal(lightboxProjectId, lbId, localProjectRefId);
                                foreach (var externalElemAssoc in externalElemAssocs)
                                {
                                    var localCounterpartRef = Utils.GetRvtReferenceForLocalLightboxId(doc, externalElemAssoc.LocalId);
                                    if (null != localCounterpartRef)
                                    {
                                        localCounterparts.Add(localCounterpartRef);
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Accepts the two references in either order and sorts them into analytical and physical
        /// ids before storing the association.
        /// </summary>
        internal static bool AddAnalytical2PhysicalRelationToLightboxRepos(Document doc, Reference firstElemRef, Reference secondElemRef)
        {
            bool addedAssoc = false;

            if (null != doc && null != firstElemRef && null != secondElemRef)
            {
                var firstElemIdStr = Utils.GetIdFor_Reference_ToLocalElement(doc, firstElemRef);
                var secondElemIdStr = Utils.GetIdFor_Reference_ToLocalElement(doc, secondElemRef);

                // If the pair is not one analytical and one physical element, both ids stay empty,
                // and the string overload returns false without writing.
                string analyticalElemIdStr = "";
                string physicalElemIdStr = "";
                if (Utils.IsAnalyticalElement(doc, firstElemRef))
                {
                    if (Utils.IsPhysicalElement(doc, secondElemRef))
                    {
                        analyticalElemIdStr = firstElemIdStr;
                        physicalElemIdStr = secondElemIdStr;
                    }
                }
                else if (Utils.IsPhysicalElement(doc, firstElemRef) && Utils.IsAnalyticalElement(doc, secondElemRef))
                {
                    analyticalElemIdStr = secondElemIdStr;
                    physicalElemIdStr = firstElemIdStr;
                }

                addedAssoc = AddAnalytical2PhysicalRelationToLightboxRepos(doc, analyticalElemIdStr, physicalElemIdStr);
            }

            return addedAssoc;
        }

        /// <summary>
        /// Stores an analytical–physical association under the local project reference, creating
        /// that reference first if needed. Returns true only when the association was added and
        /// committed.
        /// </summary>
        internal static bool AddAnalytical2PhysicalRelationToLightboxRepos(Document doc, string analyticalElemLightboxId, string physicalElemLightboxId)
        {
            bool addedAssoc = false;

            if(null != doc && !string.IsNullOrWhiteSpace(analyticalElemLightboxId) && !string.IsNullOrWhiteSpace(physicalElemLightboxId))
            {
                string lightboxProjectId = RevitRepoStorageHelper.GetOrCreateLightboxProjectId(doc);

                using (UnitOfWork uow = new UnitOfWork(lightboxProjectId, RevitRepoStorageHelper.Instance))
                {
                    var assocsRepo = LightboxCore.Engine.GetAssociationsRepository(lightboxProjectId);
                    if (null != assocsRepo)
                    {
                        var localLightboxProjectRefId = LightboxCore.ReferencesRepoHelper.GetLocalProjectReferenceId(lightboxProjectId);
                        var localLightboxProjRef = LightboxCore.ReferencesRepoHelper.FindReference(lightboxProjectId, localLightboxProjectRefId);
                        if (null == localLightboxProjRef) // we need to add the Lightbox project reference to the Lightbox repository
                        {
                            // The new reference is added inside the same unit of work, so it is
                            // discarded along with everything else if no commit happens.
                            localLightboxProjRef = LightboxCore.ReferencesRepoHelper.AddReferenceForLocalProject(lightboxProjectId);
                        }
                        
                        if(null != localLightboxProjRef)
                        {
                            // Takes the id from the found or newly added record, so a freshly
                            // created reference is the one the association points to.
                            localLightboxProjectRefId = localLightboxProjRef.Id;

                            // actually create the association we want to create
                            var analytical2physicalAssoc = new Association(physicalElemLightboxId, localLightboxProjectRefId, analyticalElemLightboxId, -1, -1);

                            // If AddAssociation returns null, the unit of work is disposed
                            // uncommitted, which also drops any reference added above.
                            if (null != LightboxCore.AssociationsRepoHelper.AddAssociation(lightboxProjectId, analytical2physicalAssoc))
                            {
                                uow.Commit();
                                addedAssoc = true;
                            }
                        }
                    }
                }
            }

            return addedAssoc;
        }

        /// <summary>
        /// Removes every association of each referenced element under its reference. Local elements
        /// use the local project reference; elements without a local id use their external data
        /// reference.
        /// </summary>
        internal static bool RemoveAssociationsFromLightboxRepos(Document doc, IList<Reference> elemRefs)
        {
            bool removedAssoc = false;

            if (null != doc && null != elemRefs)
            {
                string lightboxProjectId = RevitRepoStorageHelper.GetOrCreateLightboxProjectId(doc);

                using (UnitOfWork uow = new UnitOfWork(lightboxProjectId, RevitRepoStorageHelper.Instance))
                {
                    bool canBeRemoved = false;
                    foreach (var elemRef in elemRefs)
                    {
                        // An empty local id is read as an external data link element, whose
                        // reference id and Lightbox id are then read from the external data.
                        var elemRefLbId = Utils.GetIdFor_Reference_ToLocalElement(doc, elemRef);
                        int refId = -1;
                        if (!string.IsNullOrEmpty(elemRefLbId))
                        {
                            refId = LightboxCore.ReferencesRepoHelper.GetLocalProjectReferenceId(lightboxProjectId);
                        }
                        else // external data link element
                        {
                            int externalRefVer;
                            Utils.GetDataFor_Reference_ToExternalElement(doc, elemRef, out refId, out elemRefLbId, out externalRefVer);
                        }

                        var eAssocs = LightboxCore.AssociationsRepoHelper.GetAssociations(lightboxProjectId, elemRefLbId, refId);
                        var assocsRepo = LightboxCore.Engine.GetAssociationsRepository(lightboxProjectId);
                        if (null != assocsRepo)
                        {
                            assocsRepo.RemoveRange(eAssocs);
                            // The flag is set once the repository exists, even if no associations
                            // were found. So any non-empty elemRefs with a repository leads to a
                            // commit, while an empty list returns false.
                            canBeRemoved = true;
                        }
                    }

                    if (canBeRemoved)
                    {
                        uow.Commit();
                        removedAssoc = true;
                    }
                }
            }

            return removedAssoc;
        }
        /// <summary>
        /// Used by Execute for deleted elements. Each id's string form is removed wherever it is
        /// the local side, and also where it is the external side under the local project
        /// reference.
        /// </summary>
        internal static bool RemoveAssociationsFromLightboxRepos(Document doc, IList<ElementId> elemIds)
        {
            bool removedAssoc = false;

            if (null != doc && null != elemIds)
            {
                string lightboxProjectId = RevitRepoStorageHelper.GetOrCreateLightboxProjectId(doc);

                using (UnitOfWork uow = new UnitOfWork(lightboxProjectId, RevitRepoStorageHelper.Instance))
                {
                    bool canBeRemoved = false;
                    foreach (var elemId in elemIds)
                    {
                        var elemIdStr = elemId.ToString();
                        if (!string.IsNullOrEmpty(elemIdStr))
                        {
                            var assocsRepo = LightboxCore.Engine.GetAssociationsRepository(lightboxProjectId);
                            if (null != assocsRepo)
                            {
                                // Local-side associations are removed under every reference, not
                                // just the local project one.
                                var eAssocs = LightboxCore.AssociationsRepoHelper.GetAssociationsByLocal(lightboxProjectId, elemIdStr);
                                if (null != eAssocs && eAssocs.Any())
                                {
                                    assocsRepo.RemoveRange(eAssocs);
                                    canBeRemoved = true;
                                }

                                // The local project reference is looked up again for each element.
                                // External-side removal is skipped when that record is missing.
                                var lbRefId = LightboxCore.ReferencesRepoHelper.GetLocalProjectReferenceId(lightboxProjectId);
                                var localProjRef = LightboxCore.ReferencesRepoHelper.FindReference(lightboxProjectId, lbRefId);
                                if (null != localProjRef)
                                {
                                    // Catches associations whose other end is also in this
                                    // document, with the deleted element stored as the external
                                    // side.
                                    eAssocs = LightboxCore.AssociationsRepoHelper.GetAssociationsByExternal(lightboxProjectId, elemIdStr, lbRefId);
                                    if (null != eAssocs && eAssocs.Any())
                                    {
                                        assocsRepo.RemoveRange(eAssocs);
                                        canBeRemoved = true;
                                    }
                                }
                            }
                        }
                    }

                    // Commits only when at least one association was actually found and removed,
                    // so an unrelated deletion writes nothing.
                    if (canBeRemoved)
                    {
                        uow.Commit();
                        removedAssoc = true;
                    }
                }
            }

            return removedAssoc;
        }

        // Instead of RemoveAssociationsFromLightboxRepos, we can use two methods:
        // 1) AssociationsDynamicUpdater.AddAssociationsToRemove,
        // 2) AssociationsDynamicUpdater.CompleteDeletion
        // to finalize the delete of "physical analytical associations".
        internal static bool RemoveAnalyticalPhysicalAssociationsFromLightboxRepos(Document doc, IList<Reference> elemRefs)
        {
            // Removes only links between elements of this document. Associations where the element
            // is local but which belong to another reference are left in place.
            bool removedAssoc = false;

            if (null != doc && null != elemRefs && elemRefs.Any())
            {
                string lightboxProjectId = RevitRepoStorageHelper.GetOrCreateLightboxProjectId(doc);
                var assocsRepo = LightboxCore.Engine.GetAssociationsRepository(lightboxProjectId);
                if (null != assocsRepo)
                {
                    using (UnitOfWork uow = new UnitOfWork(lightboxProjectId, RevitRepoStorageHelper.Instance))
                    {
                        bool canBeRemoved = false;
                        foreach (var elemRef in elemRefs)
                        {
                            var elemRefLbId = Utils.GetIdFor_Reference_ToLocalElement(doc, elemRef);
                            // Elements without a local Lightbox id, such as external data link
                            // elements, are skipped.
                            if (!string.IsNullOrEmpty(elemRefLbId))
                            {
                                var lbRefId = LightboxCore.ReferencesRepoHelper.GetLocalProjectReferenceId(lightboxProjectId);
                                var localProjRef = LightboxCore.ReferencesRepoHelper.FindReference(lightboxProjectId, lbRefId);
                                if (null != localProjRef)
                                {
                                    var eAssocs = LightboxCore.AssociationsRepoHelper.GetAssociationsByLocal(lightboxProjectId, elemRefLbId);
                                    if (null != eAssocs && eAssocs.Any())
                                    {
                                        foreach (var assoc in eAssocs)
                                        {
                                            if (assoc.ReferenceId == lbRefId)
                                            {
                                                // Removes one association at a time and counts it
                                                // only when Remove reports success.
                                                if(assocsRepo.Remove(assoc))
                                                {
                                                    canBeRemoved = true;
                                                }
                                            }
                                            // else, different element (from another revit model)
                                        }
                                    }

                                    // Also removes associations under the local project reference
                                    // where the element is the external side.
                                    eAssocs = LightboxCore.AssociationsRepoHelper.GetAssociationsByExternal(lightboxProjectId, elemRefLbId, lbRefId);
                                    if (null != eAssocs && eAssocs.Any())
                                    {
                                        assocsRepo.RemoveRange(eAssocs);
                                        canBeRemoved = true;
                                    }
                                }
                            }
                        }

                        // No commit when nothing was removed, so the result stays false and the
                        // repositories are unchanged.
                        if (canBeRemoved)
                        {
                            uow.Commit();
                            removedAssoc = true;
                        }
                    }
                }
            }

            return removedAssoc;
        }

        /// <summary>
        /// Notifies the Lightbox client manager for doc when the change set carries any Association
        /// data. Null input or changes to other types send no notification.
        /// </summary>
        internal static void AssociationsRepoUpdated(Document doc, ChangeSet cs)
        {
            if (null != doc && null != cs)
            {
                var assocChangedRepoData = cs.GetRepoData<Association>();
                if (null != assocChangedRepoData && assocChangedRepoData.Any())
                {
                    Autodesk.Revit.DB.LightboxClientManager.GetInstance().AssociationsRepoChanged(doc);
                }
            }            
        }
        #endregion Repo stuff
    }
}
