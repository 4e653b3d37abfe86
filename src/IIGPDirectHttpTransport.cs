/*
 * Declares a disposable sender of one HTTP request built from a method, URI, bearer token and
 * string body; its response type is declared with no members.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace OBRANO.UnitySDK
{
    internal interface IIGPDirectHttpTransport : IDisposable
    {
        Task<OBRANODirectHttpResponse> SendAsync(
            HttpMethod method,
            Uri uri,
            string bearerToken,
            string body,
            CancellationToken cancellationToken);
    }

    internal sealed class OBRANODirectHttpResponse
    {
    }
}
