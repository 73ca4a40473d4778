/*
 * Two list wrappers with the same locking pattern: one holds DGE entries found by a
 * case-insensitive WC identifier or by their XU node, the other holds GFE nodes found by a
 * case-insensitive EB identifier. Each keeps a private generic List and locks on that list's
 * ICollection.SyncRoot for adds, removes, searches, copies and snapshots. Count, the indexer and
 * GetEnumerator do not lock. Callers that enumerate while other threads add or remove should
 * therefore lock SyncRoot themselves or work on ToArray. A search that misses returns SIE.I or
 * UIE.I instead of throwing.
 */
namespace A
{
	using System;
	using System.Collections;
	using System.Collections.Generic;
	using J;

    #region DEVICE MANAGER.cs

    /// <summary>
    /// ICollection over a List of DGE. IsSynchronized reports true, but only the members that take
    /// the SyncRoot lock are actually serialized.
    /// </summary>
    public sealed class DeviceEntryCollection : System.Collections.ICollection, System.Collections.IEnumerable
    {
        private List<DGE> entries;

        public DeviceEntryCollection()
        {
            entries = new List<DGE>();
        }

        /// <summary>
        /// Returns the index the entry lands at, which is the count before the add; reading Count
        /// and adding under one lock keeps another thread from taking that slot in between.
        /// Example: with 3 entries, Add returns 3.
        /// </summary>
        public int Add(DGE entry)
        {
            lock (SyncRoot)
            {
                int index = entries.Count;
                entries.Add(entry);
                return index;
            }
        }

        /// <summary>
        /// Removes only the first equal entry and returns false when none matches, so a duplicate
        /// added twice stays once.
        /// </summary>
        public bool Remove(DGE entry)
        {
            lock (SyncRoot)
            {
                return entries.Remove(entry);
            }
        }

        /// <summary>
        /// Linear scan comparing each entry's WC, read through a TFE cast, with the identifier,
        /// ignoring case; the first match wins, so later entries sharing an identifier are never
        /// returned.
        /// </summary>
        public DGE FindById(string identifier)
        {
            lock (SyncRoot)
            {
                // Holding the lock for the whole foreach stops Add and Remove on other threads
                // from changing the list mid-scan, which would make the List enumerator throw.
                foreach (DGE entry in this)
                {
                    if (string.Equals(((TFE)entry).WC, identifier, System.StringComparison.OrdinalIgnoreCase))
                    {
                        return entry;
                    }
                }

                return SIE.I;
            }
        }

        /// <summary>
        /// Equals is called on the supplied node, so node must not be null; it is compared with
        /// each entry's XU.
        /// </summary>
        public DGE FindByNode(GFE node)
        {
            lock (SyncRoot)
            {
                foreach (DGE entry in this)
                {
                    if (((object)node).Equals((object)entry.XU))
                    {
                        return entry;
                    }
                }

                return SIE.I;
            }
        }

        /// <summary>
        /// Same comparison as FindById, but it stops at the first match and reports only whether
        /// one exists.
        /// </summary>
        public bool ContainsId(string identifier)
        {
            bool containsId = false;

            lock (SyncRoot)
            {
                foreach (DGE entry in this)
                {
                    if (string.Equals(((TFE)entry).WC, identifier, System.StringComparison.OrdinalIgnoreCase))
                    {
                        containsId = true;
                        break;
                    }
                }

                return containsId;
            }
        }

        /// <summary>
        /// Bounds and element-type checks come from the inner list's ICollection.CopyTo; the lock
        /// keeps the copy consistent.
        /// </summary>
        public void CopyTo(System.Array array, int index)
        {
            lock (SyncRoot)
            {
                ((System.Collections.ICollection)entries).CopyTo(array, index);
            }
        }
        public int Count
        {
            get
            {
                return entries.Count;
            }
        }
        public bool IsSynchronized
        {
            get
            {
                return true;
            }
        }

        public DGE[] ToArray()
        {
            lock (SyncRoot)
            {
               return entries.ToArray();
            }
        }


        /// <summary>
        /// Exposes the inner list's own SyncRoot, so external code that locks it shares one lock
        /// with every locking member here.
        /// </summary>
        public object SyncRoot
        {
            get
            {
                return ((System.Collections.ICollection)entries).SyncRoot;
            }
        }

        /// <summary>
        /// Returns an enumerator over the live list, not a snapshot; an Add or Remove on another
        /// thread makes the next MoveNext throw InvalidOperationException.
        /// </summary>
        public System.Collections.IEnumerator GetEnumerator()
        {
            return (System.Collections.IEnumerator)entries.GetEnumerator();
        }

        /// <summary>
        /// Reads and writes without the lock; an index outside 0..Count-1 throws
        /// ArgumentOutOfRangeException from List.
        /// </summary>
        public DGE this[int index]
        {
            get
            {
                return entries[index];
            }
            set
            {
                entries[index] = value;
            }
        }
    }

    #endregion


    #region DEVICE CHANGE UPDATE.cs

    /// <summary>
    /// Same wrapper pattern for GFE nodes, adding GetOrAdd and a Find that can require a KB match
    /// as well.
    /// </summary>
    internal sealed class DeviceNodeCollection : System.Collections.ICollection, System.Collections.IEnumerable
    {
        private System.Collections.Generic.List<GFE> nodes;
       
        public DeviceNodeCollection()
        {
            nodes = new System.Collections.Generic.List<GFE>();
        }

        /// <summary>
        /// The lookup and the insert share one lock, so two threads asking for the same identifier
        /// end up with a single node. A found node has OC called on it before it is returned;
        /// otherwise a new GFE is built from the identifier and appended.
        /// </summary>
        public GFE GetOrAdd(string identifier)
        {
            lock (SyncRoot)
            {
                // Find takes the same lock again; Monitor locks are reentrant, so this does not
                // deadlock.
                GFE node = Find(identifier);

                // The object cast makes this a reference check that bypasses any == operator GFE
                // may define.
                if ((object)node == null)
                {
                    node = new GFE(identifier);
                    nodes.Add(node);
                }
                else
                {
                    node.OC();
                }

                return node;
            }
        }

        public int Add(GFE node)
        {
            lock (SyncRoot)
            {
                int index = nodes.Count;
                nodes.Add(node);
                return index;
            }
        }

        public bool Remove(GFE node)
        {
            lock (SyncRoot)
            {
                return nodes.Remove(node);
            }
        }

        /// <summary>
        /// Matches nodes whose EB equals the identifier, ignoring case. When QTK.BB is false and
        /// NCE.DB returns a non-empty string for the identifier, an EB match whose KB differs from
        /// the identifier is skipped and the scan goes on. Example: nodes with EB "x" and KB "a",
        /// then EB "x" and KB "x"; with a mapping present, searching "x" returns the second node.
        /// </summary>
        public GFE Find(string identifier)
        {
            lock (SyncRoot)
            {
                foreach (GFE node in this)
                {
                    if (string.Equals(node.EB, identifier, System.StringComparison.OrdinalIgnoreCase))
                    {
                        if (!QTK.BB)
                        {
                            // Evaluated again for every EB match, not once per call.
                            string mapped = NCE.DB(identifier);
                            if (!string.IsNullOrEmpty(mapped))
                            {
                                if (!string.Equals(node.KB, identifier,
                                    System.StringComparison.OrdinalIgnoreCase))
                                {
                                    continue;
                                }
                            }
                        }
                        return node;
                    }
                }

                return UIE.I;
            }
        }

        /// <summary>
        /// Equals is called on other, so other must be non-null.
        /// </summary>
        public GFE FindEqual(GFE other)
        {
            lock (SyncRoot)
            {
                foreach (GFE node in this)
                {
                    if (((object)other).Equals((object)node))
                    {
                        return node;
                    }
                }

                return UIE.I;
            }
        }

        /// <summary>
        /// Checks only EB and skips Find's KB condition, so it can report true for an identifier
        /// that Find passes over.
        /// </summary>
        public bool Contains(string identifier)
        {
            lock (SyncRoot)
            {
                foreach (GFE node in this)
                {
                    if (string.Equals(node.EB, identifier, System.StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }

                return false;
            }
        }

        public void CopyTo(System.Array array, int index)
        {
            lock (SyncRoot)
            {
                ((System.Collections.ICollection)nodes).CopyTo(array, index);
            }
        }
        public int Count
        {
            get
            {
                return nodes.Count;
            }
        }
        public bool IsSynchronized
        {
            get
            {
                return true;
            }
        }
        /// <summary>
        /// Takes a copy under the lock; callers can enumerate the copy while other threads keep
        /// changing the collection.
        /// </summary>
        public GFE[] ToArray()
        {
            lock (SyncRoot)
            {
                return nodes.ToArray();
            }
        }
        public object SyncRoot
        {
            get
            {
                return ((System.Collections.ICollection)nodes).SyncRoot;
            }
        }
        public System.Collections.IEnumerator GetEnumerator()
        {
            return (System.Collections.IEnumerator)nodes.GetEnumerator();
        }
        /// <summary>
        /// No lock here, as with Count and GetEnumerator.
        /// </summary>
        public GFE this[int index]
        {
            get
            {
                return nodes[index];
            }
            set
            {
                nodes[index] = value;
            }
        }
    }

    #endregion
}
