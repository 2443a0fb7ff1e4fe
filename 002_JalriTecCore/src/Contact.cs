/*
 * Holds a contact name with its labelled phone numbers.
 */
namespace JalriTec.Core;

public sealed record ContactNumber(string Number, string Label);
public sealed record Contact(string Name, ContactNumber[] Numbers);
