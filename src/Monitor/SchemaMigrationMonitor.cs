/*
 * Publishes migration progress events by keeping one concurrent observer registry per event kind,
 * eight in all. The kinds cover object collection start and complete, script generation start,
 * progress and complete, and script deployment start, progress and complete. Each Subscribe
 * overload hands its matching registry and the observer to the shared Observers.Subscribe helper
 * and returns that helper's IDisposable. The registries are built once in the constructor and
 * exposed publicly so code that raises the events can reach them.
 */
using System;
using System.Collections.Concurrent;
using Microsoft.SqlServer.Migration.Schema.Contracts.Monitor;

namespace Microsoft.SqlServer.Migration.Schema.Monitor
{
    public class SchemaMigrationMonitor : 
        IObservable<ISchemaObjectsCollectionStartEvent>, 
        IObservable<ISchemaObjectsCollectionCompleteEvent>, 
        IObservable<IScriptGenerationStartEvent>, 
        IObservable<IScriptGenerationProgressEvent>, 
        IObservable<IScriptGenerationCompleteEvent>, 
        IObservable<IScriptDeploymentStartEvent>, 
        IObservable<IScriptDeploymentProgressEvent>, 
        IObservable<IScriptDeploymentCompleteEvent>
    {
        /// <summary>
        /// Observers are the dictionary keys, so one observer object appears at most once per
        /// registry. ConcurrentDictionary lets subscribing and enumerating happen on different
        /// threads. The public getter exposes the live dictionary, while the private setter keeps
        /// the instance fixed after construction.
        /// </summary>
        public ConcurrentDictionary<IObserver<ISchemaObjectsCollectionStartEvent>, bool> ObjectsCollectionStartObservers { get; private set; }

        public ConcurrentDictionary<IObserver<ISchemaObjectsCollectionCompleteEvent>, bool> ObjectsCollectionCompleteObservers { get; private set; }

        public ConcurrentDictionary<IObserver<IScriptGenerationStartEvent>, bool> ScriptGenerationStartObservers { get; private set; }

        public ConcurrentDictionary<IObserver<IScriptGenerationProgressEvent>, bool> ScriptGenerationProgressObservers { get; private set; }

        public ConcurrentDictionary<IObserver<IScriptGenerationCompleteEvent>, bool> ScriptGenerationCompleteObservers { get; private set; }

        public ConcurrentDictionary<IObserver<IScriptDeploymentStartEvent>, bool> ScriptDeploymentStartObservers { get; private set; }

        public ConcurrentDictionary<IObserver<IScriptDeploymentProgressEvent>, bool> ScriptDeploymentProgressObservers { get; private set; }

        public ConcurrentDictionary<IObserver<IScriptDeploymentCompleteEvent>, bool> ScriptDeploymentCompleteObservers { get; private set; }

        /// <summary>
        /// All eight registries must exist before any Subscribe call, because each overload passes
        /// its registry straight to Observers.Subscribe.
        /// </summary>
        public SchemaMigrationMonitor()
        {
            this.ObjectsCollectionStartObservers = new ConcurrentDictionary<IObserver<ISchemaObjectsCollectionStartEvent>, bool>();

            this.ObjectsCollectionCompleteObservers = new ConcurrentDictionary<IObserver<ISchemaObjectsCollectionCompleteEvent>, bool>();

            this.ScriptGenerationStartObservers = new ConcurrentDictionary<IObserver<IScriptGenerationStartEvent>, bool>();

            this.ScriptGenerationProgressObservers = new ConcurrentDictionary<IObserver<IScriptGenerationProgressEvent>, bool>();

            this.ScriptGenerationCompleteObservers = new ConcurrentDictionary<IObserver<IScriptGenerationCompleteEvent>, bool>();

            this.ScriptDeploymentStartObservers = new ConcurrentDictionary<IObserver<IScriptDeploymentStartEvent>, bool>();

            this.ScriptDeploymentProgressObservers = new ConcurrentDictionary<IObserver<IScriptDeploymentProgressEvent>, bool>();

            this.ScriptDeploymentCompleteObservers = new ConcurrentDictionary<IObserver<IScriptDeploymentCompleteEvent>, bool>();
        }


        /// <summary>
        /// Subscribe to event SchemaCollectionStartEvent
        /// </summary>
        public IDisposable Subscribe(IObserver<ISchemaObjectsCollectionStartEvent> observer)
        {
            // Overload resolution picks the registry from the observer's compile-time type. An
            // object implementing several of these observer interfaces must be cast, and
            // subscribed once for each event kind it wants.
            return Observers.Subscribe(this.ObjectsCollectionStartObservers, observer);
        }

        /// <summary>
        /// Subscribe to event SchemaCollectionCompleteEvent
        /// </summary>
        public IDisposable Subscribe(IObserver<ISchemaObjectsCollectionCompleteEvent> observer)
        {
            return Observers.Subscribe(this.ObjectsCollectionCompleteObservers, observer);
        }

        /// <summary>
        /// Subscribe to event IscripteGenerationStartEvent
        /// </summary>
        public IDisposable Subscribe(IObserver<IScriptGenerationStartEvent> observer)
        {
            return Observers.Subscribe(this.ScriptGenerationStartObservers, observer);
        }

        /// <summary>
        /// Generation progress observers live in their own registry, apart from generation start
        /// and complete observers.
        /// </summary>
        public IDisposable Subscribe(IObserver<IScriptGenerationProgressEvent> observer)
        {
            return Observers.Subscribe(this.ScriptGenerationProgressObservers, observer);
        }

        public IDisposable Subscribe(IObserver<IScriptGenerationCompleteEvent> observer)
        {
            return Observers.Subscribe(this.ScriptGenerationCompleteObservers, observer);
        }

        public IDisposable Subscribe(IObserver<IScriptDeploymentStartEvent> observer)
        {
            return Observers.Subscribe(this.ScriptDeploymentStartObservers, observer);
        }

        /// <summary>
        /// The order of the overloads is irrelevant, since the observer's type alone selects the
        /// registry.
        /// </summary>
        public IDisposable Subscribe(IObserver<IScriptDeploymentCompleteEvent> observer)
        {
            return Observers.Subscribe(this.ScriptDeploymentCompleteObservers, observer);
        }

        public IDisposable Subscribe(IObserver<IScriptDeploymentProgressEvent> observer)
        {
            return Observers.Subscribe(this.ScriptDeploymentProgressObservers, observer);
        }
    }
}
