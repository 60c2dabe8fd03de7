/*
 * Applies queried model changes to a document inside a Revit transaction. CheckForChangesAndCommit
 * blocks on the query and commits at once. CheckForChangesAsync instead queues a request per
 * document, awaits the query and attaches its ChangesData. CommitPendingChangedData later takes
 * the front request only once its data is present, so commits follow request order, and hands the
 * commit to the journal writer as an async event. Each commit ends the link update, writes
 * repository changes, and notifies LightboxClientManager's UIProxy.
 */
using Autodesk.CoordinationModelDB;
using Autodesk.LightboxDB.Properties;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using LightboxCoreImpl.UnitOfWork;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace Autodesk.LightboxDB
{
    public sealed class LightboxProxyImpl : ILightboxProxy
    {

        private static LightboxProxyImpl _instance = null;

        /// <summary>
        /// Created on first access; the private constructor keeps all callers on this one object.
        /// </summary>
        public static LightboxProxyImpl Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new LightboxProxyImpl();
                }

                return _instance;
            }
        }

        private LightboxProxyImpl()
        {
        }

        /// <summary>
        /// Guards InstancesToUpdate while requests are queued, filled in by the async path and committed.
        /// </summary>
        private static readonly object _queueLock = new object();
        /// <summary>
        /// One queue per document, in request order. An entry becomes committable once its
        /// ChangesData has been set.
        /// </summary>
        public Dictionary<Document, Queue<InstanceUpdateData>> InstancesToUpdate { get; private set; } = new Dictionary<Document, Queue<InstanceUpdateData>>();

        public class InstanceUpdateData : IEquatable<InstanceUpdateData>
        {
            public InstanceUpdateData(ElementId instId, ExternalDataInstance newData)
            {
                InstanceId = instId;
                InstanceData = newData;
                // A fresh Guid per request lets AddChangesData find the queued entry that an async
                // query result belongs to.
                UniqueId = Guid.NewGuid();
            }
            public ElementId InstanceId { get; set; } = ElementId.InvalidElementId;
            public ExternalDataInstance InstanceData { get; set; }
            public Guid UniqueId { get; set; } = Guid.Empty;
            public ChangesData ChangesData { get; set; }

            /// <summary>
            /// Equality compares only UniqueId, so two requests for the same instance are still
            /// distinct.
            /// </summary>
            public bool Equals(InstanceUpdateData other)
            {
                return UniqueId == other.UniqueId;
            }
        }

        public bool CheckForChangesAndCommit(Document doc, ElementId instanceId, ExternalDataInstance edi)
        {
            if (null == edi)
                return false;

            InstanceUpdateData dataToUpdate = new InstanceUpdateData(instanceId, edi);

            int targetVer = edi.GetVersion();

            // Task.Run plus .Result blocks the caller until the query finishes; an exception
            // escaping it would arrive wrapped in an AggregateException.
            ChangeQueryResponse response = System.Threading.Tasks.Task.Run(async () =>
            {
                return await QueryChangesRequestHelper.Query(doc, edi, targetVer);
            }).Result;

            // A null response leaves both Changes and RepoChanges null.
            ChangesData dataToAdd = new ChangesData()
            {
                Changes = response?.Changes,
                RepoChanges = response?.RepoChanges
            };

            dataToUpdate.ChangesData = dataToAdd;

            // false runs the transaction inline, so the returned value reflects whether it
            // committed.
            return CommitChangedData(doc, dataToUpdate, false);
        }

        public async Task CheckForChangesAsync(Document doc, ElementId instanceId, ExternalDataInstance edi)
        {
            if (null == edi)
                return;

            // The request is queued before the await, so queue order follows call order, not
            // completion order. For example, if A is queued before B and B's query finishes first,
            // B waits until A has its data and is committed.
            Guid newReqId = AddUpdateData(doc, instanceId, edi);

            int targetVer = edi.GetVersion();

            ChangeQueryResponse response = await QueryChangesRequestHelper.Query(doc, edi, targetVer);

            ChangesData dataToAdd = new ChangesData()
            {
                Changes = response?.Changes,
                RepoChanges = response?.RepoChanges
            };

            // Matched by request id under the lock; warnings are posted when no matching entry is
            // found or the entry already has data.
            AddChangesData(doc, newReqId, dataToAdd);
        }

        private Guid AddUpdateData(Document doc, ElementId instanceId, ExternalDataInstance newData)
        {
            Guid retReqIdentifier;

            lock (_queueLock)
            {
                InstanceUpdateData instUd = new InstanceUpdateData(instanceId, newData);
                retReqIdentifier = instUd.UniqueId;

                Queue<InstanceUpdateData> qInstData = null;
                if (InstancesToUpdate.TryGetValue(doc, out qInstData))
                {
                    qInstData.Enqueue(instUd);
                    InstancesToUpdate[doc] = qInstData;
                }
                else
                {
                    Queue<InstanceUpdateData> lstInstData = new Queue<InstanceUpdateData>();
                    lstInstData.Enqueue(instUd);
                    InstancesToUpdate.Add(doc, lstInstData);
                }
            }

            return retReqIdentifier;
        }

        private void AddChangesData(Document doc, Guid reqId, ChangesData newData)
        {
            lock (_queueLock)
            {
                Queue<InstanceUpdateData> qInstData = null;
                if (InstancesToUpdate.TryGetValue(doc, out qInstData))
                {
                    // Linear search over this document's queue for the request id.
                    InstanceUpdateData ud = qInstData.Where(x => x.UniqueId == reqId).FirstOrDefault();
                    if (null == ud || ud.InstanceData == null)
                    {
                        Application.PostInHouseDbgWarn("Trying to add changes data without corresponding instance data !");
                        return;
                    }
                    if (null == ud.ChangesData)
                    {
                        ud.ChangesData = newData;
                    }
                    else
                    {
                        Application.PostInHouseDbgWarn("Changes data already present ! Discard changes.");
                    }
                }
                else
                {
                    Application.PostInHouseDbgWarn("Trying to add changes data without corresponding instance data !");
                }
            }
        }

        /// <summary>
        /// Commits at most one request per call and returns it, or returns null when the queue is
        /// empty or the front still lacks data, so callers repeat it to drain the queue.
        /// </summary>
        public InstanceUpdateData CommitPendingChangedData(Document doc)
        {
            InstanceUpdateData dataToUpdate = null;

            lock (_queueLock)
            {
                Queue<InstanceUpdateData> qInstData;
                if (Instance.InstancesToUpdate.TryGetValue(doc, out qInstData) && qInstData.Count > 0)
                {
                    InstanceUpdateData front = qInstData.Peek();
                    if (null != front.ChangesData && null != front.InstanceData)
                    {
                        dataToUpdate = qInstData.Dequeue();
                        // Runs with the async directive, so the transaction is handed to the
                        // journal writer while the lock is held, and the boolean result is not
                        // used.
                        CommitChangedData(doc, dataToUpdate, true);
                    }
                }
            }

            return dataToUpdate;
        }

        /// <summary>
        /// Counter used only in task names; it starts at -1, so the first task is numbered 0.
        /// </summary>
        private static int _taskNum = -1;

        private bool CommitChangedData(Document doc, InstanceUpdateData dataToUpdate, bool bDropAsyncDirective)
        {
            if (null == dataToUpdate)
                return false;

            bool retFunc = true;


            // Captures retFunc. When deferred, its assignments happen after CommitChangedData has
            // returned true, so that return value does not report the outcome.
            void ActionDel()
            {
                using (Transaction t = new Transaction(doc, Resources.String_UpdateExternalData))
                {
                    t.Start();

                    string strErrorMessages = "";

                    try
                    {
                        // Repository changes are written only if the link update succeeded and the
                        // change set is non-empty; an empty project id counts as failure.
                        retFunc = ExternalDataTypeManager.EndUpdateLinkToLatestVersion(doc, dataToUpdate.InstanceId, dataToUpdate.InstanceData);
                        if (retFunc)
                        {
                            // ChangesData is read without a null check here.
                            if (null != dataToUpdate.ChangesData.RepoChanges && dataToUpdate.ChangesData.RepoChanges.Any())
                            {
                                string strLBProjectId = RevitRepoStorageHelper.GetOrCreateLightboxProjectId(doc);
                                if (!String.IsNullOrEmpty(strLBProjectId))
                                {
                                    RevitRepoStorageHelper.Instance.CommitChanges(strLBProjectId, dataToUpdate.ChangesData.RepoChanges, true);
                                }
                                else
                                {
                                    retFunc = false;
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        retFunc = false;
                        StringBuilder sb = new StringBuilder();
                        sb.AppendLine("Error on updating changes !");
                        sb.AppendLine(ex.Message);
                        if (null != ex.InnerException)
                        {
                            sb.AppendLine(ex.InnerException.Message);
                        }
                        strErrorMessages = sb.ToString();
                    }

                    // The transaction commits only when every step succeeded; otherwise it rolls
                    // back the link update too and posts a warning that includes any exception
                    // messages.
                    if (retFunc)
                    {
                        t.Commit();
                    }
                    else
                    {
                        t.RollBack();
                        string s = "Cannot properly update the external links !";
                        if (!string.IsNullOrWhiteSpace(strErrorMessages))
                            s += System.Environment.NewLine + strErrorMessages;
                        Application.PostInHouseDbgWarn(s);
                    }

                    // Called after both commit and rollback; a null UIProxy would throw here.
                    LightboxClientManager.GetInstance().UIProxy.ChangesCalculationFinished(doc);
                }
            }

            // true defers the transaction to the journal writer under a numbered task name; false
            // runs it before returning.
            if (bDropAsyncDirective)
            {
                _taskNum++;
                string strTaskName = "Lightbox: Commit Changes Data for InstanceId = " + dataToUpdate.InstanceId?.ToString() + "; taskNum = " + _taskNum.ToString();

                AddInJournalClient.JournalWriter.WriteAsyncEvent(strTaskName, ActionDel, -1);
            }
            else
            {
                ActionDel();
            }

            return retFunc;
        }
    }
}
