/*
 * Holds a set of vertices and, for each one, a list of the vertices it depends on, then orders
 * them with a depth-first topological sort. Vertices must be added before any edge that names
 * them. TopologicalSort puts each vertex ahead of the vertices it has edges to and throws
 * CycleDetectedException on a cycle. A comparer passed to the constructor governs the vertex set,
 * the edge map and the sort's marks.
 */
namespace Microsoft.SqlServer.Migration.Schema.Utils
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    using Microsoft.SqlServer.Migration.Schema.ErrorHandling;

    /// <summary>
    /// Graph representation.
    /// </summary>
    /// <typeparam name="T">Type of the nodes.</typeparam> 
    public class DirectedGraph<T>
    {
        public HashSet<T> Vertices { get; private set; }
        /// <summary>
        /// Key is the node/vertex. Val is the nodes that "from" node depends on.
        /// </summary>
        public Dictionary<T, List<T>> Edges { get; private set; }

        public DirectedGraph()
        {
            this.Vertices = new HashSet<T>();
            this.Edges = new Dictionary<T, List<T>>();
        }

        public DirectedGraph(IEqualityComparer<T> comparer)
        {
            this.Vertices = new HashSet<T>(comparer);
            this.Edges = new Dictionary<T, List<T>>(comparer);
        }

        /// <summary>
        /// Duplicates are found by comparing the list length with the set size; [a, b, a] gives a
        /// set of 2 and throws DuplicateVerticesException.
        /// </summary>
        public DirectedGraph(IList<T> vertices)
        {
            if (vertices == null)
            {
                throw new ArgumentNullException("vertices");
            }

            this.Vertices = new HashSet<T>(vertices);
            if (vertices.Count > this.Vertices.Count)
            {
                throw new DuplicateVerticesException();
            }

            this.Edges = new Dictionary<T, List<T>>();
            foreach (var vertex in vertices)
            {
                this.Edges[vertex] = new List<T>();
            }
        }

        public void AddVertex(T vertex)
        {
            if (vertex == null)
            {
                throw new ArgumentNullException("vertex");
            }

            this.Vertices.Add(vertex);
            this.Edges[vertex] = new List<T>();
        }

        public void AddEdge(T from, T to)
        {
            if (from == null)
            {
                throw new ArgumentNullException("from");
            }

            if (to == null)
            {
                throw new ArgumentNullException("to");
            }

            // Both ends must already be vertices.
            if (!this.Vertices.Contains(from) || !this.Vertices.Contains(to))
            {
                throw new AddEdgeException();
            }

            this.Edges[from].Add(to);
        }

        public T[] TopologicalSort()
        {
            var sorted = new LinkedList<T>();
            // The marks use the vertex set's comparer, so custom equality carries over to the
            // sort.
            var marks = new Dictionary<T, TopologicalSortMark>(this.Vertices.Comparer);
            foreach (var vertex in this.Vertices)
            {
                if (!marks.ContainsKey(vertex))
                {
                    this.Visit(vertex, marks, sorted);
                }
            }

            return sorted.ToArray<T>();
        }

        private void Visit(T vertex, Dictionary<T, TopologicalSortMark> marks, LinkedList<T> sorted)
        {
            // A vertex still marked Temporary is on the current recursion path, so reaching it
            // again means the edges form a cycle.
            if (marks.ContainsKey(vertex) && marks[vertex] == TopologicalSortMark.Temporary)
            {
                throw new CycleDetectedException();
            }

            if (!marks.ContainsKey(vertex))
            {
                marks[vertex] = TopologicalSortMark.Temporary;
                foreach (T prerequisite in this.Edges[vertex])
                {
                    this.Visit(prerequisite, marks, sorted);
                }

                marks[vertex] = TopologicalSortMark.Permanent;
                // A vertex is prepended only after all its prerequisites, so it lands in front of
                // them. With the edge A→B the result is [A, B] whichever vertex is visited first.
                sorted.AddFirst(vertex);
            }
        }
    }
}
