/*
 * Client for a remote error tracing HTTP API that lists applications, reads logs by tracking id
 * and writes new logs. Each call takes optional ErrorTracingOptions and falls back to the
 * configured ones. When tracing is disabled it returns null without sending a request. Each call
 * creates its own HttpClient from the factory and disposes it when done, and reads the reply as a
 * StandardResponse envelope whose Result is returned.
 */
using EvreTix.Core.Common.Options;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using System.Net.Http.Headers;

namespace EvreTix.Core.Common.ErrorTracing;

public class ErrorTracingService : IErrorTracingService
{
    private readonly IHttpClientFactory _factory;
    private readonly IOptions<ErrorTracingOptions> _option;

    public ErrorTracingService(IHttpClientFactory factory, IOptions<ErrorTracingOptions> option)
    {
        _factory = factory;
        _option = option;
    }

    /// <summary>
    /// Retrieve all created applications in Error Tracing
    /// </summary>
    /// <param name="opt"></param>
    /// <returns></returns>
    public async Task<List<Application>?> GetApplications(ErrorTracingOptions? opt = null)
    {
        var client = _factory.CreateClient();
        try
        {
            opt ??= _option.Value;

            if (!opt.Enabled) return null;

            // The leading slash makes this path replace any path already on BaseUrl, keeping only
            // its scheme and host.
            var requestUri = new Uri(new Uri(opt.BaseUrl), "/applications");

            var result = await client.GetAsync(requestUri);
            // A non-success status code throws HttpRequestException, which reaches the caller
            // unchanged.
            result.EnsureSuccessStatusCode();

            var responseString = await result.Content.ReadAsStringAsync();
            var response = JsonConvert.DeserializeObject<StandardResponse<List<Application>>>(responseString);

            return response.Result;
        }
        catch
        {
            throw;
        }
        finally
        {
            client?.Dispose();
        }
    }

    public bool IsActive(ErrorTracingOptions? opt = null)
    {
        opt ??= _option.Value;

        // Returns false only when no options are available; otherwise the Enabled flag decides.
        if (opt == null)
            return false;

        return opt.Enabled;
    }

    public async Task<List<ErrorLog>?> RetrieveLog(string trackingId, ErrorTracingOptions? opt = null)
    {
        var client = _factory.CreateClient();

        try
        {
            opt ??= _option.Value;

            if (!opt.Enabled)
                return null;

            // Without a leading slash, this path is resolved relative to BaseUrl: a path ending in
            // a slash is kept, otherwise the segment after its last slash is replaced. AppCode and
            // trackingId are inserted as they are.
            var requestUri = new Uri(new Uri(opt.BaseUrl), "Log/" + opt.AppCode + "/" + trackingId);

            var result = await client.GetAsync(requestUri);
            result.EnsureSuccessStatusCode();

            var responseString = await result.Content.ReadAsStringAsync();
            var response = JsonConvert.DeserializeObject<StandardResponse<List<ErrorLog>>>(responseString);

            return response.Result;
        }
        catch
        {
            throw;
        }
        finally
        {
            client?.Dispose();
        }
    }

    public async Task<ErrorLog?> WriteLog(ErrorLog log, ErrorTracingOptions? opt = null)
    {
        // A null log is rejected before a client is created or options are checked, so it throws
        // even when tracing is disabled.
        if (log == null)
            throw new Exception("Log is empty");

        var client = _factory.CreateClient();

        try
        {
            opt ??= _option.Value;

            if (!opt.Enabled)
                return null;

            var requestUri = new Uri(new Uri(opt.BaseUrl), "/Log");
            // A log without its own AppCode takes the one from the options in use, which modifies
            // the caller's object.
            if (String.IsNullOrEmpty(log.AppCode)) log.AppCode = opt.AppCode;

            var content = new StringContent(JsonConvert.SerializeObject(log), System.Text.Encoding.UTF8, "application/json");

            var result = await client.SendAsync(new HttpRequestMessage()
            {
                RequestUri = requestUri,
                Method = HttpMethod.Post,
                Content = content,
            });
            result.EnsureSuccessStatusCode();

            var responseString = await result.Content.ReadAsStringAsync();
            var response = JsonConvert.DeserializeObject<StandardResponse<ErrorLog>>(responseString);

            return response.Result;
        }
        catch
        {
            throw;
        }
        finally
        {
            client?.Dispose();
        }
    }
}
