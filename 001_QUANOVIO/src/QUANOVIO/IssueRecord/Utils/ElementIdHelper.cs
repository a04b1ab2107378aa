/*
 * Reads and builds ElementId values through reflection, so the same code runs whether the Revit
 * API exposes a long Value or an int IntegerValue. The lookups happen once, in the static
 * constructor. Each call then uses the long member when it is present and the int one otherwise.
 */
using System;
using System.Reflection;
using Autodesk.Revit.DB;

namespace QUANOVIO.IssueRecord.Utils
{
    /// <summary>
    /// 跨 Revit 版本兼容的 ElementId 数值访问助手
    /// - Revit 2024+：Value (long)
    /// - Revit 2023-：IntegerValue (int)
    /// </summary>
    public static class ElementIdHelper
    {
        private static readonly PropertyInfo s_longProp;
        private static readonly PropertyInfo s_intProp;
        private static readonly ConstructorInfo s_longCtor;
        private static readonly ConstructorInfo s_intCtor;

        static ElementIdHelper()
        {
            var t = typeof(ElementId);
            // A missing member leaves its field null, which the methods below test.
            s_longProp = t.GetProperty("Value");
            s_intProp = t.GetProperty("IntegerValue");
            s_longCtor = t.GetConstructor(new[] { typeof(long) });
            s_intCtor = t.GetConstructor(new[] { typeof(int) });
        }

        public static long GetValue(this ElementId id)
        {
            if (s_longProp != null)
                return (long)s_longProp.GetValue(id);
            if (s_intProp != null)
                return (int)s_intProp.GetValue(id);
            throw new NotSupportedException("无法获取 ElementId 数值");
        }

        public static ElementId Create(long value)
        {
            if (s_longCtor != null)
                return (ElementId)s_longCtor.Invoke(new object[] { value });
            if (s_intCtor != null)
                return (ElementId)s_intCtor.Invoke(new object[] { (int)value });
            throw new NotSupportedException("无法构造 ElementId");
        }

        public static bool IsValid(ElementId id)
        {
            // A null id counts as invalid, as does the InvalidElementId sentinel.
            return id != null && id != ElementId.InvalidElementId;
        }
    }
}
