/*
 * Pairs configuration enum values with display labels, and wraps each SKR03 account in a row whose
 * edits report back through one shared change callback.
 */
using System;
using RenmeVik.Application.Configuration;
using RenmeVik.Domain.Accounts;
using RenmeVik.Domain.Configuration;

namespace RenmeVik.Desktop.ViewModels;

public sealed record MethodChoice(TaxationMethod Value,string Label);
public sealed record CategoryChoice(TaxCategory Value,string Label);
public sealed record BasisChoice(AmountBasis Value,string Label);

public sealed class Skr03AccountRow:ObservableObject
{
 private readonly Action changed;private bool selected;private AccountType? type;private string ownName="";
 public Skr03AccountRow(Skr03Account account,Action changed){this.changed=changed;Account=account;}
 /// <summary>
 /// Only accounts that are not reserved and have no name of their own can be given one.
 /// </summary>
 public Skr03Account Account{get;}public bool CanSelect=>!Account.Reserved;public bool CanName=>CanSelect&&Account.Name.Length==0;
 public string OwnName{get=>ownName;set{if(Set(ref ownName,value))changed();}}
 /// <summary>
 /// Selecting a reserved account is silently ignored, but deselecting is always allowed; the
 /// callback runs only when Set returns true.
 /// </summary>
 public bool Selected{get=>selected;set{if(value&&!CanSelect)return;if(Set(ref selected,value))changed();}}
 public AccountType? Type{get=>type;set{if(Set(ref type,value))changed();}}
}
