/*
 * Hooks the add-in into Revit and keeps Lightbox references and associations in step with the
 * external data instances in each project document. On startup it configures the Lightbox engine
 * when the "LinkCloudSvf" debug mode is set. It then subscribes to document,
 * external-data-instance and worksharing events, registers an undo/redo repo helper, an updater
 * that fires on element deletion, failure definitions and proxies; OnShutdown undoes the
 * subscriptions and most registrations. The add and remove handlers fill and drain
 * ExternalDataInstanceInfoCache and create or delete references. A shared flag suspends that
 * bookkeeping while a document synchronizes or reloads. Opening a document seeds the cache and
 * closing it clears all per-document state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

using System.Linq;

using Autodesk.LightboxDB.Properties;

using Autodesk.CoordinationModelDB;
using Autodesk.Revit.DB;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB.ExternalService;

using LightboxCore;
using LightboxCoreImpl;
using LightboxCore.Client;
using System.IO;

namespace Autodesk.LightboxDB
{
    public class Main : IExternalDBApplication
    {
        /// <summary>
        /// Kept from OnStartup so the deletion trigger can be attached to this updater and
        /// OnShutdown can unregister the same one.
        /// </summary>
        private UpdaterId _assocUpdaterId;
        /// <summary>
        /// Set by the "synchronizing" and "reloading" events and cleared by their "synchronized"
        /// and "reloaded" counterparts. While it is true, EDIAdded and EDIRemoving do nothing, so
        /// instances that appear or vanish through a sync or reload are not handled as user edits.
        /// It is one flag for all open documents, not one per document.
        /// </summary>
        private bool _duringWorksharingSync;

        public ExternalDBApplicationResult OnStartup(Autodesk.Revit.ApplicationServices.ControlledApplication application)
        {
            // Engine configuration depends on this debug mode, but the event handlers and
            // registrations below are attached either way.
            if(Application.IsDebugModeSet("LinkCloudSvf"))
            {
                //start doing stuff after Lightbox configuration is in place, and we're ready to hook into the server
                string appPath = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);

                // AppPath and RvtApp are set before Initialize, and Initialize runs before the
                // client is created, because the client constructor reads the rule XML path and
                // file name from this helper.
                ConfigurationHelper.Instance.AppPath = appPath;
                ConfigurationHelper.Instance.RvtApp = application;
                ConfigurationHelper.Instance.Initialize();

                // Creates the single client, which installs itself as LightboxCore.Engine.Client
                // and sets up the rules manager and executor.
                LightboxClient.InitLightboxClient(ConfigurationHelper.Instance);
            }

            // Document events
            application.DocumentOpened += Application_DocumentOpened;
            application.DocumentClosing += Application_DocumentClosing;
            application.DocumentChanged += Application_DocumentChanged;

            // ExternalDataInstance: added in source model documents
            application.ExternalDataInstanceAddedIntoDocument += EDIAdded;

            // ExternalDataInstance: removed in source model documents
            application.ExternalDataInstanceRemovingFromDocument += EDIRemoving;

            // Associations deletion (through permissions / external sharing deletion)
            application.ExternalDataTypeServerFailureResolutionExecuting += Application_ExternalDataTypeServerFailureResolutionExecuting;

            // Handle collaboration events for worksharing documents
            application.DocumentReloadingLatest += Application_DocumentReloadingLatest;
            application.DocumentReloadedLatest += Application_DocumentReloadedLatest;
            application.DocumentSynchronizingWithCentral += Application_DocumentSynchronizingWithCentral;
            application.DocumentSynchronizedWithCentral += Application_DocumentSynchronizedWithCentral;

            // Register the generic repo helper to be used with the ExternalService members
            ExternalService extService = ExternalServiceRegistry.GetService(ExternalServices.BuiltInExternalServices.GenericRepoHelperService);
            // The helper is added only when the service exists and is a SingleServerService, since
            // it must also be made the active server; otherwise the step is skipped without error.
            if (null != extService && extService is SingleServerService)
            {
                IExternalServer server = new UndoRedo.GenericRepoHelper();
                extService.AddServer(server);
                SingleServerService sservice = extService as SingleServerService;
                sservice.SetActiveServer(server.GetServerId());
            }

            // Associations Dynamic Updater
            AssociationsDynamicUpdater updater = new AssociationsDynamicUpdater();
            // Registration comes first because the trigger below is added by the id this updater
            // returns.
            UpdaterRegistry.RegisterUpdater(updater);
            _assocUpdaterId = updater.GetUpdaterId();

            ChangeType ct = Element.GetChangeTypeElementDeletion();
            // The true argument inverts the filter, so it matches elements whose category is
            // anything other than OST_ExternalDataReference.
            ElementFilter filter = new ElementCategoryFilter(BuiltInCategory.OST_ExternalDataReference, true);

            // The updater runs only on deletions, and only for elements matched by the inverted
            // category filter.
            UpdaterRegistry.AddTrigger(_assocUpdaterId, filter, ct);

            // The callback and the storage helper registered here are deregistered again in
            // OnShutdown.
            Autodesk.Revit.DB.LightboxClientManager.GetInstance().RegisterLightboxClientCallback(LightboxClientManager.GetInstance().LBClientCallback);
            Autodesk.Revit.DB.LightboxClientManager.GetInstance().RegisterStorageHelper(RevitRepoStorageHelper.Instance);

            // Must run before any RvtFailureMessages property is read, because each one returns
            // null until Register has created it.
            RvtFailureMessages.Register();

            LightboxClientManager.GetInstance().UIProxy = new UIProxyImpl();
            // Reset to null in OnShutdown.
            BIM360ExternalDataTypeServer.LightboxProxy = LightboxProxyImpl.Instance;

            return ExternalDBApplicationResult.Succeeded;
        }

        /// <summary>
        /// Removes the event handlers in roughly the reverse order they were added, then
        /// unregisters the updater and deregisters the storage helper and callback.
        /// </summary>
        public ExternalDBApplicationResult OnShutdown(Autodesk.Revit.ApplicationServices.ControlledApplication application)
        {
            // Handle collaboration events for worksharing documents
            application.DocumentSynchronizedWithCentral -= Application_DocumentSynchronizedWithCentral;
            application.DocumentSynchronizingWithCentral -= Application_DocumentSynchronizingWithCentral;
            application.DocumentReloadedLatest -= Application_DocumentReloadedLatest;
            application.DocumentReloadingLatest -= Application_DocumentReloadingLatest;

            // Associations deletion
            application.ExternalDataTypeServerFailureResolutionExecuting -= Application_ExternalDataTypeServerFailureResolutionExecuting;

            // ExternalDataInstance events
            application.ExternalDataInstanceRemovingFromDocument -= EDIRemoving;
            application.ExternalDataInstanceAddedIntoDocument -= EDIAdded;

            // Document events
            application.DocumentChanged -= Application_DocumentChanged;
            application.DocumentClosing -= Application_DocumentClosing;
            application.DocumentOpened -= Application_DocumentOpened;

            UpdaterRegistry.UnregisterUpdater(_assocUpdaterId);

            Autodesk.Revit.DB.LightboxClientManager.GetInstance().DeregisterStorageHelper();
            Autodesk.Revit.DB.LightboxClientManager.GetInstance().DeregisterLighboxClientCallback();
            // Cleared so BIM360ExternalDataTypeServer no longer reaches the proxy after shutdown.
            BIM360ExternalDataTypeServer.LightboxProxy = null;

            return ExternalDBApplicationResult.Succeeded;
        }

        #region Worksharing Notification Handlers

        private void Application_DocumentSynchronizedWithCentral(object sender, Autodesk.Revit.DB.Events.DocumentSynchronizedWithCentralEventArgs e)
        {
            // Ends the suspension that Application_DocumentSynchronizingWithCentral started.
            _duringWorksharingSync = false;
        }

        private void Application_DocumentReloadedLatest(object sender, Autodesk.Revit.DB.Events.DocumentReloadedLatestEventArgs e)
        {
            // Ends the suspension that Application_DocumentReloadingLatest started.
            _duringWorksharingSync = false;
        }

        private void Application_DocumentSynchronizingWithCentral(object sender, Autodesk.Revit.DB.Events.DocumentSynchronizingWithCentralEventArgs e)
        {
            // From here until the matching "synchronized" event, instance add and remove events
            // are ignored.
            _duringWorksharingSync = true; 
        }

        private void Application_DocumentReloadingLatest(object sender, Autodesk.Revit.DB.Events.DocumentReloadingLatestEventArgs e)
        {
            // From here until the matching "reloaded" event, instance add and remove events are
            // ignored.
            _duringWorksharingSync = true; 
        }

        #endregion

        private void Application_ExternalDataTypeServerFailureResolutionExecuting(object sender, Autodesk.Revit.DB.Events.ExternalDataTypeServerFailureResolutionExecutingEventArgs e)
        {
            // Finishes, for this document, the removals that EDIRemoving queued in
            // AssociationsDynamicUpdater instead of applying at once.
            AssociationsDynamicUpdater.CompleteDeletion(e.Document);
        }

        /// <summary>
        /// Acts only on instances already cached for the event's type, and touches the Lightbox
        /// repositories only when the instance is the last cached one of that type. If associations
        /// still point at its reference, they are queued for deferred removal. If none do, the
        /// reference and its tracked changes are removed at once. For example, with two cached
        /// instances of one type, removing one sees a count of 2, so only its cache entry goes and
        /// the reference stays.
        /// </summary>
        private void EDIRemoving(object sender, Autodesk.Revit.DB.Events.ExternalDataInstanceRemovingFromDocumentEventArgs e)
        {
            // Association Deletion
            if (!_duringWorksharingSync)
            {
                // Remove item from the Extensible Storage
                // Try to find ids of ExternalDataInstances of BIM360ExternalDataType 
                // Remove association only if this is the last instance of Reference type (Revit allows having duplicate references)
                HashSet<ElementId> ids = ExternalDataInstanceInfoCache.GetInstanceIds(e.Document, e.TypeId);
                ExternalDataInstanceInfo info = null;
                // True only when associations were handed to AssociationsDynamicUpdater. In that
                // case the cache entry has to survive until CompleteDeletion.
                bool removalDeferred = false;
                // An instance missing from the cache, for example one added during a sync, gets no
                // repository work and no cache removal.
                if ((null != ids) && (ids.Contains(e.InstanceId)))
                {
                    info = ExternalDataInstanceInfoCache.GetExternalDataInstanceInfo(e.Document, e.InstanceId);
                    // A null info skips the repository work, but the instance is still dropped
                    // from the cache below.
                    if (null != info)
                    {
                        // The set still includes the instance being removed, so a count of 1 means
                        // it is the last reference of this type.
                        if (ids.Count == 1)
                        {
                            string projectId = RevitRepoStorageHelper.GetOrCreateLightboxProjectId(e.Document);
                            LightboxCore.Repository.IReferencesRepository referencesRepository = LightboxCore.Engine.GetReferencesRepository(projectId);
                            if (null != referencesRepository)
                            {
                                int referenceId = referencesRepository.FindReferenceId(info.ExternalProjectId, info.ExternalItemId);
                                // Any negative id means the reference was not found, the same
                                // convention used in InitializeLightboxReference.
                                if (-1 < referenceId)
                                {
                                    LightboxCore.Repository.IAssociationsRepository associationsRepository = LightboxCore.Engine.GetAssociationsRepository(projectId);
                                    if (null != associationsRepository)
                                    {
                                        IEnumerable<LightboxCore.Model.Association> associations = associationsRepository.FindByExternalReferenceId(referenceId);
                                        // A null result and an empty sequence are treated the
                                        // same, as "no associations".
                                        if ((null != associations) && associations.Any())
                                        {
                                            // The reference id, type id and instance id are queued
                                            // with the associations so the later completion step
                                            // can find the cache entry and the reference again.
                                            AssociationsDynamicUpdater.AddAssociationsToRemove(e.Document, referenceId, associations, e.TypeId, e.InstanceId);
                                            removalDeferred = true;
                                        }
                                        else
                                        {
                                            // No associations, "clean" unused external references
                                            using (LightboxCoreImpl.UnitOfWork.UnitOfWork uow = new LightboxCoreImpl.UnitOfWork.UnitOfWork(projectId, RevitRepoStorageHelper.Instance))
                                            {
                                                // The reference is looked up again inside the unit
                                                // of work so that its removal, and the removal of
                                                // its changes, belong to the same commit.
                                                LightboxCore.Model.Reference reference = referencesRepository.FindById(referenceId);
                                                if (null != reference)
                                                {
                                                    referencesRepository.Remove(reference);
                                                    var changesRepository = LightboxCore.Engine.GetChangesRepository(projectId);
                                                    if (changesRepository != null)
                                                        changesRepository.RemoveByReference(referenceId);
                                                }

                                                // Commits even when the reference was not found, in
                                                // which case the unit of work has nothing to write.
                                                uow.Commit();
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // A deferred removal leaves the cache in AssociationsDynamicUpdater.CompleteDeletion.
                    if (!removalDeferred)
                    {
                        // Runs for every cached instance whose removal was not deferred, including
                        // those whose info was null and those that were not the last of their
                        // type.
                        ExternalDataInstanceInfoCache.Remove(e.Document, e.TypeId, e.InstanceId);
                    }
                }
            }
        }

        /// <summary>
        /// Only instances of the BIM360 external data type server are handled. Instances of other
        /// servers are absent from the dictionary and are ignored. A found instance is cached and
        /// then given a Lightbox reference if it has none.
        /// </summary>
        void EDIAdded(object sender, Autodesk.Revit.DB.Events.ExternalDataInstanceAddedIntoDocumentEventArgs e)
        {
            if (!_duringWorksharingSync)
            {
                // Find the new ExternalDataInstance and add projectId and itemId in cache
                IDictionary<ElementId, ExternalDataInstance> dictInstances = ExternalDataTypeManager.GetExternalDataInstances(e.Document, BIM360ExternalDataTypeServer.Id);
                if (null != dictInstances)
                {
                    ExternalDataInstance inst = null;
                    if (dictInstances.TryGetValue(e.NewInstanceId, out inst))
                    {
                        // Project and item ids come from the event arguments here, whereas
                        // Application_DocumentOpened reads them from the instance.
                        ExternalDataInstanceInfoCache.Add(e.Document, e.TypeId, e.NewInstanceId, e.ProjectId, e.ItemId, inst.DataSource);
                        // The returned flag is not used here, and no transaction is started around
                        // the call.
                        InitializeLightboxReference(e.Document, inst);
                    }
                }
            }
        }

        private void Application_DocumentClosing(object sender, Autodesk.Revit.DB.Events.DocumentClosingEventArgs e)
        {
            Document doc = e.Document;
            // Family documents are skipped here and in the other document handlers, so no state is
            // ever kept for them.
            if (null == doc || doc.IsFamilyDocument)
                return;

            // Releases the per-document state held by the three static helpers, so none of it
            // outlives the closed document.
            RevitRepoStorageHelper.DocumentClosing(doc);

            AssociationsDynamicUpdater.ClearPendingAssociationsForDocument(doc);

            ExternalDataInstanceInfoCache.RemoveAll(doc);
        }

        private void Application_DocumentOpened(object sender, Autodesk.Revit.DB.Events.DocumentOpenedEventArgs e)
        {
            Document doc = e.Document;
            if (null == doc || doc.IsFamilyDocument)
                return;

            // Runs for every project document, whether or not the debug mode below is set.
            RevitRepoStorageHelper.DocumentOpened(doc);

            if (Application.IsDebugModeSet("LinkCloudSvf"))
            {
                // Check for updates for all ExternalDataInstances of BIM360ExternalDataType if AutoUpdate is true
                IDictionary<ElementId, ExternalDataInstance> dictInstances = ExternalDataTypeManager.GetExternalDataInstances(doc, BIM360ExternalDataTypeServer.Id);
                if (null != dictInstances)
                {
                    // Instances with AutoUpdate set are moved to their latest version unless this
                    // debug mode disables it. The dictionary was read before these updates, and
                    // the cache below is built from those same instance objects.
                    if (!Application.IsDebugModeSet("DisableExternalDataInstanceAutoUpdate"))
                    {
                        foreach (KeyValuePair<ElementId, ExternalDataInstance> kvp in dictInstances)
                        {
                            ExternalDataInstance inst = kvp.Value;
                            if (inst.AutoUpdate)
                            {
                                ExternalDataTypeManager.UpdateLinkToLatestVersion(doc, kvp.Key);
                            }
                        }
                    }

                    // Build the External Data Instance Info cache, so that it is faster coming up with information about future deletions of objects
                    if (dictInstances.Any())
                    {
                        // A single transaction covers reference creation for all instances.
                        using (Transaction t = new Transaction(doc, Resources.String_UpgradeReferencesData))
                        {
                            bool hasCreatedReference = false;

                            // Started before the loop because InitializeLightboxReference may
                            // write to the document through the unit of work.
                            t.Start();

                            foreach (KeyValuePair<ElementId, ExternalDataInstance> kvp in dictInstances)
                            {
                                ExternalDataInstance inst = kvp.Value;
                                string projId = ExternalDataInstanceUtils.GetProjectId(inst);
                                string itemId = ExternalDataInstanceUtils.GetItemId(inst);
                                // The null-conditional calls give a null type id when the element
                                // cannot be found, and that null is passed to the cache unchanged.
                                ElementId typeId = doc?.GetElement(kvp.Key)?.GetTypeId();
                                ExternalDataInstanceInfoCache.Add(doc, typeId, kvp.Key, projId, itemId, inst.DataSource);

                                // The |= keeps the flag true once any instance creates a
                                // reference. With three instances where only the second lacks one,
                                // the results are false, true, false, giving true.
                                hasCreatedReference |= InitializeLightboxReference(doc, inst);
                            }

                            // When no reference was created the transaction is disposed without a
                            // commit, which rolls it back in the Revit API and leaves the document
                            // unmodified.
                            if (hasCreatedReference)
                            {
                                t.Commit();
                            }
                        }
                    }
                }
            }
        }
        
        private void Application_DocumentChanged(object sender, Autodesk.Revit.DB.Events.DocumentChangedEventArgs e)
        {
            Document doc = e.GetDocument();
            if (null == doc || doc.IsFamilyDocument)
                return;

            // Any associations queued for deferred removal in this document are discarded whenever
            // the change was an undo.
            if (e.Operation == Autodesk.Revit.DB.Events.UndoOperation.TransactionUndone)
            {
                AssociationsDynamicUpdater.ClearPendingAssociationsForDocument(doc);
            }
        }

        /// <summary>
        /// Makes sure the host project's references repository holds an entry keyed by the
        /// instance's project id and lineage id, recording the current version as LastKnownVersion.
        /// It returns true only when an Add was attempted. A null document or instance, or invalid
        /// version info, returns false with no work done.
        /// </summary>
        private bool InitializeLightboxReference(Document doc, ExternalDataInstance edi)
        {
            bool hasCreatedReference = false;
            if (null != doc && null != edi)
            {
                ProjectVersionsInfo projVersionsInfo = ExternalDataInstanceUtils.GetProjectVersionsInformation(edi);
                // Version info that is not valid means no reference is looked up or created.
                if (projVersionsInfo.IsValid())
                {
                    // Uses Transaction, could throw exceptions in case during doc reload scenario
                    try
                    {
                        string hostProjectId = RevitRepoStorageHelper.GetOrCreateLightboxProjectId(doc);

                        using (LightboxCoreImpl.UnitOfWork.UnitOfWork uow = new LightboxCoreImpl.UnitOfWork.UnitOfWork(hostProjectId, RevitRepoStorageHelper.Instance))
                        {
                            LightboxCore.Repository.IReferencesRepository referencesRepository = LightboxCore.Engine.GetReferencesRepository(hostProjectId);
                            if (null != referencesRepository)
                            {
                                int refId = referencesRepository.FindReferenceId(projVersionsInfo.ProjectId, projVersionsInfo.LineageId);
                                // A negative id means no reference exists yet for this project and
                                // lineage.
                                if (0 > refId)
                                {
                                    // Set before Add, so an exception from Add or from the commit
                                    // still returns true through the catch below.
                                    hasCreatedReference = true;

                                    LightboxCore.Model.Reference newReference = referencesRepository.Add(
                                        new LightboxCore.Model.Reference
                                        {
                                            ProjectId = projVersionsInfo.ProjectId,
                                            LineageId = projVersionsInfo.LineageId,
                                            LastKnownVersion = projVersionsInfo.CurrVer
                                        }
                                    );
                                }
                            }

                            //commit changes
                            uow.Commit();
                        }
                    }
                    catch (Exception)
                    {
                        // The exception is only reported as an in-house debug warning and
                        // otherwise swallowed, so callers looping over instances go on with the
                        // next one.
                        Application.PostInHouseDbgWarn("Failed to initialize Changes Tracking for this reference", "Alex Morgan", "2021/07/26", 344, "E:\\Ship\\2023_px64\\RevitAdditions\\Source\\Addins\\Lightbox\\Source\\LightboxDB\\Main.cs");
                    }
                }
            }

            return hasCreatedReference;
        }
    }
}
