/*
 * Tracks a migration's overall status and per-phase progress. It also supplies extension methods
 * that treat a dictionary keyed by observer as a set of subscribers. Subscribe adds an observer
 * and returns a disposable that removes it again. ForEach calls a callback on each registered
 * observer in enumeration order.
 */
using Microsoft.SqlServer.Migration.Schema.Contracts.Models;
using System;
using System.Collections.Generic;

namespace Microsoft.SqlServer.Migration.Schema.Contracts.Monitor
{
    /// <summary>
    /// Represents the Db migration status
    /// </summary>
    public class Progress
    {
        public SchemaObjectsCollectionProgress ObjectsCollectionProgress { get; set; }

        public ScriptGenerationProgress ScriptGenerationProgress { get; set; }

        public ScriptDeploymentProgress ScriptDeploymentProgress { get; set; }

        public MigrationStatus Status { get; set; }

        public DateTimeOffset StartedOn { get; set; }

        public DateTimeOffset EndedOn { get; set; }

        /// <summary>
        /// Every phase object is created here so event handlers can write into it without null
        /// checks. StartedOn is stamped when this object is constructed, not when migration work
        /// begins.
        /// </summary>
        public Progress()
        {
            StartedOn = DateTimeOffset.Now;
            Status = MigrationStatus.NotStarted;
            ObjectsCollectionProgress = new SchemaObjectsCollectionProgress();
            ScriptGenerationProgress = new ScriptGenerationProgress();
            ScriptDeploymentProgress = new ScriptDeploymentProgress();
        }
    }

    public static class Observers
    {
        public static void ForEach<T, T2>(this IDictionary<IObserver<T>, T2> observers, Action<IObserver<T>> observerCallback)
        {
            if (observers == null)
            {
                throw new ArgumentNullException("observers");
            }

            // Only the keys matter and the dictionary values are ignored; the overload below
            // rejects a null callback.
            observers.Keys.ForEach(observerCallback);
        }

        public static void ForEach<T>(this IEnumerable<IObserver<T>> observers, Action<IObserver<T>> observerCallback)
        {
            if (observers == null)
            {
                throw new ArgumentNullException("observers");
            }

            if (observerCallback == null)
            {
                throw new ArgumentNullException("observerCallback");
            }

            foreach (var observer in observers)
            {
                observerCallback(observer);
            }

            return;
        }

        public static IDisposable Subscribe<T, T2>(this IDictionary<IObserver<T>, T2> observers, IObserver<T> observer)
        {
            if (observer == null)
            {
                throw new ArgumentNullException("observer");
            }

            // Assigning through the indexer means subscribing the same observer twice keeps a
            // single entry instead of throwing, as Add would.
            observers[observer] = default(T2);

            // Disposing the returned handle unsubscribes by removing this observer's key from the
            // same dictionary.
            return System.Reactive.Disposables.Disposable.Create(() => observers.Remove(observer));
        }
    }
}
