/*
 * Queries the Lightbox change tracker for a linked model and packs the results for
 * LightboxProxyImpl. Query maps the instance's BIM 360 properties to a repository reference id,
 * awaits the tracker inside a UnitOfWork, then commits the unit and returns its Changes as
 * RepoChanges. ChangesData carries the same two results on a queued request. ChangeQueryResponse
 * adds a Message that Query never sets.
 */
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using LightboxCore;
using LightboxCore.Model;
using LightboxCore.Repository;
using LightboxCoreImpl;
using LightboxCoreImpl.UnitOfWork;
using System;
using System.Threading.Tasks;

namespace Autodesk.LightboxDB
{
    public class ChangesData
    {
        public ChangesStatus Changes { get; set; }
        public ChangeSet RepoChanges { get; set; }
    }

    public class ChangeQueryResponse
    {
        public ChangesStatus Changes { get; set; }
        public ChangeSet RepoChanges { get; set; }
        public string Message { get; set; }
    }

    public class QueryChangesRequestHelper
    {
        static public async Task<ChangeQueryResponse> Query(Document doc, Revit.DB.ExternalDataInstance inst, int targetVerToCompareWith)
        {
            // A non-null response is always returned; both fields stay null when no references
            // repository or reference id is found.
            ChangeQueryResponse ret = new ChangeQueryResponse();

            string strLBProjectId = RevitRepoStorageHelper.GetOrCreateLightboxProjectId(doc);

            var instProperties = inst.GetPropertiesInformation();
            string strExternalItemId = null;
            instProperties.TryGetValue(BIM360ExternalDataTypeServer.LinkProperties.ModelId.ToString(), out strExternalItemId);
            string strExternalProjectId = null;
            instProperties.TryGetValue(BIM360ExternalDataTypeServer.LinkProperties.HubId.ToString(), out strExternalProjectId);

            IReferencesRepository referencesRepo = Engine.GetReferencesRepository(strLBProjectId);
            if (null != referencesRepo)
            {
                // A missing ModelId or HubId property leaves that id null for this lookup.
                int nRefId = referencesRepo.FindReferenceId(strExternalProjectId, strExternalItemId);
                if (nRefId > -1)
                {
                    using (var uow = new UnitOfWork(strLBProjectId))
                    {
                        try
                        {
                            // targetVerToCompareWith is passed to the tracker as the version to
                            // compare against.
                            ret.Changes = await Engine.ChangesTracker.GetChangesStatusAsync(strLBProjectId, nRefId, new ChangesForAssociatedObjectsFilter(strLBProjectId, nRefId), targetVerToCompareWith);
                        }
                        catch (NucleusJobProcessingException ex)
                        {
                            Application.PostInHouseDbgWarn("Changes are still processing. Please try again later." + System.Environment.NewLine + "Details:" + System.Environment.NewLine + ex.Message);
                        }
                        catch (Exception ex)
                        {
                            Application.PostInHouseDbgWarn("Failed to get changes." + System.Environment.NewLine + "Details:" + System.Environment.NewLine + ex.Message);
                        }

                        // Runs whether or not the tracker call failed, and RepoChanges is read
                        // from the unit only after this commit.
                        uow.Commit();

                        ret.RepoChanges = uow.Changes;
                    }
                }
            }
            return ret;
        }
    }
}
