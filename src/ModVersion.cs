namespace BrasaVo
{
    // Shared by every mod in the collection.
    internal static class ModVersion
    {
        /// <summary>
        /// A const, so each plugin keeps the value it was built with.
        /// </summary>
        public const string Value = "1.0.12";
    }
}
