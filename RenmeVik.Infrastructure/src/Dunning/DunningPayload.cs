/*
 * Record bundling dunning settings, block, document, a note and an output path.
 */
using System.IO;
using RenmeVik.Application.Dunning;
using RenmeVik.Domain.Dunning;
namespace RenmeVik.Infrastructure.Dunning;
internal sealed record DunningPayload(DunningSettings Settings,DunningBlock Block,DunningDocument Document,string Note,string Path);
