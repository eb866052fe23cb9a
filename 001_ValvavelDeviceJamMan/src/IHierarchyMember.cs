using System;
using System.Collections.Generic;

namespace Valvavel.Device.JamMan
{
    /// <summary>
    /// Represents an Object that participates in a hierarchy, inheriting from a single parent.
    /// </summary>
    public interface IHierarchyMember
    {
        /// <summary>
        /// Gets the Guid (GUID) that identifies this object.
        /// </summary>
        Guid ID { get; }

        /// <summary>
        /// Finds a descendant of the current node with the specified ID among all
        /// descendants, or null if no such node exists.
        /// </summary>
        /// <typeparam name="T">The type of node to find.</typeparam>
        /// <param name="descendantID">The GUID that identifies the node to find.</param>
        /// <returns>The node with the specified GUID, or null if no such node exists.</returns>
        T FindUniqueDescendantOrSelf<T>(Guid descendantID) where T : class, IHierarchyMember;

        /// <summary>
        /// Finds a descendant of the current node at the specified path, or null if no such node
        /// exists. Each element in the path is the GUID identifying an IHierarchyMember. The path
        /// must begin with the GUID identifying a child of this object. If <paramref name="includeSelf"/>
        /// is <c>false</c>). If the path is null or has zero length, null is returned.
        /// </summary>
        /// <param name="descendantIdPath">The sequence of GUIDs representing the descendants to locate.</param>
        /// <param name="includeSelf">Pass <c>true</c> to determine if the first element in the path
        /// identifies this object. Pass <c>false</c> to always interpret the path as identifying
        /// descendants only.</param>
        /// <returns>The node at the end of the specified path, or null if no such node exists.</returns>
        T FindDescendantOrSelf<T>(IEnumerable<Guid> descendantIdPath, bool includeSelf) where T : class, IHierarchyMember;

        /// <summary>
        /// Gets the IHierarchyMember that owns this object, or null if this object has no owner.
        /// </summary>
        IHierarchyMember Parent { get; }

        /// <summary>
        /// Returns an enumerable specifying the sequence of this object and all its ancestors.
        /// The first element in the sequence is the reference to the current object.
        /// </summary>
        /// <param name="includeSelf">Specifies whether the current object should be implicitly
        /// included at the head of the ancestry sequence.</param>
        /// <returns>A sequence of IHierarchyMembers that enumerates all the object's ancestors
        /// (in order from most immediate to root ).</returns>
        IEnumerable<IHierarchyMember> GetAncestry(bool includeSelf);

        /// <summary>
        /// Gets an ordered list of GUIDs that uniquely identifies the object within the
        /// context of its hierarchy. This is particularly useful when programmatic identification
        /// of an object must be established from text-based data.
        /// </summary>
        /// <param name="includeSelf">Specifies whether the current object should be implicitly
        /// included at the head of the ancestry ID sequence.</param>
        /// <returns>A sequence of GUIDs that enumerates the unique identity of the object
        /// within the context of its hierarchy (in order from most immediate to root).</returns>
        IEnumerable<Guid> GetAncestryIDs(bool includeSelf);
    }
}
