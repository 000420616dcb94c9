/*
 * Sends HTTP requests only when a service connection is reported. For requests that already carry
 * an Authorization header, it swaps in a freshly obtained token and keeps that header's scheme.
 * Both failures surface as exceptions from SendAsync rather than as HTTP responses.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using DalvaNex.Client.Exceptions;
using DalvaNex.Client.Interfaces;

namespace DalvaNex.Client.Helpers
{
    public class AuthenticatedHttpClientHandler : HttpClientHandler
    {
        private readonly IServiceConnection _serviceConnection;
        private readonly IApiAuthService _apiAuthService;

        public AuthenticatedHttpClientHandler(IServiceConnection serviceConnection, IApiAuthService apiAuthService)
        {
            _serviceConnection = serviceConnection;
            _apiAuthService = apiAuthService;
        }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Check for internet connection
            if (!await _serviceConnection.HaveServiceConnection())
            {
                // Thrown before the request is touched, so no token is fetched when there is no
                // connection.
                throw new NoNetworkConnectionException();
            }

            AuthenticationHeaderValue auth = request.Headers.Authorization;
            // Requests without an Authorization header are sent unchanged, since the existing
            // header marks which calls need a token.
            if (auth != null)
            {
                // Retrieve the Authentication Token
                string token = await _apiAuthService.GetToken();

                // Token not valid & could not be retrieved
                if (token == null)
                {
                    throw new TokenInvalidException();
                }

                // Use a different AuthenticationHeaderValue so that 
                // new header isn't getting merged into the old one.
                request.Headers.Authorization = new AuthenticationHeaderValue(auth.Scheme, token);
            }

            return await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
        }
    }
}
