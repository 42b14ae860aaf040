/*
 * The one HTTP call of DemTiles: bytes desde..hasta (inclusive) of a file, or the whole file when
 * both are -1; null when the server has no such file (404/403), as a tile missing from the source.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace Budgeting;

public static partial class DemTiles
{
    private static async Task<byte[]?> DownloadAsync(string url, long desde, long hasta, CancellationToken ct)
    {
        using var pedido = new HttpRequestMessage(HttpMethod.Get, url);
        if (desde >= 0) pedido.Headers.Range = new RangeHeaderValue(desde, hasta);
        using var respuesta = await Http.SendAsync(pedido, ct).ConfigureAwait(false);
        if (respuesta.StatusCode is HttpStatusCode.NotFound or HttpStatusCode.Forbidden) return null;
        respuesta.EnsureSuccessStatusCode();
        return await respuesta.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
    }
}
