/*
 * Builds a ChangesStatus for a linked model from the Lightbox changes and references repositories.
 * The Document overload maps a link instance to its external project and item ids, taken from the
 * BIM 360 link properties, and then to a repository reference id. It then calls the string
 * overload, which groups the recorded changes by type. The class also holds the callback object
 * and the UI proxy; LightboxProxyImpl notifies that proxy after each commit.
 */
using LightboxCore.Repository;
using Lightbox = LightboxCore.Engine;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using LightboxCoreImpl.UnitOfWork;
using Autodesk.CoordinationModelDB;
using LightboxCore.Model;

namespace Autodesk.LightboxDB
{
    public class LightboxClientManager
    {
        LightboxClientCallback _lbClientCallback = new LightboxClientCallback();

        public LightboxClientCallback LBClientCallback { get { return _lbClientCallback; } }

        /// <summary>
        /// Set from outside this class. CommitChangedData calls UIProxy.ChangesCalculationFinished
        /// without checking it, so it must be set before any commit runs.
        /// </summary>
        private IUIProxy _uiProxy = null;
        internal IUIProxy UIProxy
        {
            get { return _uiProxy; }
            set { _uiProxy = value; }
        }

        /// <summary>
        /// Created on the first GetInstance call. The constructor is public, so separately
        /// constructed instances do not share this one's UIProxy.
        /// </summary>
        static LightboxClientManager Instance;

        public static LightboxClientManager GetInstance()
        {
            if (Instance == null)
                Instance = new LightboxClientManager();
            return Instance;
        }

        public LightboxClientManager()
        {

        }

        public ChangesStatus GetChangesStatusFromRepo(Document doc, ElementId linkInstanceId)
        {
            ChangesStatus status = null;
            if (null != doc && ElementId.InvalidElementId != linkInstanceId)
            {
                // The project id selects which Lightbox repositories are opened.
                string strLBProjectId = RevitRepoStorageHelper.GetOrCreateLightboxProjectId(doc);

                ExternalDataInstance edi = null;
                IDictionary<ElementId, ExternalDataInstance> instances = ExternalDataTypeManager.GetExternalDataInstances(doc, BIM360ExternalDataTypeServer.Id);
                // Only instances of the BIM 360 external data type are searched; an id not among
                // them leaves edi null, and the method returns null.
                instances.TryGetValue(linkInstanceId, out edi);
                if (null != edi)
                {
                    IDictionary<string, string> ediProperties = edi.GetPropertiesInformation();
                    string strExternalItemId = null;
                    // A missing property leaves its id null, and that null is passed on to
                    // FindReferenceId.
                    ediProperties.TryGetValue(BIM360ExternalDataTypeServer.LinkProperties.ModelId.ToString(), out strExternalItemId);
                    string strExternalProjectId = null;
                    ediProperties.TryGetValue(BIM360ExternalDataTypeServer.LinkProperties.HubId.ToString(), out strExternalProjectId);

                    IReferencesRepository rfr = Lightbox.GetReferencesRepository(strLBProjectId);
                    if (null != rfr)
                    {
                        int nRefId = rfr.FindReferenceId(strExternalProjectId, strExternalItemId);
                        // A result of -1 or lower means the link has no reference in the
                        // repository.
                        if (nRefId > -1)
                        {
                            status = GetChangesStatusFromRepo(strLBProjectId, nRefId);
                        }
                    }
                }
            }
            return status;
        }

        /// <summary>
        /// Returns null when either repository or the reference is missing. Otherwise it returns a
        /// status carrying the reference's last known version, even when no changes are listed.
        /// </summary>
        public ChangesStatus GetChangesStatusFromRepo(string strLBProjectId, int nRefId)
        {
            ChangesStatus status = null;
            IChangesRepository clRepo = Lightbox.GetChangesRepository(strLBProjectId);
            if (null != clRepo)
            {
                IReferencesRepository referenceRepo = Lightbox.GetReferencesRepository(strLBProjectId);
                if (null != referenceRepo)
                {
                    LightboxCore.Model.Reference latestReference = referenceRepo.FindById(nRefId);
                    if (null != latestReference)
                    {
                        status = new ChangesStatus(nRefId, latestReference.LastKnownVersion);
                        IEnumerable<ChangeInfo> lstChanges = clRepo.Find(nRefId);
                        if (null != lstChanges)
                        {
                            foreach (ChangeInfo changeInfo in lstChanges)
                            {
                                // Deleted ids are added with the value -1 and modified ids with
                                // their ChangeInfo; change types other than these three are
                                // skipped.
                                switch (changeInfo.ChangeType)
                                {
                                    case ChangeTypeEnum.eDeleted:
                                        status.DeletedElements.Add(changeInfo.ExternalId, -1);
                                        break;
                                    case ChangeTypeEnum.eAdded:
                                        status.AddedElements.Add(changeInfo.ExternalId);
                                        break;
                                    case ChangeTypeEnum.eModified:
                                        status.ModifiedElements.Add(changeInfo.ExternalId, changeInfo);
                                        break;
                                }
                            }
                        }
                    }
                }
            }
            return status;
        }

    }
}
