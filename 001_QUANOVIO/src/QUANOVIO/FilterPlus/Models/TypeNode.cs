/*
 * Leaf of the check tree: one element type with its instance ids, a count and an optional level
 * name. A check change only refreshes the parent family, since there is nothing below it.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;
using QUANOVIO.Shared;

namespace QUANOVIO.FilterPlus.Models
{
    /// <summary>
    /// 类型节点 —— 每个可枚举的实例类型，记录其所有 ElementId。
    /// </summary>
    public class TypeNode : CheckableNode
    {
        public int    TypeId   { get; }
        public string TypeName { get; }
        /// <summary>
        /// Count is set independently and is not derived from ElementIds.
        /// </summary>
        public int    Count    { get; set; }
        public string LevelName { get; set; }
        public bool HasLevel => !string.IsNullOrEmpty(LevelName);
        public List<ElementId> ElementIds { get; } =
            new List<ElementId>();   // 该类型下的所有 ElementId
        private FamilyNode _parent;
        public TypeNode(int typeId, string typeName, FamilyNode parent)
        {
            TypeId = typeId; TypeName = typeName; _parent = parent;
        }
        protected override void OnPropagateUp() => _parent?.RefreshCheckState();
        /// <summary>
        /// A type named A with Count 3 is shown as "A (3)".
        /// </summary>
        public override string ToString() => TypeName + " (" + Count + ")";
    }
}
