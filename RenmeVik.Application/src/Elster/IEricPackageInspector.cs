/*
 * Inspects a root path and returns package evidence for it.
 */
namespace RenmeVik.Application.Elster;

public interface IEricPackageInspector
{
    Task<EricPackageEvidence> InspectAsync(string root,CancellationToken ct);
}
