/*
 * Keeps, for each company, an append-only SQLite history of its sender VAT ID, in which each row
 * stores the SHA-256 of the row before it. Both ReadAsync and SaveAsync open a transaction, check
 * that the company exists, then load and verify that company's whole chain before anything else.
 * ReadAsync returns the newest version and VAT ID. SaveAsync appends a row only when the expected
 * version matches and the value actually changes. ValidateAsync checks the chains of every
 * company.
 */
using System.Data.Common;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using RenmeVik.Application.Documents;
using RenmeVik.Domain;
using RenmeVik.Domain.Partners;
using RenmeVik.Infrastructure.Persistence;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace RenmeVik.Infrastructure.Documents;

public sealed class SqliteInvoiceSenderIdentityStore(IDbContextFactory<LedgerDbContext> factory,string actor):IInvoiceSenderIdentityStore
{
 /// <summary>
 /// Seal hashes every row field except Sha256 itself. The JSON follows this member order and these
 /// names, so renaming or reordering them changes every hash and makes stored chains fail
 /// validation.
 /// </summary>
 private readonly IDbContextFactory<LedgerDbContext> contextFactory=factory;private readonly string localActor=actor;private static string Seal(Row row)=>Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new{row.CompanyId,row.Version,row.VatId,row.CreatedUtc,row.Actor,row.PreviousHash})));
 /// <summary>
 /// A company with no rows yields version 0 and a null VAT ID. A broken chain throws before the
 /// commit.
 /// </summary>
 public async Task<InvoiceSenderIdentity> ReadAsync(Guid companyId,CancellationToken ct){await using var db=await contextFactory.CreateDbContextAsync(ct);await db.Database.OpenConnectionAsync(ct);var connection=(SqliteConnection)db.Database.GetDbConnection();await using var transaction=connection.BeginTransaction(deferred:true);await RequireCompany(connection,transaction,companyId,ct);var rows=await Rows(connection,transaction,companyId,ct);Validate(rows);await transaction.CommitAsync(ct);var last=rows.LastOrDefault();return new(last?.Version??0,last?.VatId);}
 /// <summary>
 /// The version check is optimistic: a caller who read version 2 while another caller saved version
 /// 3 gets a validation error and must reload. The transaction is not deferred, so the read, the
 /// check and the insert all run in one writing transaction.
 /// </summary>
 public async Task SaveAsync(Guid companyId,int expectedVersion,string? vatId,CancellationToken ct){var normalized=VatIdentity.Normalize(vatId);if(string.IsNullOrWhiteSpace(localActor)||localActor.Length>200||localActor.Any(char.IsControl))throw new ArgumentException("Gültigen lokalen Akteur angeben.");await using var db=await contextFactory.CreateDbContextAsync(ct);await db.Database.OpenConnectionAsync(ct);var connection=(SqliteConnection)db.Database.GetDbConnection();await using var transaction=connection.BeginTransaction();await RequireCompany(connection,transaction,companyId,ct);var rows=await Rows(connection,transaction,companyId,ct);Validate(rows);var last=rows.LastOrDefault();var current=last?.Version??0;if(current!=expectedVersion)throw new DomainValidationException("Absender-USt-IdNr. wurde geändert. Neu laden und prüfen.");
 // Saving a value equal to the current one adds no row and keeps the version. The first row gets
 // version 1 and an empty PreviousHash. Version 2 then links to the Sha256 of version 1. The hash
 // is computed while Sha256 is still empty, which matches how Validate recomputes it.
 if(last?.VatId!=normalized){var next=new Row(companyId,checked(expectedVersion+1),normalized,DateTimeOffset.UtcNow.ToString("O"),localActor,last?.Sha256??"","");next=next with{Sha256=Seal(next)};await using var command=connection.CreateCommand();command.Transaction=transaction;command.CommandText="INSERT INTO InvoiceSenderVatRecords (CompanyId,Version,VatId,CreatedUtc,Actor,PreviousHash,Sha256) VALUES ($c,$v,$id,$t,$a,$p,$h)";command.Parameters.AddWithValue("$c",companyId);command.Parameters.AddWithValue("$v",next.Version);command.Parameters.AddWithValue("$id",(object?)normalized??DBNull.Value);command.Parameters.AddWithValue("$t",next.CreatedUtc);command.Parameters.AddWithValue("$a",localActor);command.Parameters.AddWithValue("$p",next.PreviousHash);command.Parameters.AddWithValue("$h",next.Sha256);await command.ExecuteNonQueryAsync(ct);}
 await transaction.CommitAsync(ct);}
 /// <summary>
 /// The count must be exactly 1. Zero rows, or duplicate rows for the same Id, are both rejected.
 /// </summary>
 private static async Task RequireCompany(SqliteConnection connection,SqliteTransaction transaction,Guid company,CancellationToken ct){await using var command=connection.CreateCommand();command.Transaction=transaction;command.CommandText="SELECT count(*) FROM Companies WHERE Id=$c";command.Parameters.AddWithValue("$c",company);if(Convert.ToInt32(await command.ExecuteScalarAsync(ct))!=1)throw new DomainValidationException("Mandant existiert nicht.");}
 /// <summary>
 /// A null company reads every company's rows. Validate depends on the rows being ordered by
 /// CompanyId and then Version.
 /// </summary>
 private static async Task<List<Row>> Rows(SqliteConnection connection,SqliteTransaction? transaction,Guid? company,CancellationToken ct){await using var command=connection.CreateCommand();command.Transaction=transaction;command.CommandText="SELECT CompanyId,Version,VatId,CreatedUtc,Actor,PreviousHash,Sha256 FROM InvoiceSenderVatRecords"+(company.HasValue?" WHERE CompanyId=$c":"")+" ORDER BY CompanyId,Version";if(company.HasValue)command.Parameters.AddWithValue("$c",company.Value);var rows=new List<Row>();await using var reader=await command.ExecuteReaderAsync(ct);while(await reader.ReadAsync(ct))rows.Add(new(reader.GetGuid(0),reader.GetInt32(1),reader.IsDBNull(2)?null:reader.GetString(2),reader.GetString(3),reader.GetString(4),reader.GetString(5),reader.GetString(6)));return rows;}
 /// <summary>
 /// Within each company, versions must run 1, 2, 3 and so on with no gaps, and each PreviousHash
 /// must equal the prior row's Sha256. Stored values must already be in normalized form and obey
 /// the same actor limits that SaveAsync enforces.
 /// </summary>
 private static void Validate(IEnumerable<Row> rows){foreach(var group in rows.GroupBy(x=>x.CompanyId)){var version=0;var previous="";foreach(var row in group){var v=++version;if(row.Version!=v||row.PreviousHash!=previous||row.Sha256!=Seal(row)||row.VatId!=VatIdentity.Normalize(row.VatId)||!DateTimeOffset.TryParse(row.CreatedUtc,out _)||string.IsNullOrWhiteSpace(row.Actor)||row.Actor.Length>200||row.Actor.Any(char.IsControl))throw new InvalidDataException("Absender-USt-IdNr.-Historie ist beschädigt.");previous=row.Sha256;}}}
 /// <summary>
 /// Only these two exception types are rewrapped as InvalidDataException. Any other exception
 /// passes through unchanged.
 /// </summary>
 internal static async Task ValidateAsync(SqliteConnection connection,CancellationToken ct){try{Validate(await Rows(connection,null,null,ct));}catch(Exception ex)when(ex is DomainValidationException or OverflowException){throw new InvalidDataException("Absender-USt-IdNr.-Historie ist ungültig.",ex);}}
 private sealed record Row(Guid CompanyId,int Version,string? VatId,string CreatedUtc,string Actor,string PreviousHash,string Sha256);
}
