// Stand-in for the program's hidden texts, whose payload is not part of this source. It decodes
// nothing and returns an empty string for every offset.
namespace PayloadLoader
{
    internal static class PayloadLoader2
    {
        /// <summary>
        /// Returns the hidden text at this offset: always an empty string here.
        /// </summary>
        internal static string ReadPayloadText(int offset)
        {
            return string.Empty;
        }
    }
}
