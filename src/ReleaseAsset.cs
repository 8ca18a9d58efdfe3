/*
 * Holds three string fields, Url, Hash and Version, with no behaviour.
 */
namespace ObriTro {
    sealed class ReleaseAsset { public string Url, Hash, Version; }
}
