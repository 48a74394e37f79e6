// Stand-in for Rebex's licensing holder (not served): keeps the key the host sets at start-up.
// FluentFTP and SSH.NET, which do the transfers here, need no key.
namespace Rebex
{
    public static class Licensing
    {
        public static string Key { get; set; }
    }
}
