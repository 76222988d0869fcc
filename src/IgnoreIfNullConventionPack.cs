using System.Collections.Generic;

namespace MongoDB.Bson.Serialization.Conventions
{
    /// <summary>
    /// Leaves null-valued members out of every serialized document.
    /// </summary>
    public class IgnoreIfNullConventionPack : IConventionPack
    {
        public static readonly IgnoreIfNullConventionPack Instance = new IgnoreIfNullConventionPack();

        public IEnumerable<IConvention> Conventions { get; } = new IConvention[] { new IgnoreIfNullConvention(true) };
    }
}
