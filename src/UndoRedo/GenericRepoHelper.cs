/*
 * Serves as the Revit generic repository helper for replaying stored change sets on undo and redo.
 * Each call looks up a saved undo item by document and id, then reverts or reapplies its changes.
 * It then undoes or commits them in repository storage under the document's project id. Last, it
 * tells the UI proxy, if one is set, when the change set is non-empty. Undo and Redo mirror each
 * other and share only the storage singleton and client manager.
 */
namespace Autodesk.LightboxDB.UndoRedo
{
    using System;
    using Autodesk.Revit.DB;
    using Autodesk.Revit.DB.ExternalService;
    using Autodesk.Revit.DB.ExternalService.ExternalServices;

    internal class GenericRepoHelper : IGenericRepoHelperServer
    {
        /// <summary>
        /// Fixed server identity, returned by GetServerId.
        /// </summary>
        static public Guid Uid = new Guid("81E674D2-368D-40C6-B90B-485476952EB5");

        public string GetDescription()
        {
            return "Generic repository helper server aims to help undo / redo changes to the repository and other similar actions.";
        }

        public string GetName()
        {
            return "Lightbox Repository Helper Server";
        }

        public Guid GetServerId()
        {
            return Uid;
        }

        public ExternalServiceId GetServiceId()
        {
            return BuiltInExternalServices.GenericRepoHelperService;
        }

        public string GetVendorId()
        {
            return "Autodesk";
        }

        public void Redo(Document doc, Guid id)
        {
            var item = RevitRepoStorageHelper.Instance.GetUndoItem(doc, id);
            // An unknown id or document is a silent no-op.
            if (item != null)
            {
                item.Changes.ApplyChanges();

                // Storage is keyed by the id read or created from the document, while the
                // notification below uses the id stored on the item.
                var projId = RevitRepoStorageHelper.GetOrCreateLightboxProjectId(doc);
                RevitRepoStorageHelper.Instance.CommitChanges(projId, item.Changes, false);

                // Skips the UI refresh when the change set held nothing.
                if (item.Changes.Any() == true)
                {
                    LightboxClientManager.GetInstance().UIProxy?.LighboxReposUpdated(item.LBProjectId);
                }
            }
        }

        public void Undo(Document doc, Guid id)
        {
            var item = RevitRepoStorageHelper.Instance.GetUndoItem(doc, id);
            if (item != null)
            {
                // Reverts the changes first, then undoes them in storage, in the reverse order of
                // Redo.
                item.Changes.UndoChanges();
                var projId = RevitRepoStorageHelper.GetOrCreateLightboxProjectId(doc);
                RevitRepoStorageHelper.Instance.UndoChanges(projId, item.Changes);

                if (item.Changes.Any() == true)
                {
                    LightboxClientManager.GetInstance().UIProxy?.LighboxReposUpdated(item.LBProjectId);
                }
            }
        }
    }
}
