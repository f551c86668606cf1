// Stand-in for the host imaging library: the metadata model (head, tree, leaf, child list).
using System;
using System.Collections;
using System.Collections.Generic;
using ImageGear.Formats;

namespace ImageGear.Core
{
    public abstract class ImGearMetadataNode
    {
        protected ImGearMetadataNode(ImGearMetadataFormats format, int tag)
        {
            Format = format;
            Tag = tag;
        }

        public ImGearMetadataFormats Format { get; set; }

        public int Tag { get; set; }

        /// <summary>A deep copy: child nodes and array data are copied too.</summary>
        public abstract ImGearMetadataNode Clone();
    }

    public class ImGearMetadataLeaf : ImGearMetadataNode
    {
        public ImGearMetadataLeaf(ImGearMetadataFormats format, int tag, object data, ImGearNativeDataTypes nativeType, bool isValid)
            : base(format, tag)
        {
            Data = data;
            NativeType = nativeType;
        }

        public object Data { get; set; }

        public ImGearNativeDataTypes NativeType { get; set; }

        public override ImGearMetadataNode Clone()
        {
            object data = Data is Array array ? array.Clone() : Data;
            return new ImGearMetadataLeaf(Format, Tag, data, NativeType, true);
        }
    }

    public class ImGearMetadataTree : ImGearMetadataNode
    {
        public ImGearMetadataTree(ImGearMetadataFormats format, int tag)
            : base(format, tag)
        {
            Children = new ImGearMetadataNodeList();
        }

        public ImGearMetadataNodeList Children { get; }

        public override ImGearMetadataNode Clone()
        {
            ImGearMetadataTree copy = new ImGearMetadataTree(Format, Tag);
            foreach (ImGearMetadataNode child in Children)
                copy.Children.Add(child.Clone());
            return copy;
        }
    }

    public class ImGearMetadataHead : ImGearMetadataNode
    {
        public ImGearMetadataHead(ImGearMetadataFormats format)
            : base(format, 0)
        {
        }

        public ImGearMetadataNode Child { get; set; }

        /// <summary>
        /// Follows a path of tags down from Child (the first tag names a child of Child); null when
        /// a step is missing or passes through a leaf.
        /// </summary>
        public ImGearMetadataNode ႥႤ(params Enum[] path)
        {
            ImGearMetadataNode node = Child;
            foreach (Enum tag in path)
            {
                ImGearMetadataTree tree = node as ImGearMetadataTree;
                if (tree == null)
                    return null;
                node = tree.Children.LookUp(tag);
            }
            return node;
        }

        public override ImGearMetadataNode Clone()
        {
            ImGearMetadataHead copy = new ImGearMetadataHead(Format);
            copy.Tag = Tag;
            copy.Child = Child == null ? null : Child.Clone();
            return copy;
        }
    }

    /// <summary>The children of a metadata tree, in order.</summary>
    public class ImGearMetadataNodeList : IEnumerable<ImGearMetadataNode>
    {
        private readonly List<ImGearMetadataNode> m_Nodes = new List<ImGearMetadataNode>();

        public int Count
        {
            get { return m_Nodes.Count; }
        }

        public ImGearMetadataNode this[int index]
        {
            get { return m_Nodes[index]; }
        }

        public void Add(ImGearMetadataNode node)
        {
            m_Nodes.Add(node);
        }

        public void Insert(int index, ImGearMetadataNode node)
        {
            m_Nodes.Insert(index, node);
        }

        public void Remove(ImGearMetadataNode node)
        {
            m_Nodes.Remove(node);
        }

        public int IndexOf(ImGearMetadataNode node)
        {
            return m_Nodes.IndexOf(node);
        }

        /// <summary>Orders the children by tag; children with equal tags keep their order.</summary>
        public void Sort()
        {
            List<ImGearMetadataNode> sorted = new List<ImGearMetadataNode>(m_Nodes.Count);
            foreach (ImGearMetadataNode node in m_Nodes)
            {
                int index = sorted.Count;
                while (index > 0 && sorted[index - 1].Tag > node.Tag)
                    index--;
                sorted.Insert(index, node);
            }
            m_Nodes.Clear();
            m_Nodes.AddRange(sorted);
        }

        /// <summary>The first child with the tag, or null.</summary>
        public ImGearMetadataNode LookUp(int tag)
        {
            foreach (ImGearMetadataNode node in m_Nodes)
            {
                if (node.Tag == tag)
                    return node;
            }
            return null;
        }

        public ImGearMetadataNode LookUp(Enum tag)
        {
            return LookUp(Convert.ToInt32(tag));
        }

        /// <summary>The first child leaf with the tag, or null.</summary>
        public ImGearMetadataLeaf GetLeafByTag(Enum tag)
        {
            int number = Convert.ToInt32(tag);
            foreach (ImGearMetadataNode node in m_Nodes)
            {
                if (node.Tag == number && node is ImGearMetadataLeaf)
                    return (ImGearMetadataLeaf)node;
            }
            return null;
        }

        /// <summary>The first child tree with the tag, or null.</summary>
        public ImGearMetadataTree GetByTag(Enum tag)
        {
            int number = Convert.ToInt32(tag);
            foreach (ImGearMetadataNode node in m_Nodes)
            {
                if (node.Tag == number && node is ImGearMetadataTree)
                    return (ImGearMetadataTree)node;
            }
            return null;
        }

        public IEnumerator<ImGearMetadataNode> GetEnumerator()
        {
            return m_Nodes.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return m_Nodes.GetEnumerator();
        }
    }
}
