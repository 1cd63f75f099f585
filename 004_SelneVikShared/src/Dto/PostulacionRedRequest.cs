/*
 * Immutable request whose only field is the email address submitted with an application.
 */
namespace SelneVik.Shared.Dto;

public sealed record PostulacionRedRequest(string Email);
