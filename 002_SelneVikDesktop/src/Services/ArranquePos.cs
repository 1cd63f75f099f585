/*
 * Records named startup phases with milliseconds since this class was first used, keeps only the
 * latest twelve under a lock, and joins them into one diagnostic text.
 */
using System.Diagnostics;

namespace SelneVik.Desktop.Services;

internal static class ArranquePos
{
    private static readonly Stopwatch Reloj = Stopwatch.StartNew();
    private static readonly object candado = new();
    private static readonly Queue<string> marcas = new();
    public static void Marcar(string fase)
    {
        var linea = $"{fase}: {Reloj.ElapsedMilliseconds} ms";
        lock (candado)
        {
            marcas.Enqueue(linea);
            while (marcas.Count > 12) marcas.Dequeue();
        }
    }

    public static string Diagnostico()
    {
        lock (candado) return "Diagnóstico de arranque:\n" + string.Join("\n", marcas);
    }
}
