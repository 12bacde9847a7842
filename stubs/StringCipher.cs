// Stand-in for the product's own hidden-string cipher, which is not part of this repository.
// Encode returns its input unchanged, so the hidden settings are used exactly as they stand.
// No working decoder is written here.
namespace BackupService
{
    internal static class StringCipher
    {
        public static string Encode(string value)
        {
            return value;
        }
    }
}
