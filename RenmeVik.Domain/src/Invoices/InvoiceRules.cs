/*
 * Validates invoice registration, allocations (payment, discount, credit offset), undo and void
 * against the company's invoices and the event log, and throws DomainValidationException with a
 * German message on any breach. No open-item state is stored: most checks rebuild it by replaying
 * events through Project, which uses Active to drop events after a cut-off date and allocations
 * reversed by an Undo. Validators project at DateOnly.MaxValue, so every recorded event counts.
 * RequireJournal and Side check a linked journal entry's company, posting status and the amount on
 * one account side, and InvoiceText supplies the text and cent-amount checks.
 */
using RenmeVik.Domain.Accounts;

namespace RenmeVik.Domain.Invoices;

public static class InvoiceRules
{
    /// <summary>
    /// Runs three checks in order: the number's version chain, that the journal entry is not
    /// already used, and, for credit notes only, the original invoice and its remaining credit
    /// room.
    /// </summary>
    public static void ValidateRegistration(Invoice invoice, IReadOnlyList<Invoice> invoices, IReadOnlyList<InvoiceEvent> events)
    {
        // Durable record versions allow sequential corrections (v1→v2→v3) without reusing rows.
        var latest = invoices
            .Where(x => x.CompanyId == invoice.CompanyId && x.Kind == invoice.Kind && x.NumberScope == invoice.NumberScope && x.NumberKey == invoice.NumberKey)
            .OrderBy(x => x.RecordVersion).LastOrDefault();
        // If the number exists, the new record must replace that latest version and be exactly one
        // version higher, and the latest must be voided; otherwise (the else branch) it must be
        // version 1 and replace nothing.
        if (latest is not null)
        {
            var lifecycle = Project(latest, events, DateOnly.MaxValue);
            // Example: latest is v2 and voided, so a v3 replacing v2's Id passes, while v4, or any
            // record while v2 is still active, fails.
            if (!lifecycle.Voided || invoice.ReplacesInvoiceId != latest.Id || invoice.RecordVersion != latest.RecordVersion + 1)
            {
                throw new DomainValidationException("Diese Rechnungsnummer ist bereits aktiv oder die Berichtigungsfolge ist ungültig.");
            }
        }
        else if (invoice.RecordVersion != 1 || invoice.ReplacesInvoiceId is not null)
        {
            throw new DomainValidationException("Diese Rechnungsnummer ist bereits aktiv oder die Berichtigungsfolge ist ungültig.");
        }
        // A voided invoice releases its journal entry for reuse, but an active invoice or any
        // active allocation keeps it taken.
        if (invoices.Any(x => x.JournalEntryId == invoice.JournalEntryId && !Project(x, events, DateOnly.MaxValue).Voided) ||
            Active(events, DateOnly.MaxValue).Any(x => x.JournalEntryId == invoice.JournalEntryId))
        {
            throw new DomainValidationException("Diese Buchung wird bereits als Rechnung oder OP-Ausgleich verwendet.");
        }
        if (invoice.Nature != InvoiceNature.Credit)
        {
            return;
        }
        // The original must match id, company, kind, partner and personal account and be a regular
        // invoice; SingleOrDefault also throws if more than one matches.
        var original = invoices.SingleOrDefault(x => x.Id == invoice.OriginalInvoiceId && x.CompanyId == invoice.CompanyId
            && x.Kind == invoice.Kind && x.Nature == InvoiceNature.Invoice && x.Partner.PartnerId == invoice.Partner.PartnerId
            && x.PersonalAccountId == invoice.PersonalAccountId)
            ?? throw new DomainValidationException("Rechnungskorrektur benötigt die passende ursprüngliche Rechnung desselben Partners.");
        var state = Project(original, events, DateOnly.MaxValue);
        // Example: original gross 100 with an active credit of 60 already against it; a new credit
        // of 50 fails (110 > 100) and one of 40 passes.
        var used = invoices.Where(x => x.OriginalInvoiceId == original.Id && !Project(x, events, DateOnly.MaxValue).Voided).Sum(x => x.Gross);
        if (state.Voided || invoice.BookingDate < original.BookingDate || used + invoice.Gross > original.Gross)
        {
            throw new DomainValidationException("Ursprungsrechnung ist aufgehoben, die Korrektur zu früh oder die Korrektursumme überschreitet deren Bruttobetrag.");
        }
    }

    /// <summary>
    /// Returns the allocation's effective date: the offset date for a credit offset, otherwise the
    /// journal date.
    /// </summary>
    public static DateOnly ValidateAllocation(InvoiceAllocation request, Invoice invoice, IReadOnlyList<Invoice> invoices,
        IReadOnlyList<InvoiceEvent> events, InvoiceJournal? journal, IReadOnlyList<Accounts.Account> accounts)
    {
        InvoiceText.Money(request.Amount, positive: true);
        // The trimmed note is discarded here; only its length and characters are validated.
        InvoiceText.Required(request.Note, 1000, "Zuordnungs-/Steuerprüfvermerk");
        var item = Project(invoice, events, DateOnly.MaxValue);
        // Remaining counts every recorded allocation; with 80 open, a request for 100 is rejected.
        if (request.InvoiceId != invoice.Id || !IsAllocation(request.Action) || request.Amount > item.Remaining)
        {
            throw new DomainValidationException("Zuordnung überschreitet den offenen Betrag oder hat eine ungültige Art.");
        }
        if (request.Action == InvoiceAction.CreditOffset)
        {
            // A credit offset carries only the credit reference: no journal, cash account or tax
            // flag, and only a regular invoice can receive it.
            if (request.JournalEntryId is not null || request.CashAccountId is not null || request.TaxReviewed || invoice.Nature != InvoiceNature.Invoice)
            {
                throw new DomainValidationException("Korrekturverrechnung benötigt eine Rechnung und ausschließlich den Korrekturbezug.");
            }
            var credit = invoices.SingleOrDefault(x => x.Id == request.CreditInvoiceId && x.OriginalInvoiceId == invoice.Id
                && x.CompanyId == invoice.CompanyId)
                ?? throw new DomainValidationException("Die gewählte Rechnungskorrektur gehört nicht zu dieser Rechnung.");
            var creditItem = Project(credit, events, DateOnly.MaxValue);
            RequireDate(item, request.OffsetDate);
            // Neither the invoice nor the credit may be voided, and the offset date may not
            // precede the last activity of either.
            RequireDate(creditItem, request.OffsetDate);
            // The credit's Remaining already includes offsets naming it as CreditInvoiceId, so a
            // credit of 30 with 20 offset leaves 10 and a request of 15 fails.
            if (request.Amount > creditItem.Remaining)
            {
                throw new DomainValidationException("Die Rechnungskorrektur ist bereits ganz/teilweise verwendet.");
            }
            return request.OffsetDate;
        }
        // Payment and discount need exactly the passed journal entry and no credit reference.
        if (journal is null || journal.Id != request.JournalEntryId || request.CreditInvoiceId is not null)
        {
            throw new DomainValidationException("Zahlung/Skonto benötigt eine zugehörige Journalbuchung ohne Korrekturverrechnung.");
        }
        RequireJournal(invoice.CompanyId, journal);
        RequireDate(item, journal.Date);
        if (invoices.Any(x => x.JournalEntryId == journal.Id && !Project(x, events, DateOnly.MaxValue).Voided))
        {
            throw new DomainValidationException("Eine aktive Rechnungsbuchung darf nicht nochmals als Zahlung/Skonto verwendet werden.");
        }
        // Active allocations of this journal on the same personal account plus this one
        // must not exceed the journal's personal-account side.
        var activeJournal = Active(events, DateOnly.MaxValue).Where(x => x.JournalEntryId == journal.Id).ToArray();
        // The payment sits on the opposite side of the personal account to the invoice. Example:
        // the journal credits the account 500, this journal's active allocations on that account
        // total 300, so a request of 250 fails (550 > 500).
        if (activeJournal.Where(x => invoices.Single(i => i.Id == x.InvoiceId).PersonalAccountId == invoice.PersonalAccountId).Sum(x => x.Amount)
            + request.Amount > Side(journal, invoice.PersonalAccountId, !invoice.IsDebit))
        {
            throw new DomainValidationException("Der verfügbare Personenkontobetrag dieser Buchung ist zu klein oder schon zugeordnet.");
        }
        if (request.Action == InvoiceAction.Discount)
        {
            // Skonto requires a journal entry that already books income reduction; this checked action is
            // bookkeeping, not a replacement for the accounting-period tax correction itself.
            if (!request.TaxReviewed || request.CashAccountId is not null)
            {
                throw new DomainValidationException("Skonto erfordert die bestätigte Prüfung der bereits gebuchten Minderung einschließlich Steuerkorrektur; kein Zahlungskonto wählen.");
            }
        }
        else
        {
            // The cash account must be an active asset account of the same company, differ from
            // the invoice's personal account and be no invoice's personal account, and TaxReviewed
            // must be false; a null CashAccountId matches no account and falls through to the
            // throw.
            if (!request.TaxReviewed && accounts.Any(x => x.Id == request.CashAccountId && x.Id != invoice.PersonalAccountId
                && x.CompanyId == invoice.CompanyId && x.Type == AccountType.Asset && x.IsActive)
                && !invoices.Any(x => x.PersonalAccountId == request.CashAccountId))
            {
                // Cash moves on the same side as the invoice. Example: the journal debits the bank
                // 500, earlier allocations used 200, so a request of 250 gives 450 and passes.
                var cashUsed = activeJournal.Where(x => x.CashAccountId == request.CashAccountId).Sum(x => x.Amount) + request.Amount;
                if (cashUsed <= Side(journal, request.CashAccountId!.Value, invoice.IsDebit))
                {
                    return journal.Date;
                }
            }
            // Reached whenever any payment condition above fails.
            throw new DomainValidationException("Zahlung benötigt ein aktives, separates Bank-/Kassen-Aktivkonto und ausreichend freien Buchungsbetrag.");
        }
        return journal.Date;
    }

    public static void ValidateUndo(InvoiceEvent entry, Invoice invoice, IReadOnlyList<Invoice> invoices, IReadOnlyList<InvoiceEvent> events, DateOnly date, string? note)
    {
        InvoiceText.Required(note, 1000, "Aufhebungsgrund");
        // Only an active allocation can be undone, and not before the last activity of the invoice or its credit note.
        if (entry.InvoiceId != invoice.Id || !Active(events, DateOnly.MaxValue).Any(x => x.Id == entry.Id))
        {
            throw new DomainValidationException("Nur eine noch aktive Zahlungs-/Skonto-/Korrekturzuordnung kann aufgehoben werden.");
        }
        // The undo date may not precede the last activity of the invoice, nor, for an offset, of
        // the credit note.
        RequireDate(Project(invoice, events, DateOnly.MaxValue), date);
        if (entry.CreditInvoiceId is not null)
        {
            RequireDate(Project(invoices.Single(x => x.Id == entry.CreditInvoiceId), events, DateOnly.MaxValue), date);
        }
    }

    public static void ValidateVoid(Invoice invoice, IReadOnlyList<Invoice> invoices, IReadOnlyList<InvoiceEvent> events, DateOnly date, string? note)
    {
        InvoiceText.Required(note, 1000, "Aufhebungsgrund");
        RequireDate(Project(invoice, events, DateOnly.MaxValue), date);
        // Voiding requires no active allocation naming the invoice as target or credit and no
        // unvoided credit referring to it, so those must be undone or voided first.
        if (Active(events, DateOnly.MaxValue).Any(x => x.InvoiceId == invoice.Id || x.CreditInvoiceId == invoice.Id)
            || invoices.Any(x => x.OriginalInvoiceId == invoice.Id && !Project(x, events, DateOnly.MaxValue).Voided))
        {
            throw new DomainValidationException("Zuerst aktive Zuordnungen und zugehörige Rechnungskorrekturen aufheben.");
        }
    }

    /// <summary>
    /// Undo, Void and Registered are events but not allocations.
    /// </summary>
    public static bool IsAllocation(InvoiceAction action) => action is InvoiceAction.Payment or InvoiceAction.Discount or InvoiceAction.CreditOffset;

    // Allocations effective up to the given date that have not been undone by then.
    public static IReadOnlyList<InvoiceEvent> Active(IReadOnlyList<InvoiceEvent> events, DateOnly date)
    {
        var effective = events.Where(x => x.Date <= date).ToArray();
        // Only undos dated by the cut-off count, so an allocation undone later still shows as
        // active at an earlier date.
        var undone = effective.Where(x => x.Action == InvoiceAction.Undo).Select(x => x.ReversesEventId).ToHashSet();
        return effective.Where(x => IsAllocation(x.Action) && !undone.Contains(x.Id)).ToArray();
    }

    /// <summary>
    /// Rebuilds one invoice's open-item state as of the given date.
    /// </summary>
    public static OpenItem Project(Invoice invoice, IReadOnlyList<InvoiceEvent> events, DateOnly date)
    {
        if (date == default) throw new DomainValidationException("Ein gültiger OP-Stichtag ist erforderlich.");
        var active = Active(events, date);
        var own = active.Where(x => x.InvoiceId == invoice.Id).ToArray();
        // Offsets count both this invoice's CreditOffset entries and allocations naming it as
        // credit, so one offset of 30 lowers an original of 100 to 70 and a credit of 30 to 0.
        var offset = own.Where(x => x.Action == InvoiceAction.CreditOffset).Sum(x => x.Amount)
            + active.Where(x => x.CreditInvoiceId == invoice.Id).Sum(x => x.Amount);
        var paid = own.Where(x => x.Action == InvoiceAction.Payment).Sum(x => x.Amount);
        var discount = own.Where(x => x.Action == InvoiceAction.Discount).Sum(x => x.Amount);
        // Void events are checked against all events, not only active allocations, so nothing here
        // undoes a void.
        var voided = events.Any(x => x.InvoiceId == invoice.Id && x.Action == InvoiceAction.Void && x.Date <= date);
        // An invoice whose first Registered event, or else booking date, lies after the cut-off is
        // not yet due and shows nothing open.
        var notDue = (events.FirstOrDefault(x => x.InvoiceId == invoice.Id && x.Action == InvoiceAction.Registered)?.Date ?? invoice.BookingDate) > date;
        var remaining = notDue || voided ? 0 : invoice.Gross - paid - discount - offset;
        if (remaining < 0) throw new DomainValidationException("OP-Zuordnungen überschreiten den Rechnungsbetrag.");
        // Overdue needs something open and a due date strictly before the cut-off; LastDate is the
        // latest of the booking date and all event dates touching the invoice, as target, as
        // credit or via an undo of its credit offset, regardless of the cut-off.
        return new OpenItem(invoice, paid, discount, offset, remaining, voided, notDue, !notDue && !voided && remaining > 0 && invoice.DueDate < date,
            events.Where(x => x.InvoiceId == invoice.Id || x.CreditInvoiceId == invoice.Id || (x.ReversesEventId is not null
                && events.Any(y => y.Id == x.ReversesEventId && y.CreditInvoiceId == invoice.Id))).Select(x => x.Date).Append(invoice.BookingDate).Max());
    }

    public static void ValidateInvoiceJournal(Invoice invoice, InvoiceJournal journal)
    {
        RequireJournal(invoice.CompanyId, journal);
        // The journal must be the invoice's own, dated on the booking date, with the personal
        // account's side on the invoice's debit/credit side equal to gross.
        if (journal.Id != invoice.JournalEntryId || journal.Date != invoice.BookingDate || Side(journal, invoice.PersonalAccountId, invoice.IsDebit) != invoice.Gross)
        {
            throw new DomainValidationException("Rechnungsbuchung und Personenkontoseite müssen dem Bruttobetrag genau entsprechen.");
        }
    }

    // exactly one personal-account side; no offsetting line for the same account/side
    public static decimal Side(InvoiceJournal journal, Guid accountId, bool debit)
    {
        var lines = journal.Lines.Where(x => x.AccountId == accountId).ToArray();
        if (lines.Any(x => (debit ? x.Credit : x.Debit) != 0)) throw new DomainValidationException("Die gewählte Kontoseite ist in dieser Buchung nicht eindeutig.");
        return lines.Sum(x => debit ? x.Debit : x.Credit);
    }

    public static void RequireJournal(Guid companyId, InvoiceJournal journal)
    {
        // The journal must belong to the company, be posted, not be reversed and not itself be a
        // reversal.
        if (journal.CompanyId != companyId || !journal.Posted || journal.Reversed || journal.ReversesId is not null)
        {
            throw new DomainValidationException("Eine festgeschriebene, nicht stornierte Originalbuchung desselben Mandanten ist erforderlich.");
        }
    }
    public static void RequireDate(OpenItem item, DateOnly date)
    {
        // A date equal to LastDate is allowed; earlier dates are rejected.
        if (item.Voided || date == default || date < item.LastDate) throw new DomainValidationException("OP ist aufgehoben oder das Wirksamkeitsdatum liegt vor seinem letzten Vorgang/Buchungsdatum.");
    }
}

internal static class InvoiceText
{
    public static string Required(string? value, int max, string label)
    {
        // Null becomes empty and fails the length check, and the limit applies after trimming.
        var trimmed = value?.Trim() ?? "";
        if (trimmed.Length == 0 || trimmed.Length > max || trimmed.Any(char.IsControl))
        {
            throw new DomainValidationException($"{label}: 1 bis {max} Zeichen ohne Steuerzeichen erforderlich.");
        }
        return trimmed;
    }

    public static void Money(decimal value, bool positive = false)
    {
        // Requires a non-negative amount, nonzero when positive is set, at most long.MaxValue /
        // 100 so the cents fit in a long, and at most two decimals: 12.30 passes, 12.345 fails.
        if (value < 0 || (positive && value == 0) || value > long.MaxValue / 100m || decimal.Round(value, 2) != value)
        {
            throw new DomainValidationException("Centgenauer, nicht negativer Betrag im lokalen Centwertebereich erforderlich; Netto/Gesamtbetrag muss positiv sein.");
        }
    }
}
