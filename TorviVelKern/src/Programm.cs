/*
 * Holds fixed strings for the program's version and names, which callers read directly because the
 * class is static.
 */
namespace TorviVel.Kern
{
    /// <summary>
    /// TorviVel Version und Konstanten
    /// </summary>
    public static class Programm
    {
        /// <summary>
        /// Const values are compiled into the assemblies that use them, so those assemblies must be
        /// rebuilt after this changes.
        /// </summary>
        public const string Version = "1.3.1";
        public const string Name = "TorviVel";
        public const string Produkt = "torvivel";
        public const string Shop = "https://shop.example/product/partition-backup/";
    }
}
