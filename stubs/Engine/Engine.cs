// Stands in for the data engine: its entry point, per-project memory repositories and services.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using LightboxCore.Client;
using LightboxCore.Model;
using LightboxCore.Repository;
using LightboxCoreImpl.MemoryRepositoryImpl;

namespace LightboxCore
{
    public enum ServiceEnvironment { Production, Staging }

    public interface IRulesManager { }

    public interface IRulesExecutor { }

    /// <summary>Tells the tracker which computed changes to keep.</summary>
    public interface IChangesFilter
    {
        bool Accept(string externalId, ChangeTypeEnum changeType);
    }

    public interface IChangesTracker
    {
        Task<ChangesStatus> GetChangesStatusAsync(string lbProjectId, int referenceId, IChangesFilter filter, int targetVersion);
    }

    /// <summary>The requested model version is not available yet (still processing).</summary>
    public class NucleusJobProcessingException : Exception
    {
        public NucleusJobProcessingException(string message) : base(message) { }
    }

    public static class Engine
    {
        private static readonly Dictionary<string, Dictionary<Type, object>> _projects = new Dictionary<string, Dictionary<Type, object>>();

        internal static bool Initialized { get; set; }

        public static ILightboxClient Client { get; set; }
        public static IRulesManager RulesManager { get; set; }
        public static IRulesExecutor RulesExecutor { get; set; }
        public static IChangesTracker ChangesTracker { get; set; }

        /// <summary>Null before the engine is initialized or for a type it does not store.</summary>
        public static IRepository<T> GetRepository<T>(string lbProjectId)
        {
            if (!Initialized || lbProjectId == null)
                return null;
            lock (_projects)
            {
                if (!_projects.TryGetValue(lbProjectId, out var repos))
                {
                    _projects[lbProjectId] = repos = new Dictionary<Type, object>
                    {
                        { typeof(Reference), new ReferencesRepository() },
                        { typeof(Association), new AssociationsRepository() },
                        { typeof(RulesSet), new RulesSetsRepository() },
                        { typeof(ChangeInfo), new ChangesRepository() },
                        { typeof(ElementsGroup), new ElementsGroupsRepository() },
                    };
                }
                return repos.TryGetValue(typeof(T), out var repo) ? (IRepository<T>)repo : null;
            }
        }

        public static IReferencesRepository GetReferencesRepository(string lbProjectId) => (IReferencesRepository)GetRepository<Reference>(lbProjectId);
        public static IAssociationsRepository GetAssociationsRepository(string lbProjectId) => (IAssociationsRepository)GetRepository<Association>(lbProjectId);
        public static IRulesSetsRepository GetRulesSetRepository(string lbProjectId) => (IRulesSetsRepository)GetRepository<RulesSet>(lbProjectId);
        public static IChangesRepository GetChangesRepository(string lbProjectId) => (IChangesRepository)GetRepository<ChangeInfo>(lbProjectId);
        public static IElementsGroupsRepository GetElementsGroupsRepository(string lbProjectId) => (IElementsGroupsRepository)GetRepository<ElementsGroup>(lbProjectId);

        public static void CloseProject(string lbProjectId)
        {
            lock (_projects)
                _projects.Remove(lbProjectId);
        }
    }
}
