/*
 * Attaches alternative strings to a field and precomputes their comma-joined form, so ("a", "b")
 * gives CombinedName "a,b".
 */
using System;

namespace Ru.RenleRen.Attributes.CommonAttributes
{
    [AttributeUsage(AttributeTargets.Field)]
    public class SynonymsAttribute: Attribute
    {
        public readonly string[] Synonyms;
        public readonly string CombinedName;
        public SynonymsAttribute(params string[] synonyms)
        {
            Synonyms = synonyms;
            CombinedName = String.Join(",", synonyms);
        }
    }
}
