/*
 * Plain data records with public fields and no behaviour: items, labelled index groups, contacts
 * with forward and backward key sets, components linked to a TreeNode, and a tree whose nodes hold
 * child nodes and ElementRecord entries.
 */
using System;
using System.Collections.Generic;

namespace App.Geometry
{
    internal sealed class ItemRecord
    {
        public long Id;
        public string Name, Description;
    }

    internal sealed class GroupRecord
    {
        public long Id;
        public string Label;
        public List<int> Indices = new List<int>();
    }

    internal sealed class ContactRecord
    {
        public long Id;
        public HashSet<long> ForwardKeys = new HashSet<long>(), BackwardKeys = new HashSet<long>();
    }

    internal sealed class ComponentRecord
    {
        public long Id;
        public string Key;
        public TreeNode Parent;
        public HashSet<long> Links = new HashSet<long>();
    }

    internal sealed class TreeNode
    {
        public int Depth;
        public long Code;
        public List<TreeNode> Children = new List<TreeNode>();
        public List<ElementRecord> Entries = new List<ElementRecord>();
    }

    internal sealed class ElementRecord
    {
        public string Name, Title, Kind, Tag, Comment;
        public ElementRecord Parent;
        public long Number, Size;
        public Guid? Identifier;
        public double Minimum, Maximum;
        /// <summary>
        /// Unlike the other collection fields, Related starts null and must be assigned before use.
        /// </summary>
        public HashSet<long> Related;
    }
}
