using Microsoft.Extensions.Options;

namespace EvreTix.Core.Common.Fabio;

/// <summary>
/// When Fabio is enabled, sends a request for "http://{service}/{path}" to "{Url}/{service}/{path}"
/// and retries it up to RequestRetries times while it fails; when disabled, the request goes on unchanged.
/// </summary>
public class FabioMessageHandler : DelegatingHandler
{
    private readonly FabioOptions _options;

    public FabioMessageHandler(IOptions<FabioOptions> options)
    {
        _options = options.Value;
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        if (!_options.Enabled)
        {
            return await base.SendAsync(request, cancellationToken);
        }

        request.RequestUri = new Uri($"{_options.Url.TrimEnd('/')}/{request.RequestUri.Host}{request.RequestUri.PathAndQuery}");
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                var response = await base.SendAsync(request, cancellationToken);
                if (response.IsSuccessStatusCode || attempt >= _options.RequestRetries)
                {
                    return response;
                }

                response.Dispose();
            }
            catch (HttpRequestException) when (attempt < _options.RequestRetries)
            {
            }
        }
    }
}
