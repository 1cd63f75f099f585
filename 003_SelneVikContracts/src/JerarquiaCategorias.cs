namespace SelneVik.Contracts;

public static class JerarquiaCategorias
{
    // Recorre la cadena de ancestros de una categoría hasta llegar a Raíz.
    // El set de visitados corta si hay un ciclo — no debería pasar, pero
    // si llegara a pasar el método no se cuelga, se usa solo lo que alcanzó.
    public static IEnumerable<Guid> Ancestros(
        Guid? id,
        IReadOnlyDictionary<Guid, Guid?> padres)
    {
        var visitados = new HashSet<Guid>();
        while (id is not null)
        {
            var actual = id.Value;
            // A missing id ends the walk, so the start must be a key in padres; it is yielded
            // first, then each parent up to the root.
            if (!padres.TryGetValue(actual, out var padre) || !visitados.Add(actual))
                yield break;
            yield return actual;
            id = padre;
        }
    }

    // Ids de una categoría y todos sus descendientes.
    public static HashSet<Guid> Rama(
        Guid id,
        IEnumerable<(Guid Id, Guid? CategoriaPadreId)> categorias)
    {
        var hijosDe = categorias
            .ToLookup(c => c.CategoriaPadreId, c => c.Id);

        var resultado = new HashSet<Guid>();
        var pendientes = new Stack<Guid>();
        pendientes.Push(id);

        while (pendientes.TryPop(out var actual))
        {
            // Skipping ids already added stops a cycle from looping; the start is included even
            // when no category has that id.
            if (!resultado.Add(actual)) continue;
            foreach (var hijo in hijosDe[actual])
                pendientes.Push(hijo);
        }

        return resultado;
    }
}
