/*
 * Implements the tree queries of IHierarchyMember on top of three abstract members that subclasses
 * supply: ID, Parent and Children. Ancestry queries walk upward through Parent by recursion.
 * Searches walk downward through Children depth-first and return the first match found.
 */
using System.Linq;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System;

namespace Valvavel.Device.JamMan
{
    /// <summary>
    /// Provides the minimum of implementation for IHierarchyMember
    /// </summary>
    [DataContract(IsReference=true)]
    public abstract class HierarchyMemberBase : IHierarchyMember
    {
        #region IHierarchyMember Members

        IEnumerable<IHierarchyMember> IHierarchyMember.GetAncestry(bool includeSelf)
        {
            // Recursing into the parent before yielding self returns the chain root first: for
            // root→A→B, B's ancestry with self is root, A, B.
            if (this.Parent != null)
                foreach (var member in this.Parent.GetAncestry(true))
                    yield return member;

            if (includeSelf)
                yield return this;
        }

        IEnumerable<Guid> IHierarchyMember.GetAncestryIDs(bool includeSelf)
        {
            return ((IHierarchyMember)this).GetAncestry(includeSelf).Select(m => m.ID);
        }

        T IHierarchyMember.FindUniqueDescendantOrSelf<T>(System.Guid matchID)
        {
            // If the ID matches but the member is not a T, this returns null and the children are
            // not searched.
            if (matchID == this.ID)
                return this as T;

            foreach (var child in this.Children)
            {
                var match = child.FindUniqueDescendantOrSelf<T>(matchID);
                if (match != null)
                    return match;
            }

            return null;
        }

        /// <summary>
        /// A null or empty descendantIdPath finds nothing.
        /// </summary>
        T IHierarchyMember.FindDescendantOrSelf<T>(IEnumerable<Guid> descendantIdPath, bool includeSelf)
        {
            if (descendantIdPath == null || !descendantIdPath.Any())
                return null;

            var lookingFor = descendantIdPath.First();

            // A matching first ID is consumed, and the rest of the path must continue in the
            // children. Otherwise the whole path passes down unchanged, so the match may start
            // deeper. For path [A,B] at A, only [B] remains, and child B empties it and is
            // returned.
            if (includeSelf && (lookingFor == this.ID))
            {
                descendantIdPath = descendantIdPath.Skip(1);
                if (descendantIdPath.Count() == 0)
                    return this as T;
            }

            foreach (var child in this.Children)
            {
                var match = child.FindDescendantOrSelf<T>(descendantIdPath, true);
                if (match != null)
                    return match;
            }

            return null;
        }

        #endregion

        [DataMember]
        public abstract Guid ID { get; set;}
        public abstract IHierarchyMember Parent { get; }
        abstract protected IEnumerable<IHierarchyMember> Children { get; }
    }
}
