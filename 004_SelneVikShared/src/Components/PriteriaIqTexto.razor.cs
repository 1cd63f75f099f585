/*
 * Renders plain text with light Markdown-style markup as HTML blocks. Analizar splits the text
 * into lines and groups consecutive lines of the same kind into heading, bullet-list,
 * numbered-list or paragraph blocks, and a blank line closes the current block. BuildRenderTree
 * emits an h4, ul, ol or p for each block and passes the text through Inline, which turns
 * **-delimited spans into strong elements. SinMarcador is a separate static helper that strips a
 * leading bullet or heading marker from one line.
 */
using SelneVik.Shared.Clients;
using Microsoft.AspNetCore.Components;
using System.Text.RegularExpressions;

namespace SelneVik.Shared.Components;
public class PriteriaIqTexto : ComponentBase
{
    /// <summary>
    /// Matches a bullet line starting with -, * or • followed by whitespace, and captures the item
    /// text.
    /// </summary>
    private static readonly Regex Vineta = new(@"^\s*[-*•]\s+(.+)$", RegexOptions.Compiled);
    /// <summary>
    /// Accepts only one- or two-digit numbers followed by . or ), so "100. x" is not treated as a
    /// numbered item.
    /// </summary>
    private static readonly Regex Numero = new(@"^\s*\d{1,2}[.)]\s+(.+)$", RegexOptions.Compiled);
    /// <summary>
    /// Captures the text after one to four # characters.
    /// </summary>
    private static readonly Regex Encabezado = new(@"^\s*#{1,4}\s+(.+)$", RegexOptions.Compiled);
    [Parameter] public string Texto { get; set; }
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "iq-text");
        __builder.AddAttribute(2, "b-5xuosb009s");
        // Bloques is a computed property, so Texto is parsed again on every render.
        foreach (Bloque bloque in Bloques)
        {
            TipoBloque tipo = bloque.Tipo;
            switch (tipo)
            {
                case TipoBloque.Titulo:
                    __builder.OpenElement(3, "h4");
                    __builder.AddAttribute(4, "b-5xuosb009s");
                    // A title block always holds exactly one line.
                    __builder.AddContent(5, Inline(bloque.Lineas[0]));
                    __builder.CloseElement();
                    break;
                case TipoBloque.Lista:
                    {
                        __builder.OpenElement(6, "ul");
                        __builder.AddAttribute(7, "b-5xuosb009s");
                        foreach (string linea in bloque.Lineas)
                        {
                            __builder.OpenElement(8, "li");
                            __builder.AddAttribute(9, "b-5xuosb009s");
                            __builder.AddContent(10, Inline(linea));
                            __builder.CloseElement();
                        }
                        __builder.CloseElement();
                        break;
                    }
                case TipoBloque.Numerada:
                    {
                        __builder.OpenElement(11, "ol");
                        __builder.AddAttribute(12, "b-5xuosb009s");
                        foreach (string linea in bloque.Lineas)
                        {
                            __builder.OpenElement(13, "li");
                            __builder.AddAttribute(14, "b-5xuosb009s");
                            __builder.AddContent(15, Inline(linea));
                            __builder.CloseElement();
                        }
                        __builder.CloseElement();
                        break;
                    }
                default:
                    __builder.OpenElement(16, "p");
                    __builder.AddAttribute(17, "b-5xuosb009s");
                    // The lines of a paragraph are joined with spaces, so single line breaks
                    // inside a paragraph collapse.
                    __builder.AddContent(18, Inline(string.Join(" ", bloque.Lineas)));
                    __builder.CloseElement();
                    break;
            }
        }
        __builder.CloseElement();
    }

    private List<Bloque> Bloques => Analizar(Texto);
    private static List<Bloque> Analizar(string texto)
    {
        var bloques = new List<Bloque>();
        Bloque? actual = null;
        // Appends to the current block when the type matches and otherwise opens a new block,
        // which groups runs of same-kind lines.
        void Agregar(TipoBloque tipo, string contenido)
        {
            if (actual is null || actual.Tipo != tipo)
            { actual = new Bloque(tipo, new()); bloques.Add(actual); }
            actual.Lineas.Add(contenido);
        }
        // Null text is treated as empty, and CRLF is normalized before splitting.
        foreach (string crudo in (texto ?? "").Replace("\r\n", "\n").Split('\n'))
        {
            string linea = crudo.Trim();
            // Resetting actual makes the next line start a new block even if it has the same type.
            if (linea.Length == 0) { actual = null; continue; }
            Match m;
            // When only EsTitulo matches, m is the failed heading match, so the whole line is
            // used. A title always stands alone and also ends the current group.
            if ((m = Encabezado.Match(linea)).Success || EsTitulo(linea))
            { bloques.Add(new Bloque(TipoBloque.Titulo, new() { LimpiarNegritas(m.Success ? m.Groups[1].Value : linea) })); actual = null; }
            else if ((m = Vineta.Match(linea)).Success) Agregar(TipoBloque.Lista, m.Groups[1].Value);
            else if ((m = Numero.Match(linea)).Success) Agregar(TipoBloque.Numerada, m.Groups[1].Value);
            else Agregar(TipoBloque.Parrafo, linea);
        }
        return bloques;
    }
    private static bool EsTitulo(string linea)
    {
        string t = LimpiarNegritas(linea);
        // A title is a line that is 2 to 70 characters long after bold markers are removed, ends
        // with a colon and is not a list item. For example, "**Resumen:**" becomes "Resumen:" and
        // qualifies.
        return t.Length > 1 && t.Length <= 70 && t.EndsWith(':') && !Vineta.IsMatch(linea) && !Numero.IsMatch(linea);
    }
    private static string LimpiarNegritas(string texto) => texto.Replace("**", "").Replace("__", "").Trim();
    /// <summary>
    /// Inline is also exposed as public static, so it can format text outside this component.
    /// </summary>
    public static RenderFragment Inline(string texto) => builder =>
    {
        var partes = (texto ?? "").Split("**");
        // An odd number of parts means the markers are paired. "a **b** c" gives three parts with
        // "b" in bold, while "a **b" gives two parts and "b" stays plain because it is the last
        // part.
        bool balanceada = partes.Length % 2 == 1;
        for (int i = 0; i < partes.Length; i++)
            if (partes[i].Length > 0)
            {
                if (i % 2 == 1 && (balanceada || i < partes.Length - 1))
                { builder.OpenElement(0, "strong"); builder.AddContent(1, partes[i]); builder.CloseElement(); }
                else builder.AddContent(2, partes[i]);
            }
    };
    /// <summary>
    /// Numbered prefixes are left in place, and only bullet or heading markers are removed.
    /// </summary>
    public static string SinMarcador(string texto)
    {
        string linea = (texto ?? "").Trim();
        Match m = Vineta.Match(linea);
        if (m.Success) return m.Groups[1].Value;
        m = Encabezado.Match(linea);
        return m.Success ? m.Groups[1].Value : linea;
    }
    [Inject] private PosApiClient Api { get; set; } = default!;

    private sealed record Bloque(TipoBloque Tipo, List<string> Lineas);
    private enum TipoBloque { Parrafo, Titulo, Lista, Numerada }
}
