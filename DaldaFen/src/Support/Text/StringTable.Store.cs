namespace Support.Text
{
    internal partial class StringTable
    {
        /// <summary>
        /// One slot per entry, 0 to 936. Nothing fills them here: the packed store they are
        /// decoded from is not part of this source.
        /// </summary>
        private static readonly string?[] CachedStrings = new string?[937];

        private static string DecodeString(int index, int offset, int length) =>
            throw new NotSupportedException($"Hidden string {index} ({length} units at {offset}) is not available: its packed store is not part of this source.");
    }
}
