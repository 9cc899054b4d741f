/*
 * Separates templates used for dunning from templates used for invoices.
 */
namespace RenmeVik.Application.Documents;

public enum DocumentTemplatePurpose { Dunning, Invoice }
