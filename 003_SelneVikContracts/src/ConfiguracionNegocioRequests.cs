/*
 * Three mutable classes for proposal and chat exchanges; every string property defaults to an
 * empty string, so an instance created without assignments never exposes null for these fields.
 */
namespace SelneVik.Contracts;

public sealed class PropuestaConfiguracionRequest
{
    public string Giro { get; set; } = "";
    public string Contexto { get; set; } = "";
}

public sealed class ChatConfiguracionRequest
{
    public string Giro { get; set; } = "";
    public string Mensaje { get; set; } = "";
    public string Contexto { get; set; } = "";
}

public sealed class ChatConfiguracionResponse
{
    public string Respuesta { get; set; } = "";
    public string Contexto { get; set; } = "";
}
