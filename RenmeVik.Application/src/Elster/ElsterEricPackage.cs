/*
 * Record types that hold a package root, its fingerprint and a per-file list of path, size and
 * SHA-256 text.
 */
namespace RenmeVik.Application.Elster;
public sealed record EricPackageFile(string Path,long Bytes,string Sha256);
public sealed record EricPackageEvidence(string Root,string Fingerprint,IReadOnlyList<EricPackageFile> Files);
